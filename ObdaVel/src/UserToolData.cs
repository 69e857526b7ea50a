using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;

using CsvHelper;
using CsvHelper.Configuration;

using System.Windows.Forms;

using FendeTec.Enumerate;

using System.Globalization;
using YamlDotNet.Serialization;
using ObdaVel.Model;
using YamlDotNet.Serialization.NamingConventions;
using System.Linq;
using System.Collections;
using YamlDotNet.Core;


namespace ObdaVel
{
  /// <summary>
  /// Board types are read in the constructor. Products are only present after LoadLocalData has
  /// been called.
  /// </summary>
  public class UserToolData
  {
    public static readonly string BoardTypesFilename = "board_types.yaml";
    public static readonly string DevicesFilename = "devices.yaml";

    public string DataDirectory
    {
      get; private set;
    }

    // Static data that comes configured with the tool
    public BoardType[] AllBoards;
    
    // Dynamic data that must be synchronized
    public List<Product> AllProducts;
    /// <summary>
    /// Maps vendor id to product id to the products using that pair. It is rebuilt only by
    /// regenerateUsbIdentityTable, so it goes stale if AllProducts is changed without a rebuild.
    /// </summary>
    private Dictionary<ushort, Dictionary<ushort, List<Product>>> ProductsByUsbId;

    public UserToolData(string dataDirectory = ".")
    {
      DataDirectory = dataDirectory;
      AllProducts = new List<Product>();
      ProductsByUsbId = new Dictionary<ushort, Dictionary<ushort, List<Product>>>();
      // A YAML parse error in board_types.yaml shows a message box and ends the process with exit
      // code 1.
      loadStaticData();
    }

    public string PathForFile(string filename)
    {
      return Path.Combine(DataDirectory, filename);
    }

    public string PathForFirmwareFile(string firmwareFilename)
    {
      return Path.Combine(DataDirectory, "LORVIVIO Firmware\\Binary", firmwareFilename);
    }

    private void loadStaticData()
    {
      // When we load static data, we are LOADING ONLY, we're not saving changes to the directory location
      AllBoards = _LoadOneYamlTable<BoardType>(PathForFile(BoardTypesFilename)).ToArray();
    }

    /// <summary>
    /// Clears the table and rebuilds it from AllProducts. The Contains check keeps a product from
    /// being listed twice under one USB id when it declares that id more than once.
    /// </summary>
    private void regenerateUsbIdentityTable()
    {
      ProductsByUsbId.Clear();

      // Build up some tables for fast lookup
      foreach (Product p in AllProducts)
      {
        foreach (UsbIdentity usbId in p.UsbIdentities)
        {
          if (!ProductsByUsbId.ContainsKey(usbId.VendorId))
          {
            ProductsByUsbId.Add(usbId.VendorId, new Dictionary<ushort, List<Product>>());
          }

          var byProductId = ProductsByUsbId[usbId.VendorId];

          if (!byProductId.ContainsKey(usbId.ProductId))
          {
            byProductId.Add(usbId.ProductId, new List<Product>());
          }

          var inList = byProductId[usbId.ProductId];
          if (!inList.Contains(p))
            inList.Add(p);
        }
      }
    }


    /// <summary>
    /// Appends to AllProducts rather than replacing it, so a second call adds the file's products
    /// again before the table is rebuilt.
    /// </summary>
    public virtual void LoadLocalData()
    {
// These are all products that a tool installation SHOULD be tracking.
// This is the standard list that comes packaged with the installation and devices we explicitly CANNOT
// rebuild just based on logic in the Product DB will be in this table, so they MUST be maintained IN
// order to be safe.
      AllProducts.AddRange(_LoadOneYamlTable<Product>(PathForFile(DevicesFilename)));

      regenerateUsbIdentityTable();
    }

    /// <summary>
    /// The filename is used as given, not combined with DataDirectory. Any existing file is first
    /// moved to a ".bak" copy.
    /// </summary>
    public static void SaveProductsToCsv(List<Product> products, string filenameOut = "devices.csv")
    {
      _SaveOneTable<Product>(products, filenameOut);
    }

    /// <summary>
    /// The first pass looks only at buildable products (NoBuild false), matching their own SKU or a
    /// variant SKU. It returns the parent product, never the variant. The second pass adds NoBuild
    /// products. Returns null when nothing matches.
    /// </summary>
    public Product ProductForSku(string sku)
    {
      foreach (Product p in AllProducts)
      {
          if (p.SkuCode == sku && !p.NoBuild)
            {
              return p;
            }
        else if (!p.NoBuild)
        {
          if (p.Variants != null)
          {
            try
            {
              // First throws InvalidOperationException when no variant matches; the catch below
              // treats that as "no variant".
              var variantProduct = p.Variants.First(x => { return x.SkuCode == sku; });

              if (variantProduct != null)
              {
                  return p;
              }
            }
            catch(InvalidOperationException)
            {
              // This indicates no matching variant found
            }
          }
        }
      }

      // if we're here, lookup based on the product, since those are the things that should
        // ahve exact SKU. THis is gross but means we can save off the "Base" ones until we shouldn't
        // use them anymore (and I speak from experience there)
      foreach (Product p in AllProducts)
      {
        // NoBuild products are only considered here, after every buildable product has been tried.
        if (p.NoBuild)
        {
          // Any product with NoBuild (DebugMode, etc), should have
          if (p.SkuCode == sku)
          {
            return p;
          }
        }

        // Buildable products already failed this variant test in the first pass, so only NoBuild
        // products can match here.
        if (p.Variants != null && p.Variants.FirstOrDefault(x => { return x.SkuCode == sku; }) != null)
        {
            return p;
        }
      }

      return null;
    }


    public Product FindMatchingProduct(string firmwareId, string hwrev, USBSerialPort port)
    {
      // Performs five matching methods:
      //  1. USB Id, Firmware ID, HW Rev
      //     (matches exactly, requires all three valid)
      //  2. USB Id and firmware ID
      //     (unknown hardware rev - hwrev must be unset or empty)
      //  3. USB Id only (no hardware rev or FwId, matches ONLY if it's unambiguous
      //  4. Firmware ID and HW Rev (no USB data)
      //  5. Firmware ID only (matches ONLY if it's unambiguous)

      // (1)
      if (!string.IsNullOrWhiteSpace(hwrev))
      {
        // The first product in AllProducts order that matches all three wins; there is no
        // ambiguity check.
        foreach (Product p in AllProducts)
        {
          foreach (UsbIdentity usbId in p.UsbIdentities)
          {
            if (port.DeviceId.VendorId == usbId.VendorId && port.DeviceId.ProductId == usbId.ProductId &&
              hwrev == p.RevisionTag && p.HasIdentifier(firmwareId))
            {
              return p;
            }
          }
        }
      }
      // (2)
      else
      {
        Product candidate = null;
        bool multipleCandidates = false;
        foreach (Product p in AllProducts)
        {
          foreach (UsbIdentity usbId in p.UsbIdentities)
          {
            if (port.DeviceId.VendorId == usbId.VendorId && port.DeviceId.ProductId == usbId.ProductId &&
              p.HasIdentifier(firmwareId))
            {
              if (candidate == null)
              {
                candidate = p;
              }
              else if (candidate != p)
              {
                multipleCandidates = true;
              }
            }
          }
        }

        // More than one match returns null at once, without trying steps 3 to 5. Zero matches
        // falls through to step 3.
        if (candidate != null)
        {
          if (multipleCandidates)
          {
            return null;
          }
          else
          {
            return candidate;
          }
        }
      }

      // (3)
      if (ProductsByUsbId.ContainsKey(port.DeviceId.VendorId))
      {
        // Step 3 ignores firmwareId and hwrev and reads the lookup table, so it needs
        // LoadLocalData to have run. A USB id shared by two products gives no match here.
        var byProduct = ProductsByUsbId[port.DeviceId.VendorId];
        if (byProduct.ContainsKey(port.DeviceId.ProductId))
        {
          if (byProduct[port.DeviceId.ProductId].Count == 1)
          {
            return byProduct[port.DeviceId.ProductId][0];
          }
        }
      }

      // (4)
      if (!string.IsNullOrWhiteSpace(hwrev))
      {
        // The first match in list order wins, with no ambiguity check.
        foreach (Product p in AllProducts)
        {
          if (p.HasIdentifier(firmwareId) && hwrev == p.RevisionTag)
          {
            return p;
          }
        }
      }
      // (5)
      else
      {
        Product candidate = null;
        bool multipleCandidates = false;
        foreach (Product p in AllProducts)
        {
          if (p.HasIdentifier(firmwareId))
          {
            if (candidate == null)
            {
              candidate = p;
            }
            else
            {
              multipleCandidates = true;
            }
          }
        }

        // candidate is still null here when no product carries firmwareId, so that case also
        // returns null.
        if (!multipleCandidates)
        {
          return candidate;
        }
      }

      return null;
    }

    /// <summary>
    /// Exact, case-sensitive name match; the first board wins. Returns null when nothing matches.
    /// </summary>
    public BoardType GetBoardType(string boardType)
    {
      foreach (var b in AllBoards)
      {
        if (b.Name == boardType)
          {
            return b;
          }
      }
      return null;
    }


    /// <summary>
    /// The file must hold a top-level YAML sequence. Keys use the underscored form of property
    /// names, so FirmwareMethod is read from firmware_method. A parse error ends the process
    /// instead of returning partial data.
    /// </summary>
    protected static IEnumerable<TRecordType> _LoadOneYamlTable<TRecordType>(string filename)
    {
      List<TRecordType> records = new List<TRecordType>();

      // This seems silly - but it appears that the !<type> feature is NOT recursive for scalar types!
      // If tags get added, this will need to follow suit.

      var deserializer = new DeserializerBuilder()
        .WithTagMapping("!product", typeof(Product))
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

      using (var reader = new StreamReader(filename))
      {
        try
        {
          records.AddRange(deserializer.Deserialize<List<TRecordType>>(reader));
        }
        catch (YamlException e)
        {
          MessageBox.Show($"Exception occured reading device table: {e.Message} at location: {e.End}", "Data Parse Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
          Environment.Exit(1);
        }
      }

      return records.AsEnumerable<TRecordType>();
    }



    protected static IEnumerable<TRecordType> _LoadOneTable<TRecordType>(string filename)
    {
      List<TRecordType> records = new List<TRecordType>();
      // GetRecords is lazy, so the records are copied into the list while the reader is still
      // open. The invariant culture keeps number parsing independent of the machine locale.
      using (var reader = new StreamReader(filename))
      using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
      {
        records.AddRange(csv.GetRecords<TRecordType>());
      }
      return records.AsEnumerable<TRecordType>();
    }

    protected static IEnumerable<TRecordType> _LoadOneTable<TRecordType, TRecordMap>(string filename) where TRecordMap : ClassMap
    {
      List<TRecordType> records = new List<TRecordType>();
      // The class map must be registered before GetRecords is called for it to take effect.
      using (var reader = new StreamReader(filename))
      using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
      {
        csv.Context.RegisterClassMap<TRecordMap>();
        records.AddRange(csv.GetRecords<TRecordType>());
      }
      return records.AsEnumerable<TRecordType>();
    }

    protected static void _SaveOneTable<TRecordType>(IEnumerable<TRecordType> records, string filename)
    {
      // The backup is taken before the StreamWriter opens the file, because opening it truncates
      // the file.
      BackupFile(filename);
      using (var writer = new StreamWriter(filename))
      using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
      {
        csv.WriteRecords(records);
      }
    }


    protected static void _SaveOneTable<TRecordType, TRecordMap>(IEnumerable<TRecordType> records, string filename) where TRecordMap : ClassMap
    {
      BackupFile(filename);
      using (var writer = new StreamWriter(filename))
      using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
      {
        csv.Context.RegisterClassMap<TRecordMap>();
        csv.WriteRecords(records);
      }
    }

    /// <summary>
    /// Only one backup is kept. The old ".bak" is deleted first because File.Move throws when the
    /// target already exists.
    /// </summary>
    private static void BackupFile(String filename)
    {
      if (File.Exists(filename) == false)
        return;

      String backupName = filename + ".bak";
      if (File.Exists(backupName))
        File.Delete(backupName);

      File.Move(filename, backupName);
    }
  }
}
