/*
 * Wraps the Windows SetupAPI calls that read a device's registry properties and open its registry
 * key. Two private extern declarations bind the same native entry point, one filling a
 * StringBuilder and one a byte array. The internal wrappers take the buffer size from the buffer
 * itself, so callers never pass it. The enums supply the property codes, key kinds and scopes
 * these calls take. Data types come back as AdvApi32.RegValueType, and the handle from
 * SetupDiOpenDevRegKey has the same type that AdvApi32.RegQueryValueEx takes as its key.
 */
using Microsoft.Win32.SafeHandles;
using PInvoke;
using System.Runtime.InteropServices;
using System.Text;
using static PInvoke.SetupApi;

namespace ObdaVel.Win32;

/// <summary>
/// Only the size-deriving wrappers and SetupDiOpenDevRegKey are reachable from outside; the raw
/// externs stay private so the buffer length cannot drift from the buffer passed.
/// </summary>
internal static class SetupApi
{
    /// <summary>
    /// clues taken from <see href="https://stackoverflow.com/questions/11000041/regqueryvalueex-returns-error-87-in-some-cases">Stackoverflow</see>
    /// </summary>
    /// <seealso href="https://docs.microsoft.com/en-us/windows-hardware/drivers/install/setupapi-function-prototypes#setup-api-extensions-for-device-installers"/>
    /// <seealso href="https://docs.microsoft.com/en-us/windows-hardware/drivers/install/stringmutator-and-datamutator"/>
    [DllImport("setupapi.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        SafeDeviceInfoSetHandle DeviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        DeviceRegProperty Property,
        out AdvApi32.RegValueType PropertyRegDataType,
        StringBuilder PropertyBuffer,
        uint PropertyBufferSize,
        out uint RequiredSize
    );

    /// <summary>
    /// clues taken from <see href="https://stackoverflow.com/questions/11000041/regqueryvalueex-returns-error-87-in-some-cases">Stackoverflow</see>
    /// </summary>
    /// <seealso href="https://docs.microsoft.com/en-us/windows-hardware/drivers/install/setupapi-function-prototypes#setup-api-extensions-for-device-installers"/>
    /// <seealso href="https://docs.microsoft.com/en-us/windows-hardware/drivers/install/stringmutator-and-datamutator"/>
    [DllImport("setupapi.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        SafeDeviceInfoSetHandle DeviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        DeviceRegProperty Property,
        out AdvApi32.RegValueType PropertyRegDataType,
        [In, Out] byte[] PropertyBuffer,
        uint PropertyBufferSize,
        out uint RequiredSize
    );

    /// <summary>
    /// specifies registry location.
    /// </summary>
    public enum DevRegKeyType : uint
    {
        /// <summary>Device-specific hardware configuration.</summary>
        DIREG_DEV = 0x00000001,

        /// <summary>Driver-specific configuration.</summary>
        DIREG_DRV = 0x00000002,

        /// <summary>For both hardware and driver-specific configurations.</summary>
        DIREG_BOTH = 0x00000004
    }

    /// <summary>
    /// specifies the registry information that you want to retrieve or change.
    /// </summary>
    /// <seealso cref="SPDRP_MAXIMUM_PROPERTY"/>
    public enum DeviceRegProperty : uint
    {
        /// <summary>
        /// No member has an explicit value, so each code is its position counting from zero.
        /// Inserting, removing or reordering a member changes every code after it that is sent to
        /// the native call; the UNUSED entries hold their places.
        /// </summary>
        SPDRP_DEVICEDESC,
        SPDRP_HARDWAREID,
        SPDRP_COMPATIBLEIDS,
        SPDRP_UNUSED0,
        SPDRP_SERVICE,
        SPDRP_UNUSED1,
        SPDRP_UNUSED2,
        SPDRP_CLASS,
        SPDRP_CLASSGUID,
        SPDRP_DRIVER,
        SPDRP_CONFIGFLAGS,
        SPDRP_MFG,
        SPDRP_FRIENDLYNAME,
        SPDRP_LOCATION_INFORMATION,
        SPDRP_PHYSICAL_DEVICE_OBJECT_NAME,
        SPDRP_CAPABILITIES,
        SPDRP_UI_NUMBER,
        SPDRP_UPPERFILTERS,
        SPDRP_LOWERFILTERS,
        SPDRP_BUSTYPEGUID,
        SPDRP_LEGACYBUSTYPE,
        SPDRP_BUSNUMBER,
        SPDRP_ENUMERATOR_NAME,
        SPDRP_SECURITY,
        SPDRP_SECURITY_SDS,
        SPDRP_DEVTYPE,
        SPDRP_EXCLUSIVE,
        SPDRP_CHARACTERISTICS,
        SPDRP_ADDRESS,
        SPDRP_UI_NUMBER_DESC_FORMAT,
        SPDRP_DEVICE_POWER_DATA,
        SPDRP_REMOVAL_POLICY,
        SPDRP_REMOVAL_POLICY_HW_DEFAULT,
        SPDRP_REMOVAL_POLICY_OVERRIDE,
        SPDRP_INSTALL_STATE,
        SPDRP_LOCATION_PATHS,
        SPDRP_BASE_CONTAINERID,

        /// <summary>
        /// This is one past the last real property, which works out to 37.
        /// </summary>
        SPDRP_MAXIMUM_PROPERTY
    }

    /// <summary>
    /// specifies the scope of a hardware profile-specific configuration key.
    /// </summary>
    public enum DevRegScope : uint
    {
        /// <summary>
        /// These are single-bit values passed as the Scope argument of SetupDiOpenDevRegKey.
        /// </summary>
        DICS_FLAG_GLOBAL = 0x00000001,

        DICS_FLAG_CONFIGSPECIFIC = 0x00000002,

        DICS_FLAG_CONFIGGENERAL = 0x00000004
    }


    /// <summary>
    /// Wrapping the result in a SafeRegistryHandle lets disposal close the key. samDesired is a raw
    /// access mask. With SetLastError set, a failure's code can be read through
    /// Marshal.GetLastWin32Error right after the call.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, ExactSpelling = true)]
    public static extern SafeRegistryHandle SetupDiOpenDevRegKey(
        SafeDeviceInfoSetHandle DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        DevRegScope Scope,
        uint HwProfile,
        DevRegKeyType KeyType,
        uint samDesired
    );

    internal static bool SetupDiGetDeviceRegistryProperty(
        SafeDeviceInfoSetHandle DeviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        DeviceRegProperty Property,
        out AdvApi32.RegValueType PropertyRegDataType,
        StringBuilder PropertyBuffer,
        out uint RequiredSize
    )
    {
        // The size passed is the builder's capacity plus one, so a capacity of 256 gives 257. A
        // null builder throws here before any native call.
        var localBufferSize = (uint)(PropertyBuffer.Capacity + /* null-terminator? */ 1);
        // The native bool is returned as is. On failure the caller can read RequiredSize to size a
        // larger buffer and call again.
        return SetupDiGetDeviceRegistryPropertyW(
            DeviceInfoSet,
            ref deviceInfoData,
            Property,
            out PropertyRegDataType,
            PropertyBuffer,
            localBufferSize,
            out RequiredSize
        );
    }

    internal static bool SetupDiGetDeviceRegistryProperty(
        SafeDeviceInfoSetHandle DeviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        DeviceRegProperty Property,
        out AdvApi32.RegValueType PropertyRegDataType,
        byte[] PropertyBuffer,
        out uint RequiredSize
    )
    {
        // Unlike the StringBuilder overload, this passes exactly the array's length: a 64-byte
        // array gives 64. A null array throws here.
        var localBufferSize = (uint)PropertyBuffer.Length;
        // The reported data type tells the caller how to read the raw bytes, for example as
        // REG_DWORD or REG_MULTI_SZ.
        return SetupDiGetDeviceRegistryPropertyW(
            DeviceInfoSet,
            ref deviceInfoData,
            Property,
            out PropertyRegDataType,
            PropertyBuffer,
            localBufferSize,
            out RequiredSize
        );
    }
}
