using System;
using System.IO;
using System.IO.Ports;

namespace ObdaVel.Tools
{
    /// <summary>
    /// A serial port that is opened by the constructor. IsOpen is false when it could not be opened.
    /// </summary>
    public class BareSerial : IDisposable
    {
        private readonly SerialPort _port;

        public BareSerial(string portName, int baudRate)
        {
            _port = new SerialPort(portName, baudRate);
            try
            {
                _port.Open();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        /// <summary>
        /// Asserts DTR and says whether that worked.
        /// </summary>
        public bool CouldSetDTR
        {
            get
            {
                try
                {
                    _port.DtrEnable = true;
                    return true;
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public void SetBaud(int baudRate)
        {
            _port.BaudRate = baudRate;
        }

        public void Close()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port.Dispose();
        }
    }
}
