/*
 * A TimeoutException type that SetVariant throws when the device never identifies itself.
 */
using System;

namespace MelreTo
{
    // Exception class
    class DeviceIdentificationTimeoutException : TimeoutException
    {
        public DeviceIdentificationTimeoutException() : base() { }
    }
}
