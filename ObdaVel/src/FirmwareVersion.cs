/*
 * Represents a major.minor.patch version that orders and compares only on those three numbers and
 * ignores HwRev. Parse builds one from strings like "1.3.0-B2" and fills in missing parts with
 * zero.
 */
using System;

namespace ObdaVel
{
    public class FirmwareVersion : IComparable<FirmwareVersion>, IEquatable<FirmwareVersion>
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Patch { get; set; }
        /// <summary>
        /// What follows the first '-' of the parsed string, such as "B2" in "1.3.0-B2"; null when there is none.
        /// </summary>
        public string HwRev { get; set; }

        public FirmwareVersion(int major, int minor = 0, int patch = 0)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int CompareTo(FirmwareVersion other)
        {
            // Fields are compared in order. For 1.2.9 against 1.3.0, Minor (2 < 3) decides the
            // result and Patch is never reached.
            int cmp = Major.CompareTo(other.Major);
            if(cmp != 0)
            {
                return cmp;
            }

            cmp = Minor.CompareTo(other.Minor);
            if(cmp != 0)
            {
                return cmp;
            }

            return Patch.CompareTo(other.Patch);
        }

        public bool Equals(FirmwareVersion other)
        {
            // HwRev is not compared, so "1.3.0-B2" and "1.3.0" are equal.
            return (Major == other.Major) && (Minor == other.Minor) && (Patch == other.Patch);
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}.{Patch}";
        }

        public static FirmwareVersion Parse(string stringVersion)
        {
            // The split limit of 2 keeps later dashes in HwRev: "1.2-a-b" gives HwRev "a-b".
            var parts = stringVersion.Split(new char[] { '-' }, 2);
            var components = parts[0].Split(new char[] { '.' });
            if(components.Length > 3 || components.Length == 0)
            {
                throw new ArgumentException("Invalid version string", nameof(stringVersion));
            }

            // int.Parse throws FormatException on an empty or non-numeric part, such as in "1..2".
            // Missing parts stay 0, so "2" gives 2.0.0.
            int major = int.Parse(components[0]);
            int minor = 0;
            int patch = 0;
            if(components.Length > 1)
            {
                minor = int.Parse(components[1]);
                if(components.Length > 2)
                {
                    patch = int.Parse(components[2]);
                }
            }

            return new FirmwareVersion(major, minor, patch) { HwRev = parts.Length > 1 ? parts[1] : null };
        }
    }
}
