using ObdaVel.Model.Enduser;

using Google.FlatBuffers;

using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security;
using System.Linq;

using ObdaVel.Enumerate;



namespace ObdaVel
{
  /// <summary>
  /// Holds the update catalog read from update.upd. Until LoadLocalData succeeds, every lookup
  /// returns null or an empty list.
  /// </summary>
  public class UpdateData
  {
    private AllProductUpdatesT AllProductUpdates = null;

    public string DataDirectory
    {
      get; private set;
    }

    public UpdateData(string dataDirectory = ".")
    {
      DataDirectory = dataDirectory;
    }

    public string PathForFile(string filename)
    {
      return Path.Combine(DataDirectory, filename);
    }

    public string PathForFirmwareFile(string firmwareFilename)
    {
      return Path.Combine(DataDirectory, "LORVIVIO Firmware\\Binary", firmwareFilename);
    }

    public static readonly string ProductUpdateDataFilename = "update.upd";
    /// <summary>
    /// A missing or unreadable file, or one that fails verification, leaves AllProductUpdates as it
    /// was, which is null on the first call. Only the listed I/O and security exceptions are
    /// swallowed; any other exception propagates.
    /// </summary>
    public void LoadLocalData()
    {
      try
      {
        // FlatBuffers expects a ByteBuffer, so we need to convert our raw data into
        // a ByteArray here
        ByteBuffer fbb = new ByteBuffer(File.ReadAllBytes(PathForFile(ProductUpdateDataFilename)));

        // Verify the flat buffer before attempting to access it
        if (Model.Enduser.AllProductUpdates.VerifyAllProductUpdates(fbb))
        {
          // FlatbufferLib functions return a "T" type object that's a C# object that stores the
          //  same data as is in the Flatbuffer. The difference between the two representations is
          //  that the Flatbuffer object is guaranteed to contain all of the same data as the C# object,
          //  but requires a function call to convert the data into a native representation in C#
          //  that can be iterated through with a foreach loop or similar. Since the data for this tool
          //  changes very little (even during a mass production run being monitored by the Localization
          //  tool, we initially convert the Flatbuffer object into a C#-native type for stability (attempting
          //  to access a Flatbuffer object outside the bounds of the buffer will likely cause the entirety
          //  of this tool to crash, leaving the operator without a means of recourse))
          AllProductUpdates = Model.Enduser.AllProductUpdates.GetRootAsAllProductUpdates(fbb).UnPack();
        }
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is DirectoryNotFoundException || e is FileNotFoundException || e is SecurityException)
      {
      }
    }

    /// <summary>
    /// Returns null, not an empty sequence, when nothing has been loaded, so callers must check for
    /// null.
    /// </summary>
    public IEnumerable<ProductUpdateT> GetAllProductUpdates()
    {
      if (AllProductUpdates == null)
      {
        return null;
      }

      return AllProductUpdates.ProductUpdates.AsEnumerable();
    }

    /// <summary>
    /// The first entry in file order with an exactly equal SKU wins. Returns null when there is no
    /// data or no match.
    /// </summary>
    public ProductUpdateT FindProductUpdateBySku(string sku)
    {
      if (AllProductUpdates == null)
      {
        return null;
      }

      ProductUpdateT updatedProduct = null;
      foreach (ProductUpdateT p in AllProductUpdates.ProductUpdates)
      {
        if (p.Sku == sku)
        {
          updatedProduct = p;
          break;
        }
      }

      return updatedProduct;
    }

    /// <summary>
    /// Returns an empty list, never null. An update is kept when one of its USB identities has the
    /// port's vendor and product id and its firmware identifiers contain firmwareId. A null or
    /// empty hwrev skips the revision check. Results keep catalog order.
    /// </summary>
    public List<ProductUpdateT> FindMatchingProductUpdates(string firmwareId, string hwrev, USBSerialPort port)
    {
      List<ProductUpdateT> results = new List<ProductUpdateT>();

      if (AllProductUpdates == null)
      {
        return results;
      }

      foreach (ProductUpdateT update in AllProductUpdates.ProductUpdates)
      {
        bool compatibleUsbId = false;
        // The loop does not break on a hit, so it tests every identity; the result is the same as
        // stopping at the first match.
        foreach (USBIdentityT testId in update.UsbIdentities)
        {
          if (port.DeviceId.VendorId == testId.VendorId && port.DeviceId.ProductId == testId.ProductId)
          {
            compatibleUsbId = true;
          }
        }

        if (compatibleUsbId && update.FirmwareIdentifiers.Contains(firmwareId))
        {
          if (string.IsNullOrEmpty(hwrev) || update.RevisionTag == hwrev)
          {
            results.Add(update);
          }
        }
      }

      return results;
    }
  }
}
