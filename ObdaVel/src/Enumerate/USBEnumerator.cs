/*
 * Walks the present Windows devices under a device-tree enumerator through SetupApi and reads each
 * device's hardware id registry property. Those ids are matched against USBDeviceFilter entries.
 * For a matching device, it reads the "PortName" value from the device's registry key and builds a
 * USBSerialPort for names starting with "COM". EnumerateUSBSerialPorts runs this for the "USB"
 * tree and then the "Ports" tree and concatenates the results. CountMatchingUSBDevices does the
 * same matching without the port lookup. Two helpers turn raw UTF-16 registry buffers into
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PInvoke;

using static PInvoke.SetupApi;
using SetupApi = ObdaVel.Win32.SetupApi;
using AdvApi32 = ObdaVel.Win32.AdvApi32;

namespace ObdaVel.Enumerate
{
    public static class USBEnumerator
    {

        /// <summary>
        /// Returns the UTF-16 text up to the first zero pair at an even offset. Checking only
        /// aligned pairs avoids mistaking a zero high byte followed by a zero low byte for a
        /// terminator. A buffer with no terminator returns "".
        /// </summary>
        static private string UnicodeStringFromWin32Buffer(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i+=2)
            {
                if ((buf[i] == 0) && (buf[i+1] == 0))
                {
                    return Encoding.Unicode.GetString(buf, 0, i);
                }
            }
            return "";
        }
        /// <summary>
        /// Decodes a REG_MULTI_SZ buffer. Each null-terminated string is added, and an empty
        /// string, meaning a terminator right after the previous one, ends the list. Example:
        /// UTF-16 "A\0BC\0\0" gives ["A", "BC"]. i0 holds the byte offset where the current string
        /// starts.
        /// </summary>
        static private List<string> UnicodeStringArrayFromWin32Buffer(byte[] buf)
        {
            var result = new List<string>();
            int i0 = 0;
            for (int i = 0; i < buf.Length; i += 2)
            {
                if ((buf[i] == 0) && (buf[i + 1] == 0))
                {
                    if ((i - i0) == 0)
                    {
                        // double string termination - end of array
                        return result;
                    }
                    result.Add(Encoding.Unicode.GetString(buf, i0, i - i0));
                    i0 = i + 2;
                }
            }
            return result;
        }

        public static List<USBSerialPort> EnumerateUSBSerialPorts(List<USBDeviceFilter> deviceFilter)
        {
            var result = new List<USBSerialPort>();
            // Results from the two trees are appended in this order without merging.
            var usbPorts = enumerateUSBSerialPortsForTree(deviceFilter, "USB");
            result.AddRange(usbPorts);
            usbPorts = enumerateUSBSerialPortsForTree(deviceFilter, "Ports");
            result.AddRange(usbPorts);
            return result;
        }

        /// <summary>
        /// Counts the present devices in the tree whose hardware id matches one of the filters,
        /// whether or not they have a serial port.
        /// </summary>
        public static int CountMatchingUSBDevices(List<USBDeviceFilter> deviceFilter, string deviceTree)
        {
            int count = 0;
            // DIGCF_PRESENT limits the set to connected devices. DIGCF_ALLCLASSES with deviceTree
            // as the enumerator restricts it to that tree. The using releases the device-info set.
            using (var deviceInfo = SetupDiGetClassDevs(IntPtr.Zero, deviceTree, IntPtr.Zero, GetClassDevsFlags.DIGCF_ALLCLASSES | GetClassDevsFlags.DIGCF_PRESENT))
            {
                // An invalid set handle yields zero instead of an exception.
                if (deviceInfo.IsInvalid)
                {
                    return count;
                }
                int memberIndex = 0;
                var devInfo = SP_DEVINFO_DATA.Create();
                // SetupDiEnumDeviceInfo returns false once memberIndex passes the last device,
                // which ends the loop.
                while (SetupDiEnumDeviceInfo(deviceInfo, memberIndex, ref devInfo))
                {
                    // The index is advanced before any continue, so a skipped device does not
                    // repeat forever.
                    memberIndex++;
                    // A fresh zero-filled buffer is used for each device, so bytes left over from
                    // the previous device cannot run into this one's strings.
                    var bufferAsArray = new byte[512];
                    if (!SetupApi.SetupDiGetDeviceRegistryProperty(deviceInfo, ref devInfo, SetupApi.DeviceRegProperty.SPDRP_HARDWAREID, out var regDataType, bufferAsArray, out var requiredSize))
                    {
                        continue;
                    }
                    List<string> hwidStrings;
                    switch (regDataType)
                    {
                        case AdvApi32.RegValueType.REG_SZ:
                        case AdvApi32.RegValueType.REG_EXPAND_SZ:
                            hwidStrings = new List<string> { UnicodeStringFromWin32Buffer(bufferAsArray) };
                            break;
                        case AdvApi32.RegValueType.REG_MULTI_SZ:
                            hwidStrings = UnicodeStringArrayFromWin32Buffer(bufferAsArray);
                            break;
                        default:
                            // Other registry types cannot hold hardware id strings. This continue
                            // skips to the next device in the while loop.
                            continue;
                    }
                    // A device is counted once if any of its hardware ids matches any filter.
                    // deviceTree is the prefix, so ids under "Ports" are matched against "Ports\".
                    if (hwidStrings.Exists(hwid => deviceFilter.Exists(filter => filter.MatchAgainstHardwareId(hwid, deviceTree))))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the same device walk as CountMatchingUSBDevices. A matching device is returned only
        /// if it also has a readable PortName starting with "COM". The chosen hardware id is parsed
        /// by USBSerialPort into a USBDeviceId.
        /// </summary>
        internal static List<USBSerialPort> enumerateUSBSerialPortsForTree(List<USBDeviceFilter> deviceFilter, string deviceTree)
        {
            var result = new List<USBSerialPort>();
            using (var deviceInfo = SetupDiGetClassDevs(IntPtr.Zero, deviceTree, IntPtr.Zero, GetClassDevsFlags.DIGCF_ALLCLASSES | GetClassDevsFlags.DIGCF_PRESENT))
            {
                if (deviceInfo.IsInvalid)
                {
                    return result;
                }
                int memberIndex = 0;
                var devInfo = SP_DEVINFO_DATA.Create();
                while (SetupDiEnumDeviceInfo(deviceInfo, memberIndex, ref devInfo))
                {
                    memberIndex++;
                    // get the hardware ID(s)
                    var bufferAsArray = new byte[512];
                    if (SetupApi.SetupDiGetDeviceRegistryProperty(
                        deviceInfo,
                        ref devInfo,
                        SetupApi.DeviceRegProperty.SPDRP_HARDWAREID,
                        out var regDataType,
                        bufferAsArray,
                        out var requiredSize
                        ))
                    {
                        string portHWID = "";
                        bool foundMatch = false;
                        switch (regDataType)
                        {
                            case AdvApi32.RegValueType.REG_SZ:
                            case AdvApi32.RegValueType.REG_EXPAND_SZ:
                                {
                                    var hwidString = UnicodeStringFromWin32Buffer(bufferAsArray);
                                    // A null or empty filter list accepts every device and takes
                                    // its hardware id as is.
                                    if (deviceFilter?.Count > 0)
                                    {
                                        foreach (var filter in deviceFilter)
                                        {
                                            if(filter.MatchAgainstHardwareId(hwidString, deviceTree))
                                            {
                                                portHWID = hwidString;
                                                foundMatch = true;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        portHWID = hwidString;
                                        foundMatch = true;
                                    }
                                    break;
                                }
                            case AdvApi32.RegValueType.REG_MULTI_SZ:
                                {
                                    var hwidStrings = UnicodeStringArrayFromWin32Buffer(bufferAsArray);
                                    if (deviceFilter?.Count > 0)
                                    {
                                        // The break below leaves only the filter loop, so every id
                                        // is still tried, and portHWID ends up as the last id in
                                        // the list that matched a filter.
                                        foreach (var hwidString in hwidStrings)
                                        {
                                            foreach (var filter in deviceFilter)
                                            {
                                                if (filter.MatchAgainstHardwareId(hwidString, deviceTree))
                                                {
                                                    portHWID = hwidString;
                                                    foundMatch = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        foundMatch = true;
                                        // With no filters, the first id in the list is used.
                                        portHWID = hwidStrings[0];
                                    }
                                    break;
                                }
                        }
                        if (foundMatch)
                        {
                            // Opens the device's hardware (DIREG_DEV) key for reading, and the
                            // using closes it.
                            using (var devKey = SetupApi.SetupDiOpenDevRegKey(
                                deviceInfo,
                                ref devInfo,
                                SetupApi.DevRegScope.DICS_FLAG_GLOBAL,
                                0,
                                SetupApi.DevRegKeyType.DIREG_DEV,
                                (uint)PInvoke.AdvApi32.KEY_READ))
                            {
                                // This continue leaves the using block and moves on to the next
                                // device.
                                if (devKey.IsInvalid)
                                {
                                    // not sure how this could happen given doc in warning section...
                                    continue;
                                }

                                var portNameBuffer = new byte[512];
                                // A missing PortName value or a failed read skips the device.
                                if (AdvApi32.RegQueryValueEx(
                                    devKey,
                                    "PortName",
                                    out var portNameType,
                                    portNameBuffer,
                                    out var requiredSize2
                                    ) != Win32ErrorCode.ERROR_SUCCESS)
                                {
                                    continue;
                                }

                                switch (portNameType)
                                {
                                    case AdvApi32.RegValueType.REG_SZ:
                                    case AdvApi32.RegValueType.REG_MULTI_SZ:
                                        var portName = UnicodeStringFromWin32Buffer(portNameBuffer);
                                        if (portName.StartsWith("COM"))
                                        {
                                            // USBSerialPort parses portHWID, so an id without VID
                                            // or PID throws ArgumentException out of the whole
                                            // enumeration.
                                            result.Add(new USBSerialPort(portName, portHWID));
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                // Returning inside the using still releases the device-info set.
                return result;
            }
        }
    }
}
