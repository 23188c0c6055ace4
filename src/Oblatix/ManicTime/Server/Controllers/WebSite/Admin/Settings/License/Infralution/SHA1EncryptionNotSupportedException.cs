using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    /// <summary>
    /// Thrown when SHA1 encryption is not supported. The constructors mirror those of Exception, so
    /// a message and an inner exception pass straight through.
    /// </summary>
    public class SHA1EncryptionNotSupportedException : Exception
    {
        /// <summary>
        /// Constructor with no message
        /// </summary>
        public SHA1EncryptionNotSupportedException() { }

        /// <summary>
        /// Constructor with string
        /// </summary>
        public SHA1EncryptionNotSupportedException(string message) : base(message) { }

        /// <summary>
        /// Constructor with string and inner exception
        /// </summary>
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner) { }
    }
}
