/*
 * Security variant of the base exception: both constructors pass no inner exception, and an
 * omitted internal message falls back to the response message.
 */
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;

namespace IpPbx.WebAccess.Tools.Exceptions
{
    public class WASecurityException : WABaseException
    {
        public WASecurityException(IpPbxResponseCode responseCode) : base(responseCode, string.Empty) { }
        public WASecurityException(IpPbxResponseCode responseCode, string internalMessage) : base(responseCode, internalMessage) { }
    }
}
