// Stand-in for the vendor's shared library SWConfigDataSharedLib (not to be had): its security helper.
using System;
using System.Security.Cryptography;

namespace SWConfigDataSharedLib.Security
{
    public static class SecurityHelper
    {
        /// <summary>A fresh random nonce on each call: 16 random bytes as lower-case hex.</summary>
        public static string GetNonce()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
