using ObdaVel.Model;
using ObdaVel.Enumerate;

using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace ObdaVel.Tools
{
  /// <summary>
  /// Flashes through avrdude. Boards that need a 1200 bps touch are first rebooted into their
  /// bootloader, and programming then goes to the new port that appears.
  /// </summary>
  public class ArduinoUpdateMethod: FirmwareUpdateMethod
  {
    protected string AvrdudePath;
    protected USBSerialPort Port;
    protected uint BaudRate;
    protected string AvrdudeMicrocontroller;
    protected string AvrdudeUpdateMethod;
    protected bool NeedsLowSpeedTouch;
    protected string FirmwareFileName;

    public ArduinoUpdateMethod(UpdateData toolData, BoardType board, USBSerialPort port, string filename, UInt32 baudRate=115200)
    {
      // The avrdude path is taken from the data directory's Loader folder.
      AvrdudePath = toolData.PathForFile("Loader\\avrdude.exe");
      AvrdudeMicrocontroller = board.AvrdudeMicrocontroller;
      AvrdudeUpdateMethod = board.FirmwareMethod;
      Port = port;
      FirmwareFileName = filename;
      BaudRate = baudRate;
      NeedsLowSpeedTouch = board.NeedsLowspeedTouch;
    }

    public ArduinoUpdateMethod(string avrDudePath, string microcontroller, string updateMethod, USBSerialPort port, string filename, UInt32 baudRate=115200, bool needsLowSpeedTouch = false)
    {
      AvrdudePath = avrDudePath;
      AvrdudeMicrocontroller = microcontroller;
      AvrdudeUpdateMethod = updateMethod;
      Port = port;
      FirmwareFileName = filename;
      BaudRate = baudRate;
      NeedsLowSpeedTouch = needsLowSpeedTouch;
    }

    /// <summary>
    /// Any new port with one of these vendor and product pairs is taken as the bootloader,
    /// whichever device it came from.
    /// </summary>
    protected static readonly USBDeviceFilter[] ProgrammingIds = new USBDeviceFilter[] {
      new USBDeviceFilter(0x2341, 0x0036), // Arduino Leonardo/Pro Micro
      new USBDeviceFilter(0x2341, 0x0037), // Arduino Micro
      new USBDeviceFilter(0x2341, 0x0041)  // SAMD21 running 1200bps -> Launch Bootloader
    };
    /// <summary>
    /// The longest wait, in milliseconds, for the bootloader port after the reset.
    /// </summary>
    protected static readonly int SerialKnockTimeoutMs = 5000;

    // This interface _immediately_ accepts appearances of bootloader devices.
    // Once the user tool can support multiple SKUs being installed simultaneously
    // we may have to improve our detection method for things like this
    private USBSerialPort _programmingPort;
    private bool _waitingForProgrammingPort;
    /// <summary>
    /// Records a port only while the flag is set. A later matching port replaces an earlier one.
    /// </summary>
    public void OnNewPort(USBSerialPort port)
    {
      if (_waitingForProgrammingPort)
      {
        foreach (USBDeviceFilter f in ProgrammingIds)
        {
          if (f.MatchAgainstUSBDeviceId(port.DeviceId))
          {
            _programmingPort = port;
            break;
          }
        }
      }
    }

    /// <summary>
    /// Returns false when the port cannot be opened or no bootloader port appears within
    /// SerialKnockTimeoutMs. Otherwise it returns the base result.
    /// </summary>
    public override bool PerformUpdate()
    {
      // Basically can't incorporate this into the device-specific method, here's why:
      // 1200bps signal is processed by libraries, and device reboots, sooooo,
      // it can't be incorportated into the device-specific class.
      if (NeedsLowSpeedTouch)
      {
        // This involves opening the port at 1200bps and rebooting into Programming mode.
        // Start the Port polling we need to detect the device node switching from
        // normal to bootloader.

        var portWatcher = new SerialPortWatcher();
        // Subscribed before the reset so that a port reported by any later Poll reaches OnNewPort.
        portWatcher.OnNewPort += OnNewPort;
        portWatcher.Poll();


        try // While we're holding _waitingForProgrammingPort high, make sure we release
        {
          // Set inside the try so the finally clears it on every exit, including the early
          // returns.
          _waitingForProgrammingPort = true;
          // The old Python launched arduino's avrdude manually to do this, but Console and this old
          // version are different developers. Adafruit's is some hybrid of both, so... Sure.
          try
          {
            using (SerialPort serialPort = new SerialPort(Port.PortName, 115200))
            {
              try
              {
                serialPort.Open();
              }
              catch (UnauthorizedAccessException)
              {
                // couldn't open port - bail
                return false;
              }
              try
              {
                // Order: open at 115200, raise DTR, switch to 1200 bps, hold for 150 ms, then drop
                // DTR and close. The switch to 1200 bps is what triggers the reboot.
                serialPort.DtrEnable = true;
                serialPort.BaudRate = 1200;

                Thread.Sleep(150);
                serialPort.DtrEnable = false;
                serialPort.Close();
              }

              // Resetting the device might cause the IOException, but most
              //  Arduinos at least know how to handle the line switching from 115200bps
              //  without rebooting
              //
              // For this reason, we basically ignore the port and just sit and listen for whatever
              //  new port appears!
              catch (System.IO.IOException)
              {
              }
            }
          }
          catch (System.IO.IOException)
          {
            // Ignore serial port failures - we expect this to happen because we're rebooting
            // (and Windows doesn't get its ass together quickly enough sometimes).
          }

          // If we're here, poll and look for the programming port to come online
          Thread.Sleep(50);
          // Cleared so that only a port reported by the polls below is used.
          _programmingPort = null;
          Stopwatch timeout = new Stopwatch();
          timeout.Start();
          // Busy loop that polls without sleeping until a port matches or 5000 ms pass.
          while (_programmingPort == null && timeout.ElapsedMilliseconds < SerialKnockTimeoutMs)
          {
            portWatcher.Poll();
          }

          timeout.Stop();

          if (_programmingPort == null)
          {
            return false;
          }
        }
        finally
        {
          _waitingForProgrammingPort = false;
        }

        // Give it a little more time to settle after programming port appears
        // (note: there is _definitely_ pathological case when this will not be long enough)
        Thread.Sleep(150);
      }
      // If this is false, our flow is much simpler - just use the API we have already
      else
      {
        // No reboot is needed, so the device's own port is the programming port.
        _programmingPort = Port;
      }

      // ParamsForProgrammer reads _programmingPort, so every path that reaches here sets it first.
      return base.PerformUpdate();
    }

    protected override ProcessStartInfo ParamsForProgrammer()
    {
      // We wiht launch Arduino AVRDUDE with some arguments
      var programmer = new AvrdudeProgrammer(AvrdudePath, AvrdudeMicrocontroller, AvrdudeUpdateMethod, _programmingPort.PortName, BaudRate);

      return programmer.WriteApplicationFirmware(FirmwareFileName);
    }
  }

  /// <summary>
  /// Builds the avrdude command line for one port and board.
  /// </summary>
  public class AvrdudeProgrammer
  {
    private readonly string avrdude;
    protected string AvrdudeMicrocontroller;
    protected string AvrdudeUpdateMethod;
    public string ComPort { get; set; }
    public uint BaudRate { get; set; }

    public AvrdudeProgrammer(string avrdudePath, BoardType board, string comPath, uint baudRate=115200)
    {
      avrdude = avrdudePath;
      AvrdudeMicrocontroller = board.AvrdudeMicrocontroller;
      AvrdudeUpdateMethod = board.FirmwareMethod;
      ComPort = comPath;
      BaudRate = baudRate;
    }

    public AvrdudeProgrammer(string avrdudePath, string microController, string updateMethod, string comPath, uint baudRate=115200)
    {
      avrdude = avrdudePath;
      AvrdudeMicrocontroller = microController;
      AvrdudeUpdateMethod = updateMethod;
      ComPort = comPath;
      BaudRate = baudRate;
    }

    protected string getStandardArguments()
    {
      // The "\\.\" prefix lets ports above COM9 open, and -D disables the chip erase. For example,
      // COM12 at 57600 gives -P"\\.\COM12" -b57600.
      return $"-v -p{AvrdudeMicrocontroller} -c{AvrdudeUpdateMethod} -P\"\\\\.\\{ComPort}\" -b{BaudRate:d} -D";
    }

    public ProcessStartInfo WriteApplicationFirmware(string firmwarePath)
    {
      // Writes the file to flash as Intel hex (":i"). The path is quoted so that spaces survive.
      string args = getStandardArguments() + $" -Uflash:w:\"{firmwarePath}\":i";
      return new ProcessStartInfo(avrdude, args);
    }
  }
}
