/*
 * Drives the USB enumerator, the port watcher, the serial monitor and both update methods against
 * a Bench. Device lists are written to its devices.txt, and boards are board.py processes. The
 * enumeration and watcher tests only rewrite the device list between calls. The monitor and
 * flashing tests start a board and wait for lines it prints to confirm what it received.
 */
using ObdaVel.Enumerate;
using ObdaVel.Forms;
using ObdaVel.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    public class DeviceHostTests
    {
        /// <summary>
        /// Hardware id of interface 0 of the board. It is used both in device lines and as
        /// board.py's --usb argument.
        /// </summary>
        const string Rover = "USB\\VID_2341&PID_8036&MI_00";

        [Fact]
        public void EnumeratesSerialPortsAndCountsPortlessDevices()
        {
            using (var bench = new Bench())
            {
                bench.Devices("USB " + Rover + " COM7", "USB USB\\VID_1234&PID_0001 COM3", "USB USB\\VID_32B6&PID_0800 -",
                    "Ports Ports\\VID_2341&PID_8036 LPT1");
                // A null filter list accepts every vendor. The assertion expects only COM7 and
                // COM3, in the order of the file's lines.
                var all = USBEnumerator.EnumerateUSBSerialPorts(null);
                Assert.Equal(new[] { "COM7", "COM3" }, all.ConvertAll(p => p.PortName));
                var rovers = USBEnumerator.EnumerateUSBSerialPorts(new List<USBDeviceFilter> { new USBDeviceFilter(0x2341, 0x8036) });
                Assert.Equal("COM7", Assert.Single(rovers).PortName);
                // The MI_00 part of the hardware id gives InterfaceNumber 0.
                Assert.Equal((byte?)0, rovers[0].DeviceId.InterfaceNumber);
                // The expected 1 is the portless 32B6:0800 line, the same id that dfu-util is
                // pointed at in ProgrammerTests.
                Assert.Equal(1, USBEnumerator.CountMatchingUSBDevices(DFUUpdateMethod.dfuDevices, "USB"));
                Assert.Equal(0, USBEnumerator.CountMatchingUSBDevices(DFUUpdateMethod.dfuDevices, "Ports"));
            }
        }

        [Fact]
        public void WatcherReportsPortsThatComeAndGo()
        {
            using (var bench = new Bench())
            {
                // A vendor-only filter matches any product of 0x2341, so COM8 (PID 0036) is
                // reported, but COM3 (vendor 1234) never is.
                var watcher = new SerialPortWatcher(new[] { new USBDeviceFilter(0x2341) });
                var events = new List<string>();
                watcher.OnNewPort += p => events.Add("+" + p.PortName);
                watcher.OnLostPort += p => events.Add("-" + p.PortName);
                bench.Devices("USB " + Rover + " COM7", "USB USB\\VID_1234&PID_0001 COM3");
                watcher.Poll();
                bench.Devices("USB " + Rover + " COM7", "USB USB\\VID_2341&PID_0036 COM8");
                watcher.Poll();
                bench.Devices("USB USB\\VID_2341&PID_0036 COM8");
                watcher.Poll();
                // Each poll reports only the changes since the previous one: COM7 once on the
                // first poll, COM8 on the second, and COM7's removal on the third. A port that
                // stays across polls gives no repeat event.
                Assert.Equal(new[] { "+COM7", "+COM8", "-COM7" }, events);
            }
        }

        static SerialDeviceMonitor Identified(string port, string expectedType)
        {
            // Waits up to 5 s for the first identification event and returns the monitor still
            // running, for the caller to dispose.
            var monitor = new SerialDeviceMonitor(port, 115200, expectedType);
            var seen = new ManualResetEventSlim();
            monitor.OnIdentifiedDevice += correct => seen.Set();
            monitor.Start();
            Assert.True(seen.Wait(5000));
            return monitor;
        }

        [Fact]
        public void MonitorIdentifiesTheBoardAndSendsToIt()
        {
            using (var bench = new Bench())
            {
                var board = bench.Start("COM7", "Rover", "1.2.0-B2", Rover);
                using (var monitor = Identified("COM7", "Rover"))
                {
                    Assert.True(monitor.HasCorrectIdentification);
                    Assert.Equal("Rover", monitor.DetectedType);
                    // "1.2.0-B2" splits into version 1.2.0 and hardware revision B2.
                    Assert.Equal("1.2.0", monitor.FirmwareVersion.ToString());
                    Assert.Equal("B2", monitor.FirmwareVersion.HwRev);
                    Assert.True(monitor.SendString("!v fast"));
                    // The board echoes the command as "COM7: variant fast", which shows that the
                    // line reached it.
                    board.WaitFor("COM7: variant fast");
                }
                // A second monitor on the same port after the first was disposed. Expecting Arm
                // from a Rover board gives an identification that was seen but does not match.
                using (var monitor = Identified("COM7", "Arm"))
                {
                    Assert.True(monitor.SawDeviceIdentification);
                    Assert.False(monitor.HasCorrectIdentification);
                    // Unplugging the board while it is monitored tells the subscribers.
                    var lost = new ManualResetEventSlim();
                    monitor.OnLostSerialPort += lost.Set;
                    board.Process.Kill();
                    // Waiting for the exit ensures the board is gone before the 5 s wait for the
                    // lost-port event begins.
                    board.Process.WaitForExit();
                    Assert.True(lost.Wait(5000));
                }
            }
        }

        [Fact]
        public void ArduinoUpdateTouchesFlashesTheBootloaderAndTheBoardComesBack()
        {
            using (var bench = new Bench())
            {
                var board = bench.Start("COM7", "Rover", "1.2.0", Rover, "--bootport", "COM8");
                // Index 0 is the board's COM7 port, the only device listed at this point.
                var port = USBEnumerator.EnumerateUSBSerialPorts(null)[0];
                var updater = new ArduinoUpdateMethod(bench.Dir + "/Loader\\avrdude.exe", "atmega32u4", "avr109", port,
                    bench.FirmwareFile("rover-1.3.0.hex"), 115200, true);
                Assert.True(updater.PerformUpdate());
                // The board prints "arduino mode" on entering its bootloader and then the new
                // version, 1.3.0 from rover-1.3.0.hex.
                board.WaitFor("COM7: arduino mode");
                board.WaitFor("COM7: application 1.3.0");
            }
        }

        [Fact]
        public void ArduinoUpdateFailsWhenNoBootloaderAppears()
        {
            using (var bench = new Bench())
            {
                var updater = new ArduinoUpdateMethod(bench.Dir + "/Loader\\avrdude.exe", "atmega32u4", "avr109",
                    new USBSerialPort("COM5", Rover), bench.FirmwareFile("rover-1.3.0.hex"), 115200, true);
                // Nothing runs on COM5 and no device list was written, so the update reports
                // failure.
                Assert.False(updater.PerformUpdate());
            }
        }

        [Fact]
        public void DfuUpdateKnocksAndFlashes()
        {
            using (var bench = new Bench())
            {
                // The board's application id uses PID 0801, while dfu-util is aimed at the 0800 id
                // shown in ProgrammerTests.
                var board = bench.Start("COM9", "Arm", "2.0.0", "USB\\VID_32B6&PID_0801&MI_00", "--boot", "dfu");
                var updater = new DFUUpdateMethod(bench.Dir + "/Loader\\dfu-util.exe", USBEnumerator.EnumerateUSBSerialPorts(null)[0],
                    bench.FirmwareFile("arm-2.0.1.bin"));
                Assert.True(updater.PerformUpdate());
                board.WaitFor("COM9: dfu mode");
                board.WaitFor("COM9: application 2.0.1");
            }
        }

        [Fact]
        public void DfuUpdateWithoutDfuUtilFails()
        {
            using (var bench = new Bench())
            using (var dismiss = new System.Windows.Forms.Timer { Interval = 500, Enabled = true })
            {
                bench.Devices("USB USB\\VID_32B6&PID_0800 -");
                // The dialog that tells of the failed start waits for the user, who dismisses it.
                dismiss.Tick += (s, e) => System.Windows.Forms.Application.OpenForms.OfType<ToolDialog>().ToList().ForEach(d => d.Close());
                var updater = new DFUUpdateMethod(bench.Dir + "/Loader\\missing.exe", new USBSerialPort("COM9", "USB\\VID_32B6&PID_0801&MI_00"),
                    bench.FirmwareFile("arm-2.0.1.bin"));
                Assert.False(updater.PerformUpdate());
            }
        }
    }
}
