using System;

namespace MelreTo
{
    /// <summary>
    /// Raised when a firmware update cannot be carried out.
    /// </summary>
    public class FirmwareUpdateException : Exception
    {
        public FirmwareUpdateException(string message) : base(message) { }
        public FirmwareUpdateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
