/*
 * Opens a serial port and reads lines from it on a background task, raising events as they arrive.
 * Start opens the port and runs MonitorSerial on the thread pool, which calls Poll until Stop
 * clears keepListening or the port closes. Poll reads one line and raises OnRawInputFromSerial. It
 * then either parses the line as identification or raises OnInputFromSerial. The first valid
 * identification sets DetectedType, FirmwareVersion and the two flags and raises
 * OnIdentifiedDevice. Losing the port raises OnLostSerialPort unless Stop came first. All events
 * are raised on the background thread.
 */
using RJCP.IO.Ports;
using ObdaVel.Enumerate;
using System;
using System.Text;
using System.Threading.Tasks;

namespace ObdaVel.Tools
{
    public class SerialDeviceMonitor : IDisposable
    {
        public string ComPortName { get; private set; }

        public uint BaudRate { get; private set; }

        public string ExpectedType { get; private set; }

        public string DetectedType { get; private set; }

        public FirmwareVersion FirmwareVersion { get; private set; }
        /// <summary>
        /// Set by the first valid identification line and never reset, not even by Stop, so a
        /// restarted monitor keeps its earlier result.
        /// </summary>
        public bool SawDeviceIdentification { get; private set; }
        public bool HasCorrectIdentification { get; private set; }

        private SerialPortStream serialPort;

        /// <summary>
        /// Written both by Stop and by the background loop. Stop clears it to mark the close as
        /// deliberate, so no lost-port event follows.
        /// </summary>
        private bool keepListening;

        private Task serialMonitorTask;

        public SerialDeviceMonitor(string serialPortName, uint baudRate, string expectedType)
        {
            ComPortName = serialPortName;
            BaudRate = baudRate;
            ExpectedType = expectedType;
            DetectedType = "";
            FirmwareVersion = null;
        }

        public SerialDeviceMonitor(string serialPortName, uint baudRate)
        {
            ComPortName = serialPortName;
            BaudRate = baudRate;
            ExpectedType = "";
            DetectedType = "";
            FirmwareVersion = null;
        }

        public void Start()
        {
            // Calling Start while a port or task exists does nothing. Stop clears both, so Start
            // can run again afterwards.
            if((serialPort != null) || (serialMonitorTask != null))
            {
                return;
            }

            keepListening = true;
            serialPort = new SerialPortStream(ComPortName, (int)BaudRate, 8, Parity.None, StopBits.One);
            serialPort.Handshake = Handshake.None;
            serialPort.DtrEnable = true;
            serialPort.Encoding = Encoding.ASCII;
            // A 500 ms timeout makes ReadLine give up regularly, which lets the loop notice
            // keepListening turning false.
            serialPort.ReadTimeout = 500;
            try
            {
                serialPort.Open();
            }
            catch(Exception)
            {
                // A port that doesn't open is let go, so that a later Start tries again.
                Stop();
                // The port is released first, then the open failure is rethrown to the caller.
                throw;
            }

            if(serialPort.IsOpen)
            {
                serialMonitorTask = Task.Run(() => MonitorSerial());
            }
            else
            {
                Stop();
            }
        }

        public void Stop()
        {
            if(serialPort != null)
            {
                // The flag is cleared before closing, so the exception that the close causes in
                // the reading task is not reported as a lost port.
                keepListening = false;
                serialPort.Close();
                serialPort.Dispose();
                serialPort = null;
                // The task reference is dropped without waiting for it. The loop ends on its own
                // once the port is closed.
                serialMonitorTask = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        protected void ParseDeviceString(string deviceString)
        {
            if(!SawDeviceIdentification)
            {
                LORVIVIODeviceId lorvivioId = new LORVIVIODeviceId(deviceString);
                if(lorvivioId.IsValid)
                {
                    DetectedType = lorvivioId.LORVIVIODeviceType;
                    FirmwareVersion = lorvivioId.Version;
                    // A bootloader always counts as incorrect identification, whatever
                    // ExpectedType is.
                    if(lorvivioId.IsBootloader)
                    {
                        SawDeviceIdentification = true;
                        HasCorrectIdentification = false;
                        OnIdentifiedDevice?.Invoke(HasCorrectIdentification);
                    }
                    else
                    {
                        SawDeviceIdentification = true;
                        // An empty ExpectedType, as set by the two-argument constructor, accepts
                        // any device type.
                        if(ExpectedType != "")
                        {
                            HasCorrectIdentification = (lorvivioId.LORVIVIODeviceType == ExpectedType);
                        }
                        else
                        {
                            HasCorrectIdentification = true;
                        }
                        OnIdentifiedDevice?.Invoke(HasCorrectIdentification);
                    }
                }
            }
        }

        public delegate void SerialInputEvent(string message);
        public event SerialInputEvent OnInputFromSerial;
        public event SerialInputEvent OnRawInputFromSerial;

        public delegate void LostSerialPortEvent();
        public event LostSerialPortEvent OnLostSerialPort;

        public delegate void IdentifiedDeviceEvent(bool correctType);
        public event IdentifiedDeviceEvent OnIdentifiedDevice;

        public bool SendString(string message)
        {
            if(serialPort == null)
            {
                return false;
            }

            if(!serialPort.IsOpen)
            {
                return false;
            }

            try
            {
                serialPort.WriteLine(message);
                serialPort.Flush();
            }
            catch(TimeoutException)
            {
                // Write failures are reported as false instead of being thrown.
                return false;
            }
            catch(System.IO.IOException)
            {
                return false;
            }
            catch(InvalidOperationException)
            {
                return false;
            }

            return true;
        }

        internal void MonitorSerial()
        {
            try
            {
                // Stops as soon as Stop clears the flag or nulls the port, or the port is disposed
                // or closed.
                while(keepListening && (serialPort != null) && (!serialPort.IsDisposed) && serialPort.IsOpen)
                {
                    Poll();
                }
            }
            catch(ObjectDisposedException)
            {
                // A disposed port means Stop ran during a read. Clearing the flag suppresses the
                // lost-port event below.
                keepListening = false;
            }

            // Reaching this point with the flag still set means the port closed without Stop.
            if(keepListening)
            {
                OnLostSerialPort?.Invoke();
            }
        }

        internal void Poll()
        {
            if ((serialPort == null) || (!serialPort.IsOpen))
            {
                return;
            }
            try
            {
                var serialInput = serialPort.ReadLine();
                OnRawInputFromSerial?.Invoke(serialInput);
                // Identification lines go only to OnRawInputFromSerial and ParseDeviceString,
                // never to OnInputFromSerial.
                if (LORVIVIODeviceId.IsDeviceString(serialInput))
                {
                    ParseDeviceString(serialInput);
                }
                else
                {
                    OnInputFromSerial?.Invoke(serialInput);
                }

            }
            catch (TimeoutException)
            {
                // this is not necessarily an error. The port just doesn't have anything to tell us right now
            }
            catch (System.IO.IOException)
            {
                // this is likely an error.  The port just got disconnected. Stop monitoring this port,
                // and tell the subscribers unless Stop came first.
                if (keepListening)
                {
                    // Clearing the flag ends MonitorSerial's loop and stops it from raising
                    // OnLostSerialPort a second time.
                    keepListening = false;
                    OnLostSerialPort?.Invoke();
                }
            }

        }
    }
}
