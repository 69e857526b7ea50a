/*
 * Parses a device identification line that starts with one of the DevicePrefixes entries. The rest
 * of the line is split on '#' into a device type, a second field and an optional firmware version.
 * The constructor uses the first prefix that matches, and a message with no matching prefix leaves
 * IsValid false. IsDeviceString lets callers test a line before constructing an instance.
 */
using System;

namespace ObdaVel.Enumerate
{
    public class LORVIVIODeviceId
    {
        public string LORVIVIODeviceType { get; private set; }
        public FirmwareVersion Version {  get; private set; }
        public bool IsValid {  get; private set; }
        public bool IsBootloader { get; private set; }

        /// <summary>
        /// Both entries are checked in order with StartsWith, so the longer entry, which has a
        /// leading backslash, is tried before the shorter one.
        /// </summary>
        static readonly string[] DevicePrefixes = new string[] { "\\####PrilaVia#", "####PrilaVia#" };

        public LORVIVIODeviceId(string message)
        {
            IsValid = false;
            IsBootloader = false;
            Version = null;
            foreach(var pre in DevicePrefixes)
            {
                if(message.StartsWith(pre))
                {
                    ParseDeviceString(message, pre);
                    return;
                }
            }
        }

        public static bool IsDeviceString(string message)
        {
            return Array.Exists(DevicePrefixes, x => message.StartsWith(x));
        }

        protected void ParseDeviceString(string deviceString, string matchedPrefix)
        {
            // A split limit of 4 keeps any further '#' inside the last field. Example:
            // "T#x#1.2.3#a#b" after the prefix gives ["T", "x", "1.2.3", "a#b"]. Fewer than two
            // fields makes the line invalid.
            var subComponents = deviceString.Substring(matchedPrefix.Length).Split(new char[] { '#' }, 4);
            if (subComponents.Length < 2)
            {
                IsValid = false;
                IsBootloader = false;
                return;
            }
            IsValid = true;
            LORVIVIODeviceType = subComponents[0];
            // A bootloader returns before version parsing, so Version stays null.
            if (LORVIVIODeviceType == "PrilaVia-BootLoader")
            {
                IsBootloader = true;
                return;
            }
            else
            {
                IsBootloader = false;
                if (subComponents.Length >= 3)
                {
                    // FirmwareVersion.Parse throws on a malformed third field, and that exception
                    // propagates out of the constructor.
                    Version = FirmwareVersion.Parse(subComponents[2]);
                }
            }
        }
    }
}
