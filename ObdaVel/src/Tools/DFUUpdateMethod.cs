using ObdaVel.Enumerate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObdaVel.Tools
{
    /// <summary>
    /// Puts the device into DFU mode, then lets the base class run dfu-util with the parameters
    /// built below.
    /// </summary>
    public class DFUUpdateMethod : FirmwareUpdateMethod
    {
        // Path to use to launch the DFU upgrade
        protected string DfuUtilPath;
        protected USBSerialPort Port;
        protected string FirmwareFileName;

        public static readonly List<USBDeviceFilter> dfuDevices = new List<USBDeviceFilter>()
        {
            new USBDeviceFilter(vendorId: 0x32b6, productId: 0x0800),
        };

        protected static readonly int SerialKnockTimeoutMs = 10000;
        protected static readonly int DfuOpenTimeoutMs = 10000;
        protected static readonly int DfuOpenPollIntervalMs = 250;

        public DFUUpdateMethod(string dfuPath, USBSerialPort port, string filename) : base()
        {
            DfuUtilPath = dfuPath;
            Port = port;
            FirmwareFileName = filename;
        }

        public override bool PerformUpdate()
        {
            // If we know the DFU device is in bootloader mode, call the base
            // class instead
            if (USBEnumerator.CountMatchingUSBDevices(dfuDevices, "USB") > 0)
            {
                // The device may be enumerated but still claimed, so wait until dfu-util can list
                // it before flashing.
                WaitForDfuDeviceOpenable();
                return base.PerformUpdate();
            }

            // Knock the serial port to enter bootloader mode
            try
            {
                // Assert DTR
                using (BareSerial s = new BareSerial(Port.PortName, 115200))
                {
                    if (!s.IsOpen)
                    {
                        return false;
                    }

                    // The result is not checked; reading the property is what asserts DTR, and the
                    // knock proceeds even if it could not be set.
                    var ret = s.CouldSetDTR;
                    Thread.Sleep(50);

                    // Reopening at 1200 baud is the signal that switches the device into its
                    // bootloader; DTR was asserted at 115200 first and held for 50 ms.
                    s.SetBaud(1200);
                    Thread.Sleep(150);

                    s.Close();
                }

                var sw = new Stopwatch();

                sw.Start();

                // Wait up to the timeout for the DFU device to come up
                while(USBEnumerator.CountMatchingUSBDevices(dfuDevices, "USB") == 0
                    && sw.ElapsedMilliseconds < SerialKnockTimeoutMs)
                {
                    Thread.Sleep(10);
                }

                sw.Stop();

                // Checked again because the loop also ends on timeout; if no DFU device appeared
                // within 10000 ms the update fails.
                if(USBEnumerator.CountMatchingUSBDevices(dfuDevices, "USB") == 0)
                {
                    return false;
                }                
            }
            catch (IOException)
            {
                return false;
            }

            WaitForDfuDeviceOpenable();

            //Call the base class' update procedure implementation
            return base.PerformUpdate();
        }

        protected void WaitForDfuDeviceOpenable()
        {
            // dfu-util will complain if run too early with:
            // libusb0.dll: usb_claim_interface error -1 (could not claim interface 0: alredy claimed)
            // Run dfu-util --list until the device appears

            var sw = new Stopwatch();

            sw.Start();

            // Ends early once dfu-util reports "Found DFU:" or can't start; on timeout it returns
            // silently and flashing is attempted anyway.
            while(sw.ElapsedMilliseconds < DfuOpenTimeoutMs)
            {
                var psi = new ProcessStartInfo(DfuUtilPath, "--device 0x32b6:0x0800 -l");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;                

                try
                {
                    using (var prog = Process.Start(psi))
                    {
                        // Reading all output before disposing also waits for dfu-util to exit, so each
                        // poll runs one listing to completion.
                        var output = prog.StandardOutput.ReadToEnd();

                        if (output.Contains("Found DFU:"))
                        {
                            break;
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // A dfu-util that can't start lists nothing; the ToolDialog that runs it next
                    // tells the user it failed to start.
                    break;
                }

                Thread.Sleep(DfuOpenPollIntervalMs);
            }
        }

        protected override ProcessStartInfo ParamsForProgrammer()
        {
            // dfu device fixed to 0x32b6:0x0800
            return new ProcessStartInfo(DfuUtilPath, $"--device 0x32b6:0x0800 -D \"{FirmwareFileName}\" -R");
        }
    }
}
