using Microsoft.Win32.SafeHandles;
using PInvoke;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ObdaVel.Win32;

/// <summary>
/// Wrappers that pass the size of the caller's buffer to RegQueryValueExW and return the size it
/// reports back.
/// </summary>
internal static class AdvApi32
{
    /// <summary>
    /// clues taken from <see href="https://stackoverflow.com/questions/11000041/regqueryvalueex-returns-error-87-in-some-cases">Stackoverflow</see>
    /// </summary>
    /// <seealso href="https://docs.microsoft.com/en-us/windows/win32/api/winreg/nf-winreg-regqueryvalueexa"/>
    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
    private static extern Win32ErrorCode RegQueryValueExW(
        SafeRegistryHandle hKey,
        string lpValueName,
        IntPtr lpReserved,
        out RegValueType lpType,
        StringBuilder lpData,
        ref uint lpcbData
    );

    /// <summary>
    /// clues taken from <see href="https://stackoverflow.com/questions/11000041/regqueryvalueex-returns-error-87-in-some-cases">Stackoverflow</see>
    /// </summary>
    /// <seealso href="https://docs.microsoft.com/en-us/windows/win32/api/winreg/nf-winreg-regqueryvalueexa"/>
    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
    private static extern Win32ErrorCode RegQueryValueExW(
        SafeRegistryHandle hKey,
        string lpValueName,
        IntPtr lpReserved,
        out RegValueType lpType,
        [In, Out] byte[]? lpData,
        ref uint lpcbData
    );

    /// <summary>Predefined value types.</summary>
    /// <seealso href="https://docs.microsoft.com/en-us/windows/win32/sysinfo/registry-value-types"/>
    public enum RegValueType : UInt32
    {
        /// <summary>No value type</summary>
        REG_NONE = 0,

        /// <summary>Unicode nul terminated string</summary>
        REG_SZ,

        /// <summary>Unicode nul terminated string (with environment variable references)</summary>
        REG_EXPAND_SZ,

        /// <summary>Free form binary</summary>
        REG_BINARY,

        /// <summary>32-bit number</summary>
        REG_DWORD,

        /// <summary>32-bit number</summary>
        REG_DWORD_LITTLE_ENDIAN = REG_DWORD,

        /// <summary>32-bit number</summary>
        REG_DWORD_BIG_ENDIAN,

        /// <summary>Symbolic Link (unicode)</summary>
        REG_LINK,

        /// <summary>Multiple Unicode strings</summary>
        REG_MULTI_SZ,

        /// <summary>Resource list in the resource map</summary>
        REG_RESOURCE_LIST,

        /// <summary>Resource list in the hardware description</summary>
        REG_FULL_RESOURCE_DESCRIPTOR,

        /// <summary>Resource list in the hardware description</summary>
        REG_RESOURCE_REQUIREMENTS_LIST,

        /// <summary>64-bit number</summary>
        REG_QWORD,

        /// <summary>64-bit number</summary>
        REG_QWORD_LITTLE_ENDIAN = REG_QWORD
    };

    /// <summary>
    /// The API reads the size as bytes, but Capacity counts chars. So a capacity of 256 lets at
    /// most 128 UTF-16 chars be written, terminator included.
    /// </summary>
    public static Win32ErrorCode RegQueryValueEx(
        SafeRegistryHandle hKey,
        string valueName,
        out RegValueType lpType,
        StringBuilder Data,
        out uint DataLen)
    {
        var localBufferSize = (uint)Data.Capacity;
        var Ret = RegQueryValueExW(hKey, valueName, IntPtr.Zero, out lpType, Data, ref localBufferSize);
        // On success this is the number of bytes written. When the buffer is too small, it is the
        // size the value needs, returned together with ERROR_MORE_DATA.
        DataLen = localBufferSize;

        return Ret;
    }

    public static Win32ErrorCode RegQueryValueEx(
        SafeRegistryHandle hKey,
        string valueName,
        out RegValueType lpType,
        byte[] Data,
        out uint DataLen)
    {
        // The byte array's length is already a byte count, so it is passed unchanged.
        var localBufferSize = (uint)Data.Length;
        var Ret = RegQueryValueExW(hKey, valueName, IntPtr.Zero, out lpType, Data, ref localBufferSize);
        DataLen = localBufferSize;

        return Ret;
    }
}
