/*
 * Defines an exception that carries an IpPbxResponseCode plus two texts: a response message looked
 * up from that code, and an internal message. Three shorter constructors chain into the full one,
 * supplying an empty message or a null inner exception.
 */
using System;
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;

namespace IpPbx.WebAccess.Tools.Exceptions
{
    public class WABaseException : Exception
    {
        public IpPbxResponseCode IpPbxResponseCode { get; private set; }
        public string IpPbxResponseMessage { get; private set; }
        public string IpPbxInternalMessage { get; private set; }

        public WABaseException(IpPbxResponseCode responseCode) : this(responseCode, string.Empty, null) { }

        public WABaseException(IpPbxResponseCode responseCode, string internalMessage) : this(responseCode, internalMessage, null) { }

        public WABaseException(IpPbxResponseCode responseCode, Exception innerException) : this(responseCode, string.Empty, innerException) { }

        public WABaseException(IpPbxResponseCode responseCode, string internalMessage, Exception innerException) : base(internalMessage, innerException)
        {
            IpPbxResponseCode = responseCode;
            IpPbxResponseMessage = IpPbxResponseCode.GetIpPbxResponseMessage();

            // A null, empty or whitespace-only internal message is replaced by the looked-up
            // response message, so callers can read IpPbxInternalMessage without a fallback of
            // their own.
            if(string.IsNullOrWhiteSpace(internalMessage))
            {
                IpPbxInternalMessage = IpPbxResponseMessage;
            }
            else
            {
                IpPbxInternalMessage = internalMessage;
            }
        }

    }
}
