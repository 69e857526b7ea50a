// Replacement for the RJCP.SerialPortStream package, which no registry here serves: only the members
// that ObdaVel's SerialDeviceMonitor calls, handing on to System.IO.Ports.SerialPort (whose
// TimeoutException and IOException are what its callers catch).
using System;
using System.Text;

namespace RJCP.IO.Ports
{
    public enum Parity { None, Odd, Even, Mark, Space }

    public enum StopBits { One, One5, Two }

    public enum Handshake { None, XOn, Rts, RtsXOn }

    /// <summary>
    /// RJCP's SerialPortStream derives from System.IO.Stream, but this stub only implements
    /// IDisposable. It has none of the Stream members, so it cannot be used where a Stream is
    /// expected.
    /// </summary>
    public class SerialPortStream : IDisposable
    {
        private readonly System.IO.Ports.SerialPort _port;

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            _port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, data,
                stopbits == StopBits.One ? System.IO.Ports.StopBits.One : stopbits == StopBits.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.OnePointFive);
        }

        public Handshake Handshake
        {
            get { return (Handshake)_port.Handshake; }
            set { _port.Handshake = (System.IO.Ports.Handshake)value; }
        }

        public bool DtrEnable
        {
            get { return _port.DtrEnable; }
            set { _port.DtrEnable = value; }
        }

        public Encoding Encoding
        {
            get { return _port.Encoding; }
            set { _port.Encoding = value; }
        }

        public int ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }

        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        public bool IsDisposed { get; private set; }

        public void Open()
        {
            _port.Open();
        }

        public string ReadLine()
        {
            return _port.ReadLine();
        }

        public void WriteLine(string text)
        {
            _port.WriteLine(text);
        }

        public void Flush()
        {
            _port.BaseStream.Flush();
        }

        public void Close()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port.Dispose();
            IsDisposed = true;
        }
    }
}
