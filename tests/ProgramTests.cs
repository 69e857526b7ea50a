/*
 * Tests for ConnectedDevice, FirmwareLoader and DevicePanel. Most tests start boards through
 * Bench, load the local catalog with Program.UpdateData.LoadLocalData, and only then enumerate USB
 * serial ports, so identification sees both the boards and the catalog. The device tests check
 * identification, narrowing to one product, variants and flashing. The form tests check what
 * FirmwareLoader lists and how DevicePanel's two buttons follow the device status. Each Bench sits
 * in a using block, so its boards are disposed at the end of each test.
 */
using MelreTo;
using MelreTo.Properties;
using ObdaVel.Enumerate;
using ObdaVel.Model.Enduser;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Status = MelreTo.ConnectedDevice.DeviceStatus;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Every Rover board in these tests uses this hardware id, so three boards on different
        /// ports can all match the same catalog product.
        /// </summary>
        const string Rover = "USB\\VID_2341&PID_8036&MI_00";

        /// <summary>
        /// Single throws unless exactly one enumerated port has this name, so a missing or
        /// duplicated board fails the test here. Identification then runs synchronously.
        /// </summary>
        static ConnectedDevice Probe(string portName)
        {
            var device = new ConnectedDevice(USBEnumerator.EnumerateUSBSerialPorts(null).Single(p => p.PortName == portName));
            device.IdentifyDevice();
            return device;
        }

        [Fact]
        public async Task IdentifyComparesTheBoardWithTheCatalog()
        {
            using (var bench = new Bench())
            {
                bench.Start("COM7", "Rover", "1.2.0", Rover);
                bench.Start("COM8", "Rover", "1.3.0", Rover);
                bench.Start("COM9", "Rover", "1.4.0", Rover);
                Program.UpdateData.LoadLocalData();
                // ConvertAll keeps enumeration order, and the assertion below compares statuses by
                // position. The test therefore relies on the ports coming back in the order COM7,
                // COM8, COM9.
                var devices = USBEnumerator.EnumerateUSBSerialPorts(null).ConvertAll(p => new ConnectedDevice(p));
                // All three boards are identified concurrently. The test continues only after
                // every probe has finished.
                await Task.WhenAll(devices.Select(d => d.IdentifyDeviceAsync()));
                // The expected statuses mean the catalog version lies between the board versions:
                // 1.2.0 is older, 1.3.0 matches and 1.4.0 is newer.
                Assert.Equal(new[] { Status.UpdateAvailable, Status.CurrentVersion, Status.NewerVersion }, devices.Select(d => d.Status).ToArray());
                Assert.Equal("PrilaVia Rover", devices[0].Product.Description);
                Assert.Equal("1.2.0", devices[0].DetectedFirmwareVersion);
            }
        }

        [Fact]
        public void TwoMatchingProductsNeedNarrowingUntilOneIsSet()
        {
            using (var bench = new Bench())
            {
                // This hardware id matches two catalog products, so identification alone cannot
                // pick one.
                bench.Start("COM11", "Sense", "1.1.0", "USB\\VID_2341&PID_8037&MI_00");
                Program.UpdateData.LoadLocalData();
                var device = Probe("COM11");
                Assert.Equal(Status.NeedsNarrowing, device.Status);
                Assert.Null(device.Product);
                Assert.Equal(2, device.PotentialProducts.Count);
                // Choosing a product by SKU clears the narrowing state. Status is then judged
                // against that product, so the board's 1.1.0 counts as current.
                device.SetProduct("PV-SENSE-RANGE");
                Assert.Equal(Status.CurrentVersion, device.Status);
                Assert.Equal("PrilaVia Sense (range finder)", device.Product.Description);
            }
        }

        [Fact]
        public void SilentBoardIsUnknownAndTakesNoVariant()
        {
            using (var bench = new Bench())
            {
                // With --silent the board gives no answer to the probe, so the device stays
                // unidentified.
                bench.Start("COM7", "Rover", "1.2.0", Rover, "--silent");
                Program.UpdateData.LoadLocalData();
                var device = Probe("COM7");
                Assert.Equal(Status.UnknownDevice, device.Status);
                // Setting a variant on an unidentified device fails with the timeout exception.
                // The next assertion checks that the port is released after the failure.
                Assert.Throws<DeviceIdentificationTimeoutException>(() => device.SetVariant(null));
                Assert.False(device.PortBusy);
            }
        }

        [Fact]
        public async Task SetVariantSendsTheVariantAndItsEncoderDivs()
        {
            using (var bench = new Bench())
            {
                var board = bench.Start("COM7", "Rover", "1.3.0", Rover);
                Program.UpdateData.LoadLocalData();
                var rover = Program.UpdateData.FindProductUpdateBySku("PV-ROVER");
                // Passing the product directly skips catalog matching. Index 0 assumes the single
                // started board is the only enumerated port.
                var device = new ConnectedDevice(USBEnumerator.EnumerateUSBSerialPorts(null)[0], rover);
                // The board log must show the variant name and both encoder values, so one
                // SetVariant call sends several settings.
                device.SetVariant(rover.Variants[1]);
                board.WaitFor("COM7: variant fast");
                board.WaitFor("COM7: encoder left 2");
                board.WaitFor("COM7: encoder right 2");
                // SetVariant probes again in the background; this waits for that probe.
                Assert.True(await device.IdentifyDeviceAsync());
                // A null variant falls back to the standard variant.
                device.SetVariant(null);
                board.WaitFor("COM7: variant standard");
            }
        }

        [Fact]
        public void ApplyFirmwareRefusesWhatItCannotFlash()
        {
            using (var bench = new Bench())
            {
                Program.UpdateData.LoadLocalData();
                // No board is started for this port. Each case below must fail before anything
                // could be flashed.
                var port = new USBSerialPort("COM7", Rover);
                Assert.Throws<FirmwareUpdateException>(() => new ConnectedDevice(port).ApplyFirmware());
                var rover = Program.UpdateData.FindProductUpdateBySku("PV-ROVER");
                Assert.Throws<FirmwareUpdateException>(() => new ConnectedDevice(port, rover).ApplyFirmware("missing.hex"));
                // This product has a firmware file but strategy None. The error message must name
                // that strategy.
                var unsupported = new ProductUpdateT { FirmwareFileName = rover.FirmwareFileName, UpdateStrategy = UpdateStrategy.None };
                var error = Assert.Throws<FirmwareUpdateException>(() => new ConnectedDevice(port, unsupported).ApplyFirmware());
                Assert.Contains("None", error.Message);
            }
        }

        [Fact]
        public void ApplyFirmwareBringsTheBoardToTheCatalogVersion()
        {
            using (var bench = new Bench())
            {
                // The board is started with a second port, passed as --bootport.
                var board = bench.Start("COM7", "Rover", "1.2.0", Rover, "--bootport", "COM8");
                Program.UpdateData.LoadLocalData();
                var device = Probe("COM7");
                Assert.Equal(Status.UpdateAvailable, device.Status);
                device.ApplyFirmware();
                // After flashing, the board reports the catalog version 1.3.0. Probing again must
                // then show the device as current.
                board.WaitFor("COM7: application 1.3.0");
                device.IdentifyDevice();
                Assert.Equal(Status.CurrentVersion, device.Status);
            }
        }

        /// <summary>
        /// Collects the Text of a control and all its descendants, depth first, including empty
        /// strings. Tests search this list for captions and labels.
        /// </summary>
        static IEnumerable<string> Texts(Control control)
        {
            return new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));
        }

        /// <summary>
        /// Polls the condition while pumping the message loop every 20 ms, for up to ms
        /// milliseconds (15 seconds by default). The final assert re-checks the condition, so a
        /// timeout fails the test.
        /// </summary>
        static void Until(Func<bool> condition, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        [Fact]
        public void WindowListsProbesAndDropsTheCatalogsBoards()
        {
            using (var bench = new Bench())
            {
                bench.Start("COM7", "Rover", "1.2.0", Rover);
                // This board's hardware id differs from the catalog's, and the window must not
                // list it.
                bench.Start("COM5", "Other", "1.0.0", "USB\\VID_1234&PID_0001");
                Program.UpdateData.LoadLocalData();
                using (var window = new FirmwareLoader())
                {
                    window.Show();
                    Until(() => Texts(window).Contains(Resources.DeviceStatusUpdateAvailable));
                    Assert.Contains("COM7", Texts(window));
                    Assert.Contains("PrilaVia Rover", Texts(window));
                    Assert.DoesNotContain("COM5", Texts(window));
                    // Devices is called with no arguments, and the window is then expected to drop
                    // COM7 on a later refresh.
                    bench.Devices();
                    Until(() => !Texts(window).Contains("COM7"));
                }
            }
        }
    }

    public class DevicePanelTests
    {
        /// <summary>
        /// Sets the version by hand and calls updateStateForVersion to compute the status, so
        /// panels can be tested without a board.
        /// </summary>
        static ConnectedDevice Device(string version, ProductUpdateT product)
        {
            var device = new ConnectedDevice(new USBSerialPort("COM7", "USB\\VID_2341&PID_8036"), product) { DetectedFirmwareVersion = version };
            device.updateStateForVersion();
            return device;
        }

        [Fact]
        public void LeftButtonFollowsTheStatusAndBusyPortsDisableBoth()
        {
            var product = UpdateDataTests.Product("A1", 0x8036, "Rover");
            // The variant gives the current-version panel something to offer through its Set
            // variant button.
            product.Variants.Add(new ProductVariantT { VariantName = "fast", VariantDescription = "Fast" });
            using (var form = new Form())
            {
                var panel = new Panel { Parent = form, Width = 800, Height = 200 };
                form.Show();

                var outdated = new DevicePanel(4, panel, Device("1.2.0", product), 0);
                Assert.True(outdated.btnLeftAction.Visible);
                Assert.Equal(Resources.ButtonAutoUpdateCaption, outdated.btnLeftAction.Text);

                // Two products share product id 0x8036, so this device needs narrowing and the
                // left button offers manual selection.
                var twoProducts = new ConnectedDevice(outdated.Device.Port, new List<ProductUpdateT> { product, UpdateDataTests.Product("A2", 0x8036, "Rover") });
                twoProducts.updateStateForVersion();
                var narrowing = new DevicePanel(62, panel, twoProducts, 1);
                Assert.True(narrowing.btnLeftAction.Visible);
                Assert.Equal(Resources.ButtonManuallySelectTypeCaption, narrowing.btnLeftAction.Text);

                // For a current device both buttons stay hidden until ShowManualUpdate is turned
                // on.
                var current = new DevicePanel(120, panel, Device("1.3.0", product), 2);
                Assert.False(current.btnLeftAction.Visible);
                Assert.False(current.btnRightAction.Visible);
                current.ShowManualUpdate = true;
                Assert.True(current.btnLeftAction.Visible);
                Assert.True(current.btnRightAction.Visible);
                Assert.Equal(Resources.ButtonSetVariantCaption, current.btnLeftAction.Text);

                current.Device.PortBusy = true;
                // OnNext pushes the changed device to the panel. A busy port must disable both
                // buttons even though they stay visible.
                current.OnNext(current.Device);
                Assert.False(current.btnLeftAction.Enabled);
                Assert.False(current.btnRightAction.Enabled);
            }
        }
    }
}
