using System;
using System.Globalization;
using System.Linq;

namespace FendeTec.Enumerate {
    public class USBDeviceId {
        public readonly ushort VendorId;
        public readonly ushort ProductId;
        public readonly byte? InterfaceNumber;

        static readonly char[] idSplitter = new[] { '&' };

        /// <summary>
        /// Parses a DeviceID structure from the Plug-and-Play Registry
        /// 
        /// Hardware IDs are structured as 
        /// [HARDWARE_BUS]\[DEVICE_TYPE]\[VENDOR_ID]&amp;[PRODUCT_ID][&amp;INTERFACE]  
        /// 
        /// https://msdn.microsoft.com/en-us/windows/hardware/drivers/install/standard-usb-identifiers
        /// </summary>
        /// <param name="hwid">Hardware ID string to be parsed</param>
        /// <returns>A USBDeviceId object whose vendorID, productID, and optionally interfaceNumber are populated</returns>
        public USBDeviceId(string hwid) {
            const string vendorStr = "VID_";
            const string prodStr = "PID_";
            const string interfaceStr = "MI_";
            int i = hwid.IndexOf('\\');
            if (i < 0) throw new ArgumentException("invalid hardware ID", nameof(hwid));

            // Only the text between the first and a second backslash is split, so the bus prefix
            // and an instance suffix such as "\6&3A2B&0&0000" are skipped. Segments that match none
            // of the prefixes below are ignored.
            var parts = hwid.Substring(i + 1).Split('\\')[0].Split(idSplitter);
            bool foundVid = false, foundPid = false, foundMi = false;
            foreach (string part in parts) {
                // StartsWith(string) here is culture-sensitive and case-sensitive, so lowercase
                // "vid_" is not recognised.
                if (part.StartsWith(vendorStr)) {
                    if (foundVid) throw new ArgumentException("multiple vendor IDs", nameof(hwid));
                    // The digits after the prefix are read as hex; "VID_046D" yields 0x046D.
                    // Values above FFFF throw OverflowException, and non-hex text throws
                    // FormatException, not ArgumentException.
                    VendorId = ushort.Parse(part.Substring(vendorStr.Length), NumberStyles.AllowHexSpecifier);
                    foundVid = true;
                    continue;
                } else if (part.StartsWith(prodStr)) {
                    if (foundPid) throw new ArgumentException("multiple product IDs", nameof(hwid));
                    ProductId = ushort.Parse(part.Substring(prodStr.Length), NumberStyles.AllowHexSpecifier);
                    foundPid = true;
                    continue;
                } else if (part.StartsWith(interfaceStr)) {
                    if (foundMi) throw new ArgumentException("multiple interface numbers", nameof(hwid));
                    // An interface value above FF overflows a byte and throws.
                    InterfaceNumber = byte.Parse(part.Substring(interfaceStr.Length), NumberStyles.AllowHexSpecifier);
                    foundMi = true;
                    continue;
                }
            }

            // A missing interface is allowed and leaves InterfaceNumber null, but both vendor and
            // product are required.
            if (!foundPid || !foundVid) throw new ArgumentException("incomplete USB ID", nameof(hwid));
        }

        public USBDeviceId(ushort vendorId, ushort productId) {
            VendorId = vendorId;
            ProductId = productId;
        }

        public USBDeviceId(ushort vendorId, ushort productId, byte interfaceNumber) {
            VendorId = vendorId;
            ProductId = productId;
            InterfaceNumber = interfaceNumber;
        }

        public override string ToString() {
            // Vendor 0x46D and product 0xC52B print as "046D:C52B", and ":02" is added only when
            // an interface number is present.
            string text = $"{VendorId,4:X4}:{ProductId,4:X4}";

            if (InterfaceNumber is byte index)
                text += $":{index,2:X2}";

            return text;
        }
    }
}
