/*
 * Detects USB serial ports appearing and disappearing by re-enumerating on each Poll and comparing
 * against the previous snapshot. getUpdatedSerialPorts sorts the fresh list by port name and walks
 * it alongside knownComPorts in a merge, collecting added and removed ports. It then keeps the
 * fresh list as the new snapshot. Poll raises OnLostPort for each removal, then OnNewPort for each
 * addition, on the caller's thread. The first Poll reports every present port as new.
 */
using ObdaVel.Enumerate;
using System;
using System.Collections.Generic;

namespace ObdaVel.Tools
{
    public class SerialPortWatcher
    {
        // The serial port watcher only pays attention to USB serial port connections and disconnections.
        public delegate void PortChangeHandler(USBSerialPort port);
        public event PortChangeHandler OnNewPort;
        public event PortChangeHandler OnLostPort;

        private List<USBSerialPort> knownComPorts= null;
        /// <summary>
        /// Stays null with the parameterless constructor, and the enumerator then accepts every
        /// device.
        /// </summary>
        private List<USBDeviceFilter> deviceFilter = null;

        public SerialPortWatcher()
        {
            knownComPorts = new List<USBSerialPort>();
        }

        public SerialPortWatcher(IEnumerable<USBDeviceFilter> filter)
        {
            knownComPorts = new List<USBSerialPort>();
            deviceFilter = new List<USBDeviceFilter>(filter);
        }

        private void getUpdatedSerialPorts(ref List<USBSerialPort> Removed, ref List<USBSerialPort> Added)
        {
            // this should be called on a regular basis to check for changes on the serial port .
            List<USBSerialPort> newPortsList = null;
            try
            {
                newPortsList = USBEnumerator.EnumerateUSBSerialPorts(deviceFilter);
            }
            catch (System.IO.IOException)
            {
                // leave the known ports unchanged and return.
                return;
            }

            // Sorting makes the merge valid. knownComPorts is the previous sorted list, so both
            // sides share the same case-insensitive order.
            newPortsList.Sort(delegate (USBSerialPort x, USBSerialPort y)
            {
                return String.Compare(x.PortName, y.PortName, StringComparison.InvariantCultureIgnoreCase);
            });

            int newPortIndex = 0;
            int oldPortIndex = 0;

            // skip entries without a port name.
            while((newPortIndex < newPortsList.Count) && (oldPortIndex < knownComPorts.Count))
            {
                if(String.IsNullOrWhiteSpace(newPortsList[newPortIndex].PortName))
                {
                    newPortIndex++;
                    continue;
                }

                // Ports are matched by name only. Example: with known [COM3, COM5] and new [COM3,
                // COM4], COM3 matches, COM4 sorts before COM5 and is added, and the tail loop then
                // reports COM5 as removed.
                int comparison = string.Compare(newPortsList[newPortIndex].PortName, knownComPorts[oldPortIndex].PortName, StringComparison.InvariantCultureIgnoreCase);
                if (comparison==0)
                {
                    newPortIndex++; oldPortIndex++;
                    continue;
                }

                if(comparison < 0)
                {
                    // new serial port was added.
                    Added.Add(newPortsList[newPortIndex]);
                    newPortIndex++;
                    continue;
                }

                // serial port was removed
                Removed.Add(knownComPorts[oldPortIndex]);
                oldPortIndex++;
                continue;
            }

            while(newPortIndex < newPortsList.Count)
            {
                Added.Add(newPortsList[newPortIndex]);
                newPortIndex++;
            }

            while(oldPortIndex < knownComPorts.Count)
            {
                Removed.Add(knownComPorts[oldPortIndex]);
                oldPortIndex++;
            }

            // save the current list so we can monitor for changes.
            knownComPorts = newPortsList;
        }

        public void Poll()
        {
            List<USBSerialPort> removed = new List<USBSerialPort>();
            List<USBSerialPort> added = new List<USBSerialPort>();

            getUpdatedSerialPorts(ref removed, ref added);
            // Removals are raised before additions, and both happen on the thread that called
            // Poll.
            foreach(USBSerialPort port in removed)
            {
                OnLostPort?.Invoke(port);
            }
            foreach(USBSerialPort port in added)
            {
                OnNewPort?.Invoke(port);
            }
        }
    }
}
