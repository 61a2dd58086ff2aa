/*
 * Static helpers used across the wizard: localized string lookup, host address resolution, input
 * validation, process and time utilities, and symmetric string encryption. Most methods stand
 * alone. The encrypt and decrypt overloads come in pairs that must derive the key and IV the same
 * way. The lookup and resolution helpers write failures to the shared trace log instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

namespace Wizard
{
    class Common
    {

        /// <summary>
        /// Trace sink shared by the helpers here; exceptions they catch are written to it and not
        /// rethrown.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo log = new SWConfigDataSharedLib.Tracing.STraceInfo(new TraceSwitch("Common", "Common", "2"), typeof(Common), true);

        #region Methods
        public static string GetLanguageString(string s_Code)
        {
            try
            {
                // Looks the key up in the wizard's resource set for its current culture. A missing
                // key gives null from ResourceManager, while an exception gives the empty string
                // below.
                return WAConfigWizard.ResManager.GetString(s_Code, WAConfigWizard.CultureData);
            }
            catch (Exception exc)
            {
                log.TraceException(exc, true);
            }

            return String.Empty;
        }

        /// <summary>
        /// Method to return IP-Addresses for a given Host
        /// </summary>
        internal static List<string> GetIPAddresses(string hostNameOrAdress)
        {
            // Starts empty so a failed lookup returns an empty list, not null.
            List<string> ipAddresses = new List<string>();

            try
            {
                IPAddress[] addrResults = Dns.GetHostAddresses(hostNameOrAdress);
                ipAddresses = addrResults.Select(itm => itm.ToString()).ToList();

                string ipAdresses = string.Join(",", ipAddresses);
                log.TraceInfo("GetIPAddresses", "Host: {0} / IP-Adresses: {1}", hostNameOrAdress, ipAdresses);
            }
            catch (Exception exc)
            {
                log.TraceException(exc, true);
                log.TraceError("GetIPAddresses", "Host " + hostNameOrAdress + " could not be resolved -> " + exc.ToString());
            }

            return ipAddresses;
        }

        public static bool IsIPAddressValid(string addr)
        {
            string patternIP = @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";
            Regex checkIP = new Regex(patternIP);
            bool valid = false;

            // Empty input is reported invalid without running the pattern.
            if (addr == "")
            {
                valid = false;
            }
            else
            {
                valid = checkIP.IsMatch(addr, 0);
            }
            return valid;

        }

        public static string GetFQDN()
        {

            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();

            // When the domain name equals the host name there is no suffix to add, so null is
            // returned.
            if (computerProperties.HostName == computerProperties.DomainName)
            {
                return null;
            }
            // This is a substring test. Host "pc1.corp.local" with domain "corp.local" is returned
            // as is, and host "pc1" becomes "pc1.corp.local". An empty domain name is contained in
            // every string, so a machine without a domain returns its bare host name.
            if (computerProperties.HostName.Contains(computerProperties.DomainName))
            {
                return computerProperties.HostName;
            }
            else
            {
                return computerProperties.HostName + "." + computerProperties.DomainName;
            }
        }

        public static bool Is64BitOS
        {
            get
            {
                // Tests the pointer size of the running process; 8 bytes means it runs as 64-bit.
                return (IntPtr.Size == 8);
            }
        }

        public static bool IsNumeric(Object Expression, bool b_Integer)
        {
            bool isNum;
            double retNum;

            // The object is turned into text first, so null becomes "" and yields false. Integer
            // accepts a sign and surrounding spaces, so "-42" passes and "1.5" fails. Float also
            // allows a decimal point and exponent, so "1.5" and "1e3" pass. Parsing is invariant,
            // so "," never acts as a decimal separator.
            if (b_Integer)
                isNum = Double.TryParse(Convert.ToString(Expression), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out retNum);
            else
                isNum = Double.TryParse(Convert.ToString(Expression), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out retNum);

            return isNum;
        }

        public static Process GetPriorProcess()
        {
            // Another process matches only if it has both the same name and the same executable
            // path. The first match is returned, or null when this is the only instance.
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);

            foreach (Process p in procs)
            {
                if ((p.Id != curr.Id) &&
                    (p.MainModule.FileName == curr.MainModule.FileName))
                    return p;
            }
            return null;
        }

        public static int GetUnixTimestamp(DateTime timestamp)
        {
            // Subtracts the ticks of 1 January 1970, then divides by 10,000,000 ticks per second
            // and drops the fraction. For example, 2 January 1970 00:00 gives 86400. The
            // timestamp's Kind is not converted.
            TimeSpan ts = new TimeSpan(DateTime.Parse("1/1/1970").Ticks);
            DateTime target = timestamp.Subtract(ts);

            return (int)(target.Ticks / 10000000);
        }

        public static string EncryptString(string clearText)
        {
            // Text from this overload can be read back only by the one-argument DecryptString,
            // which uses the same passphrase.
            return EncryptString(clearText, "ENCRYPTION_PASSWORD_PLACEHOLDER");
        }

        public static string EncryptString(string clearText, string password)
        {
            // UTF-16 bytes, matching the Encoding.Unicode decode in DecryptString.
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password,
            Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            // The first 32 derived bytes become the 256-bit key and the next 16 the IV. Decryption
            // must request the same sizes in the same order to rebuild the pair.
            byte[] encryptedData = EncryptString(clearBytes,
            pdb.GetBytes(32), pdb.GetBytes(16));

            return Convert.ToBase64String(encryptedData);
        }

        private static byte[] EncryptString(byte[] clearText, byte[] key, byte[] iv)
        {
            MemoryStream ms = new MemoryStream();
            // Rijndael defaults to a 128-bit block with CBC and PKCS7 padding, so the output is a
            // multiple of 16 bytes.
            Rijndael alg = Rijndael.Create();
            alg.Key = key;
            alg.IV = iv;
            CryptoStream cs = new CryptoStream(ms,
            alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearText, 0, clearText.Length);
            // Closing the CryptoStream writes the final padded block; ToArray still works on the
            // closed MemoryStream.
            cs.Close();
            byte[] encryptedData = ms.ToArray();
            return encryptedData;
        }


        public static string DecryptString(string cipherText)
        {
            // Input must be valid Base64, otherwise FormatException is thrown here.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            PasswordDeriveBytes pdb = new PasswordDeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER",
            Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            // Uses the same derivation as the one-argument EncryptString, so only that output
            // decrypts here.
            byte[] decryptedData = DecryptString(cipherBytes,
            pdb.GetBytes(32), pdb.GetBytes(16));

            return Encoding.Unicode.GetString(decryptedData);
        }

        public static string DecryptString(string cipherText, string password)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password,
            Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            byte[] decryptedData = DecryptString(cipherBytes,
            pdb.GetBytes(32), pdb.GetBytes(16));

            return Encoding.Unicode.GetString(decryptedData);
        }

        private static byte[] DecryptString(byte[] cipherData, byte[] key, byte[] iv)
        {
            MemoryStream ms = new MemoryStream();
            Rijndael alg = Rijndael.Create();
            alg.Key = key;
            alg.IV = iv;
            CryptoStream cs = new CryptoStream(ms,
            alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            // Close processes the last block and removes padding. A wrong password or truncated
            // input normally fails here with an exception.
            cs.Close();
            byte[] decryptedData = ms.ToArray();
            return decryptedData;
        }

        public static bool IsValidCultureName(string cultureName)
        {
            // "de_DE" becomes "de-de", so underscore and case variants compare equal. Only
            // specific cultures are searched, so a neutral name such as "de" returns false.
            cultureName = cultureName.Replace("_", "-").ToLower();

            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                if (culture.Name.ToLower() == cultureName)
                    return true;
            }
            return false;
        }
        #endregion Methods
    }
}
