/*
 * Pairs a serial port name with the USB id of the device behind it. Two instances are equal when
 * their port names match ignoring case, regardless of their device ids.
 */
using System;

namespace ObdaVel.Enumerate
{
    public class USBSerialPort : IEquatable<USBSerialPort>
    {
        public string PortName { get; protected set; }
        public USBDeviceId DeviceId { get; protected set; }

        public USBSerialPort(string portName, string hwid)
        {
            this.PortName = portName;
            this.DeviceId = new USBDeviceId(hwid);
        }

        public USBSerialPort(string portName, USBDeviceId hwid)
        {
            this.PortName = portName;
            this.DeviceId = hwid;
        }

        public bool Equals(USBSerialPort other)
        {
            return String.Compare(PortName, other.PortName, StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
}
