/*
 * A firmware update exception for a failed download that records the address that failed. The
 * constructors without one set FailedUri to an empty string and use a generic message. Those with
 * one put it in the message as "Unable to download " followed by the address.
 */
using System;
using System.Linq;

namespace MelreTo
{
    class FirmwareDownloadFailedException : FirmwareUpdateException
    {
        #region properties
        public string FailedUri { get; private set; }
        #endregion

        #region Constructors
        public FirmwareDownloadFailedException() : base("Unable to download the specified file")
        {
            this.FailedUri = "";
        }
        public FirmwareDownloadFailedException(string uri) : base(String.Concat("Unable to download ", uri))
        {
            this.FailedUri = uri;
        }
        public FirmwareDownloadFailedException(Exception innerException) : base( "Unable to download the specified file", innerException)
        {
            this.FailedUri = "";
        }
        public FirmwareDownloadFailedException(string uri, Exception innerException) : base(String.Concat("Unable to download ", uri), innerException)
        {
            this.FailedUri = uri;
        }
        #endregion
    }
}
