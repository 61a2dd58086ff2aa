// Stand-in for the vendor's shared library SWConfigDataSharedLib (not to be had): the exception
// types its callers catch, and the codes they carry.
using System;

namespace SWConfigDataSharedLib.Codes
{
    public enum SErrorCode
    {
        AccessDenied,
        Timeout,
        UnknownEntry
    }
}

namespace SWConfigDataSharedLib.Exceptions
{
    using SWConfigDataSharedLib.Codes;

    public class SBaseException : Exception
    {
        public SBaseException(SErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        public SErrorCode Code { get; private set; }
    }

    /// <summary>The server did not answer in time.</summary>
    public class STimeoutException : SBaseException
    {
        public STimeoutException(string message) : base(SErrorCode.Timeout, message) { }
    }

    /// <summary>The credentials were refused.</summary>
    public class SSecurityAccessException : SBaseException
    {
        public SSecurityAccessException(string message) : base(SErrorCode.AccessDenied, message) { }
    }

    /// <summary>The user database has no such entry.</summary>
    public class UserDbException : SBaseException
    {
        public UserDbException(string message) : base(SErrorCode.UnknownEntry, message) { }
    }
}
