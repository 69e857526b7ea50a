// Replacement for the PInvoke.SetupApi, PInvoke.AdvApi32 and PInvoke.Windows.Core packages, which no
// registry here serves: only the members that ObdaVel calls, declared as P/Invoke calls into
// setupapi.dll as Windows has them (stubs/Win32 stands in for that DLL on this machine).
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public enum Win32ErrorCode
    {
        ERROR_SUCCESS = 0,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_NO_MORE_ITEMS = 259,
    }

    public static class AdvApi32
    {
        /// <summary>Registry access mask for reading a key.</summary>
        public const int KEY_READ = 0x20019;
    }

    public static class SetupApi
    {
        [Flags]
        public enum GetClassDevsFlags
        {
            DIGCF_DEFAULT = 0x01,
            DIGCF_PRESENT = 0x02,
            DIGCF_ALLCLASSES = 0x04,
            DIGCF_PROFILE = 0x08,
            DIGCF_DEVICEINTERFACE = 0x10,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;

            public static SP_DEVINFO_DATA Create()
            {
                return new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
            }
        }

        /// <summary>A device information set, released by SetupDiDestroyDeviceInfoList.</summary>
        public class SafeDeviceInfoSetHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeDeviceInfoSetHandle() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return SetupDiDestroyDeviceInfoList(handle);
            }
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevsW")]
        public static extern SafeDeviceInfoSetHandle SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, GetClassDevsFlags flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(SafeDeviceInfoSetHandle deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
    }
}
