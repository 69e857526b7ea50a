using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ObdaVel.Enumerate
{
    /// <summary>
    /// Matches on the vendor id, plus the product id and interface number only when they were
    /// given. A field that was not set matches anything.
    /// </summary>
    public class USBDeviceFilter
    {
        private UInt16 _VendorId;
        private UInt16? _ProductId;
        private byte? _InterfaceNumber;

        public USBDeviceFilter(UInt16 vendorId)
        {
            _VendorId = vendorId;
        }
        public USBDeviceFilter(UInt16 vendorId, UInt16 productId)
        {
            _VendorId = vendorId;
            _ProductId = productId;
        }

        public USBDeviceFilter(UInt16 vendorId, UInt16 productId, byte interfaceNumber)
        {
            _VendorId = vendorId;
            _ProductId = productId;
            _InterfaceNumber = interfaceNumber;
        }

        public bool MatchAgainstUSBDeviceId(USBDeviceId dev)
        {
            if (dev.VendorId != _VendorId)
            {
                return false;
            }
            if (_ProductId != null)
            {
                if (dev.ProductId != _ProductId)
                {
                    return false;
                }
            }
            // Nullable comparison: when this filter has an interface but the device has none, null
            // != value is true, so the device is rejected.
            if (_InterfaceNumber != null)
            {
                if (dev.InterfaceNumber != _InterfaceNumber)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when at least one compared tag matched and none differed. Tags for fields this
        /// filter lacks are not parsed. Bad hex throws FormatException or OverflowException.
        /// </summary>
        public bool MatchAgainstHardwareId(string hwid, string devicePrefix="USB")
        {
            var deviceIdentifier = devicePrefix + "\\";
            // hardware id string should be in one of the following formats:
            // USB\VID_vvvv&PID_pppp&MI_ii              for composite devices, where i is interface number in hex
            // USB\VID_vvvv&PID_pppp&MI_ii\aaaaaaaaaaa  the composite interface number is a specific interface of a composite device. Not sure what to do with this.
            // USB\VID_vvvv&PID_pppp                    for less common singular usb devices
            if (!hwid.StartsWith(deviceIdentifier)) { return false; }

            var hwid_parts = hwid.Substring(deviceIdentifier.Length).Split(new char[] { '&' });

            // An id with no VID tag, such as "USB\ROOT_HUB", finds no match, so it returns false
            // even though nothing differed.
            bool sawMatch = false;
            // the fields can be in any order, and each part starts with some sort of tag.
            foreach (var item in hwid_parts)
            {
                // only check the items we cre about. Ignore the rest. otherwise, the vid/pid/mi must match exactly
                if (item.StartsWith("VID_"))
                {
                    // The digits are hex with no "0x": "VID_1A86" gives 0x1A86.
                    UInt16 hwVendorId = UInt16.Parse(item.Substring(4), NumberStyles.AllowHexSpecifier);
                    if (hwVendorId != _VendorId) { return false; }
                    sawMatch = true;
                }
                else if (item.StartsWith("PID_"))
                {
                    // A PID tag is neither parsed nor counted when the filter has no product id.
                    if (_ProductId != null)
                    {
                        UInt16 hwProductId = UInt16.Parse(item.Substring(4), NumberStyles.AllowHexSpecifier);
                        if (hwProductId != _ProductId)
                        {
                            return false;
                        }
                        sawMatch = true;
                    }
                }
                else if (item.StartsWith("MI_"))
                {
                    // interface number should base 16
                    if (_InterfaceNumber != null)
                    {
                        byte hwInterfaceNumber = byte.Parse(item.Substring(3), NumberStyles.AllowHexSpecifier);
                        if (hwInterfaceNumber != _InterfaceNumber)
                        {
                            return false;
                        }
                        sawMatch = true;
                    }
                }
            }
            
            return sawMatch;
        }
    }
}
