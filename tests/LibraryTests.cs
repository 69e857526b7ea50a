/*
 * Tests that need no board: parsing of firmware versions, device identification lines and USB
 * hardware ids; USB filter matching; loading and querying the product catalog; programmer command
 * lines and the choice of update method; and ToolDialog's handling of a tool's exit. The assembly
 * attribute turns off parallel runs across all test classes. This matters because Bench changes
 * the process-wide working directory and environment.
 */
using ObdaVel;
using ObdaVel.Enumerate;
using ObdaVel.Forms;
using ObdaVel.Model.Enduser;
using ObdaVel.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FirmwareVersionTests
    {
        [Fact]
        public void ParseKeepsTheRevisionAfterTheFirstDash()
        {
            // Only the first dash splits. "1.3.0-B2-x" gives 1.3.0 with revision "B2-x", and a
            // string with no dash gets a null revision.
            var v = FirmwareVersion.Parse("1.3.0-B2-x");
            Assert.Equal("1.3.0", v.ToString());
            Assert.Equal("B2-x", v.HwRev);
            Assert.Null(FirmwareVersion.Parse("2.1").HwRev);
        }

        [Fact]
        public void CompareOrdersMajorThenMinorThenPatch()
        {
            // Fields are compared in turn. 1.2.9 is below 1.3 because minor 2 is below 3, so patch
            // is never reached, and "2" beats "1.9.9" on major alone.
            Assert.True(FirmwareVersion.Parse("1.2.9").CompareTo(FirmwareVersion.Parse("1.3")) < 0);
            Assert.True(FirmwareVersion.Parse("2").CompareTo(FirmwareVersion.Parse("1.9.9")) > 0);
            // Equality ignores the hardware revision, so "A" and "B" are equal here.
            Assert.True(FirmwareVersion.Parse("1.3.0-A").Equals(FirmwareVersion.Parse("1.3.0-B")));
        }

        [Fact]
        public void BadStringsThrow()
        {
            // Four numeric fields throw ArgumentException, and a non-numeric field throws
            // FormatException.
            Assert.Throws<ArgumentException>(() => FirmwareVersion.Parse("1.2.3.4"));
            Assert.Throws<FormatException>(() => FirmwareVersion.Parse("one"));
        }
    }

    public class DeviceIdTests
    {
        [Fact]
        public void ApplicationLineGivesTypeAndVersion()
        {
            // Fields are split on '#' after the "####" prefix. The type is the field after
            // PrilaVia and the version is the last field.
            var id = new LORVIVIODeviceId("####PrilaVia#Rover#x#1.2.0-B2");
            Assert.True(id.IsValid);
            Assert.False(id.IsBootloader);
            Assert.Equal("Rover", id.LORVIVIODeviceType);
            Assert.Equal("1.2.0", id.Version.ToString());
            Assert.Equal("B2", id.Version.HwRev);
        }

        [Fact]
        public void BootloaderLineHasNoVersion()
        {
            // A leading backslash before the prefix is still valid. The bootloader line has no
            // version field, so Version is null.
            var id = new LORVIVIODeviceId("\\####PrilaVia#PrilaVia-BootLoader#x");
            Assert.True(id.IsValid);
            Assert.True(id.IsBootloader);
            Assert.Null(id.Version);
        }

        [Fact]
        public void TooFewFieldsOrNoPrefixIsInvalid()
        {
            // Two fields after the prefix are too few, and a line without the "####" prefix is
            // neither valid nor a device string.
            Assert.False(new LORVIVIODeviceId("####PrilaVia#Rover").IsValid);
            Assert.False(new LORVIVIODeviceId("hello").IsValid);
            Assert.False(LORVIVIODeviceId.IsDeviceString("hello"));
        }

        [Fact]
        public void BothUsbDeviceIdCopiesParseHardwareIds()
        {
            var a = new USBDeviceId("USB\\VID_2341&PID_8036&MI_02");
            var b = new FendeTec.Enumerate.USBDeviceId("USB\\VID_2341&PID_8036&MI_02");
            // ToString gives vendor:product:interface in hex; MI_02 gives "2341:8036:02".
            Assert.Equal("2341:8036:02", a.ToString());
            Assert.Equal(a.ToString(), b.ToString());
            // The instance path after the interface is ignored, so "\\6&3A2B1C&0&0000" still gives
            // 2341:8036:00.
            Assert.Equal("2341:8036:00", new FendeTec.Enumerate.USBDeviceId("USB\\VID_2341&PID_8036&MI_00\\6&3A2B1C&0&0000").ToString());
            // Without an MI_ part, InterfaceNumber is null.
            Assert.Null(new USBDeviceId("USB\\VID_32B6&PID_0800").InterfaceNumber);
            // A missing PID, a repeated VID, or a missing "USB\\" prefix each throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new USBDeviceId("USB\\VID_2341"));
            Assert.Throws<ArgumentException>(() => new FendeTec.Enumerate.USBDeviceId("USB\\VID_2341&VID_2341&PID_1"));
            Assert.Throws<ArgumentException>(() => new FendeTec.Enumerate.USBDeviceId("VID_2341&PID_1"));
        }

        [Fact]
        public void FilterMatchesHardwareIdsWithAndWithoutInterface()
        {
            // A filter without an interface matches any interface of its vendor and product.
            Assert.True(new USBDeviceFilter(0x2341, 0x8036).MatchAgainstHardwareId("USB\\VID_2341&PID_8036&MI_00"));
            Assert.True(new USBDeviceFilter(0x2341, 0x8036, 2).MatchAgainstHardwareId("USB\\VID_2341&PID_8036&MI_02"));
            Assert.True(new USBDeviceFilter(0x32b6).MatchAgainstHardwareId("USB\\VID_32B6&PID_0800"));
            // A filter with interface 2 needs MI_02, so MI_00 fails.
            Assert.False(new USBDeviceFilter(0x2341, 0x8036, 2).MatchAgainstHardwareId("USB\\VID_2341&PID_8036&MI_00"));
            Assert.False(new USBDeviceFilter(0x2341, 0x8036).MatchAgainstHardwareId("USB\\VID_2341&PID_0036"));
            // A vendor-only filter still needs the "USB\\" enumerator, so an FTDIBUS id with the
            // same vendor fails.
            Assert.False(new USBDeviceFilter(0x2341).MatchAgainstHardwareId("FTDIBUS\\VID_2341&PID_0036"));
            Assert.True(new USBDeviceFilter(0x2341, 0x0036).MatchAgainstUSBDeviceId(new USBDeviceId("USB\\VID_2341&PID_0036&MI_00")));
        }
    }

    public class UpdateDataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory, and
        /// Dispose deletes it afterwards.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "upd" + Guid.NewGuid().ToString("N"));

        public UpdateDataTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Every product has vendor 0x2341, one "standard" variant and the same avrdude settings.
        /// Only SKU, product id, firmware identifier, revision and strategy vary between calls.
        /// </summary>
        internal static ProductUpdateT Product(string sku, ushort pid, string firmwareId, string revision = null, UpdateStrategy strategy = UpdateStrategy.Arduino)
        {
            return new ProductUpdateT
            {
                Sku = sku, Description = sku + " board", RevisionTag = revision, FirmwareIdentifiers = new List<string> { firmwareId },
                UsbIdentities = new List<USBIdentityT> { new USBIdentityT { VendorId = 0x2341, ProductId = pid } },
                FirmwareVersion = "1.3.0", FirmwareFileName = sku + ".hex", UpdateStrategy = strategy,
                Variants = new List<ProductVariantT> { new ProductVariantT { VariantName = "standard", VariantDescription = "Standard" } },
                AvrdudeMicrocontroller = "atmega32u4", FirmwareMethod = "avr109", NeedsLowspeedTouch = true,
            };
        }

        UpdateData Load(params ProductUpdateT[] products)
        {
            var catalog = new AllProductUpdatesT { ProductUpdates = new List<ProductUpdateT>(products) };
            // Writes the catalog in binary form under the file name that UpdateData reads, then
            // loads it from that directory.
            File.WriteAllBytes(Path.Combine(dir, UpdateData.ProductUpdateDataFilename), catalog.SerializeToBinary());
            var data = new UpdateData(dir);
            data.LoadLocalData();
            return data;
        }

        [Fact]
        public void LoadsTheCatalogAndFindsBySku()
        {
            var data = Load(Product("A1", 0x8036, "Rover"), Product("B1", 0x8037, "Arm"));
            Assert.Equal(2, new List<ProductUpdateT>(data.GetAllProductUpdates()).Count);
            Assert.Equal("B1 board", data.FindProductUpdateBySku("B1").Description);
            Assert.Equal("avr109", data.FindProductUpdateBySku("A1").FirmwareMethod);
            // An unknown SKU gives null instead of throwing.
            Assert.Null(data.FindProductUpdateBySku("C1"));
        }

        [Fact]
        public void MissingOrCorruptFileLeavesNoData()
        {
            var data = new UpdateData(dir);
            data.LoadLocalData();
            // With no catalog file, loading leaves GetAllProductUpdates null.
            Assert.Null(data.GetAllProductUpdates());
            File.WriteAllBytes(Path.Combine(dir, UpdateData.ProductUpdateDataFilename), new byte[] { 8, 0, 0, 0, 0xff, 0xff, 0xff, 0x7f, 1, 2 });
            data.LoadLocalData();
            Assert.Null(data.GetAllProductUpdates());
            // After an unreadable file, matching returns an empty list instead of throwing.
            Assert.Empty(data.FindMatchingProductUpdates("Rover", null, new USBSerialPort("COM3", "USB\\VID_2341&PID_8036")));
        }

        [Fact]
        public void MatchesByUsbIdFirmwareIdAndRevision()
        {
            var data = Load(Product("A1", 0x8036, "Rover", "B1"), Product("A2", 0x8036, "Rover", "B2"), Product("C1", 0x8037, "Rover"), Product("D1", 0x8036, "Arm"));
            var port = new USBSerialPort("COM3", "USB\\VID_2341&PID_8036&MI_00");
            // C1 fails on product 0x8037 and D1 on its firmware identifier. A null revision keeps
            // both A1 and A2.
            Assert.Equal(new[] { "A1", "A2" }, data.FindMatchingProductUpdates("Rover", null, port).ConvertAll(p => p.Sku));
            // Revision "B2" keeps only A2, whose RevisionTag is B2.
            Assert.Equal(new[] { "A2" }, data.FindMatchingProductUpdates("Rover", "B2", port).ConvertAll(p => p.Sku));
            // An empty revision still matches D1, whose RevisionTag is null.
            Assert.Equal(new[] { "D1" }, data.FindMatchingProductUpdates("Arm", "", port).ConvertAll(p => p.Sku));
        }
    }

    public class ProgrammerTests
    {
        class DfuArgs : DFUUpdateMethod
        {
            /// <summary>
            /// Subclassed only to reach the protected ParamsForProgrammer. A null port is enough to
            /// build the arguments.
            /// </summary>
            public DfuArgs() : base("dfu-util", null, "fw.bin") { }
            public ProcessStartInfo Params() => ParamsForProgrammer();
        }

        [Fact]
        public void AvrdudeCommandLine()
        {
            var psi = new AvrdudeProgrammer("avrdude", "atmega32u4", "avr109", "COM12", 57600).WriteApplicationFirmware("a b.hex");
            Assert.Equal("avrdude", psi.FileName);
            // The port is given in the \\.\COM12 device-path form, and the file path is quoted so
            // "a b.hex" stays one argument. -D stops avrdude from erasing the chip first, and ":i"
            // marks Intel hex.
            Assert.Equal("-v -patmega32u4 -cavr109 -P\"\\\\.\\COM12\" -b57600 -D -Uflash:w:\"a b.hex\":i", psi.Arguments);
        }

        [Fact]
        public void DfuUtilArguments()
        {
            // The device is the fixed 32B6:0800 id, since the port here is null. -R asks dfu-util
            // to reset the device afterwards.
            Assert.Equal("--device 0x32b6:0x0800 -D \"fw.bin\" -R", new DfuArgs().Params().Arguments);
        }

        [Fact]
        public void MakeUpdaterPicksTheStrategy()
        {
            var data = new UpdateData("data");
            var port = new USBSerialPort("COM3", "USB\\VID_2341&PID_8036");
            Assert.IsType<ArduinoUpdateMethod>(FirmwareUpdateMethod.MakeUpdater(data, UpdateDataTests.Product("A", 1, "R"), port, "f.hex"));
            Assert.IsType<DFUUpdateMethod>(FirmwareUpdateMethod.MakeUpdater(data, UpdateDataTests.Product("A", 1, "R", null, UpdateStrategy.DFU), port, "f.bin"));
            // Strategy None falls to the default case and gives null.
            Assert.Null(FirmwareUpdateMethod.MakeUpdater(data, UpdateDataTests.Product("A", 1, "R", null, UpdateStrategy.None), port, "f.bin"));
        }
    }

    public class ToolDialogTests
    {
        /// <summary>Returns the result and the output that the completion event hands on.</summary>
        static (bool, int, string) Run(string file, string args)
        {
            using (var dialog = new ToolDialog("Running", new ProcessStartInfo(file, args), 0))
            {
                string output = null;
                // A successful run closes itself after its countdown; a failed one waits for the user.
                dialog.OnToolCompletion += (started, code, text) => { output = text; if (!dialog.WasSuccessful) dialog.BeginInvoke(new Action(dialog.Close)); };
                dialog.ShowDialog();
                // Read after ShowDialog returns and before the using block disposes the dialog.
                return (dialog.WasSuccessful, dialog.ProcessExitCode, output);
            }
        }

        /// <summary>
        /// The whole script goes to sh as one double-quoted -c argument, so scripts passed here
        /// must not contain double quotes.
        /// </summary>
        static (bool, int, string) Run(string script) => Run("/bin/sh", "-c \"" + script + "\"");

        [Fact]
        public void SuccessfulToolIsCaptured()
        {
            // Output written just before the exit still reaches the completion event.
            var (ok, code, output) = Run("seq 200; echo flashed; exit 0");
            Assert.True(ok);
            Assert.Equal(0, code);
            // Lines come back joined with CRLF. The 200 lines from seq put output right up to the
            // exit.
            Assert.Contains("\r\n200\r\nflashed\r\n", output);
        }

        [Fact]
        public void WrongExitCodeFails()
        {
            var (ok, code, _) = Run("exit 3");
            Assert.False(ok);
            // The tool's exit code is kept even though the run counts as failed.
            Assert.Equal(3, code);
        }

        [Fact]
        public void MissingToolFailsToStart()
        {
            var (ok, code, output) = Run("./no-such-tool", "");
            Assert.False(ok);
            // A tool that cannot start gives exit code -1. The completion event still fires,
            // because output becomes "" and is not left null.
            Assert.Equal(-1, code);
            Assert.Equal("", output);
        }
    }
}
