/*
 * Holds a USB vendor id, a product id and an optional interface number. An instance is built
 * either from numbers or by parsing a Windows hardware id string such as
 * "USB\VID_vvvv&PID_pppp&MI_ii". Parsing throws ArgumentException when there is no backslash, when
 * VID or PID is missing, or when any tag repeats. ToString formats the values back as
 * colon-separated hex.
 */
using System;
using System.Globalization;

namespace ObdaVel.Enumerate
{
    public class USBDeviceId
    {
        public readonly UInt16 VendorId;
        public readonly UInt16 ProductId;
        public readonly byte? InterfaceNumber;

        public USBDeviceId(string hwid)
        {
            // hardware id string should be in one of the following formats:
            // USB\VID_vvvv&PID_pppp&MI_ii              for composite devices, where i is interface number in hex
            // USB\VID_vvvv&PID_pppp     
            var offset = hwid.IndexOf('\\');
            // Only the text after the first backslash is read, so whatever comes before it is not
            // checked here.
            if (offset < 0)
            {
                throw new ArgumentException("invalid hardware ID", "hwid");
            }

            var hwid_parts = hwid.Substring(offset + 1).Split(new char[] { '&' });

            // the fields can be in any order, and each part starts with some sort of tag.
            bool sawVid = false;
            bool sawPid = false;
            bool sawMi = false;
            foreach (var item in hwid_parts)
            {
                if(item.StartsWith("VID_"))
                {
                    if (sawVid) { throw new ArgumentException("multiple vendor IDs", "hwid"); }
                    // AllowHexSpecifier reads "04D8" as 0x04D8. A value above FFFF throws
                    // OverflowException and non-hex text throws FormatException, and neither is
                    // caught here.
                    VendorId = UInt16.Parse(item.Substring(4), NumberStyles.AllowHexSpecifier);
                    sawVid = true;
                }
                else if(item.StartsWith("PID_"))
                {
                    if (sawPid) { throw new ArgumentException("multiple product IDs", "hwid"); }
                    ProductId = UInt16.Parse(item.Substring(4), NumberStyles.AllowHexSpecifier);
                    sawPid = true;
                }
                else if(item.StartsWith("MI_"))
                {
                    // interface number should base 16: "MI_01"
                    if (sawMi) { throw new ArgumentException("multiple interface numbers", "hwid"); }
                    // MI is optional. A hardware id without it leaves InterfaceNumber null.
                    InterfaceNumber = Byte.Parse(item.Substring(3), NumberStyles.AllowHexSpecifier);
                    sawMi = true;
                }
                // ignore any parts we don’t recognise
            }

            // VID and PID are both required, so parsing one without the other still throws.
            if(!sawPid || !sawVid)
            {
                throw new ArgumentException("incomplete USB ID", "hwid");
            }
        }

        public USBDeviceId(UInt16 vendorId, UInt16 productId)
        {
            VendorId = vendorId;
            ProductId = productId;
        }

        public USBDeviceId(UInt16 vendorId, UInt16 productId, byte interfaceNumber)
        {
            VendorId = vendorId;
            ProductId = productId;
            InterfaceNumber = interfaceNumber;
        }

        public override string ToString()
        {
            var trailingInterfaceToken = "";
            if(InterfaceNumber != null)
            {
                trailingInterfaceToken = String.Format(":{0,2:X2}", InterfaceNumber.Value);
            }

            // Example: VID 0x04D8, PID 0x000A and interface 1 give "04D8:000A:01". Without an
            // interface number the result is "04D8:000A".
            return String.Format("{0,4:X4}:{1,4:X4}", VendorId, ProductId) + trailingInterfaceToken;
        }
    }
}
