/*
 * A grab-bag of static helpers with no shared state apart from the trace object. They cover
 * culture and IP checks, DNS lookups, process and OS queries, numeric parsing, MD5 file hashes,
 * Unix and localized time conversion, password-based string encryption, image conversion, Base64
 * file handling and name cleaning. The string, file and stream overloads mostly check their input,
 * then delegate to a single core overload. On failure, some helpers return null or empty results
 * after tracing, while ConvertImage and CreateFileFromBase64String trace and rethrow.
 * EncryptString and DecryptString must derive key and IV in the same order for a round trip to
 * work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.Tools.Common
{
    public class IpPbxUtilities
    {
        //----------------------------------------------------------------------
        #region Public Enums

        public enum HashType
        {
            SHA1 = 0,
            SHA256,
            MD5
        }

        /// <summary>
        /// A user state.
        /// </summary>
        public enum UserState
        {
            /// <summary>
            /// No member uses the value 6. Aliases such as Offline and LoggedOff are the same
            /// constant, so a cast or ToString cannot tell them apart.
            /// </summary>
            Invalid = -1,
            LoggedOff = 0,
            Available = 1,
            Speaking = 2,
            Unknown = 3,
            Away = 4,
            DoNotDisturb = 5,
            Ringing = 7,
            NumberBlocked = 8,
            Undefined = Invalid,
            Offline = LoggedOff,
            InOffice = Available
        }

        /// <summary>
        /// Several names map to each of the six underlying values, so a switch over WorkerState can
        /// have a case for only one name per value.
        /// </summary>
        public enum WorkerState
        {
            Starting = 0,
            Started = 1,
            Stopping = 2,
            Stopped = 3,
            Failure = 4,
            Retrying = 5,
            // The same states under the names the DataCollector's workers use
            Busy = Starting,
            Unknown = Starting,
            OK = Started,
            Ready = Started,
            Running = Started,
            WaitingForStart = Stopped,
            Error = Failure,
            Failed = Failure,
            Dead = Failure,
            Reconnecting = Retrying
        }
        #endregion

        //----------------------------------------------------------------------
        #region Private Member

        private static STraceInfo _log = new STraceInfo(new TraceSwitch("IpPbxUtil", "Utilities", "2"), typeof(IpPbxUtilities), true);
        #endregion

        //----------------------------------------------------------------------
        #region Public Functions

        public static bool IsValidCultureName(string cultureName)
        {
            // Underscores become hyphens and the text is lower-cased, so "de_CH" matches the
            // specific culture "de-CH". Neutral names such as "de" are not in the SpecificCultures
            // list and return false.
            cultureName = cultureName.Replace("_", "-").ToLower();
            var availableList = System.Globalization.CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            foreach (var culture in availableList)
            {
                if (culture.Name.ToLower() == cultureName)
                    return true;
            }
            return false;
        }

        public static IPAddress ResolveDNSName(string hostname)
        {
            _log.TraceVerbose("ResolveDNSName", "()");

            if (string.IsNullOrEmpty(hostname))
                return null;

            try
            {
                // Only the first returned address is used. An empty result makes the indexing
                // throw, which the catch turns into a null return.
                var hostAdresses = Dns.GetHostAddresses(hostname);
                var resultIpAdress = hostAdresses[0];
                return resultIpAdress;
            }
            catch (Exception ex)
            {
                _log.TraceExceptionVerbose(ex, true);
                _log.TraceError("ResolveDNSName", "Name resolution for host '{0}' failed.", hostname);
            }
            return null;
        }

        public static List<string> GetIPAddresses(string hostNameOrAdress)
        {
            // Empty input returns null. A failed lookup further down instead returns the empty
            // list created below, so callers must handle both cases.
            if (string.IsNullOrEmpty(hostNameOrAdress))
            {
                _log.TraceError("GetIPAddresses", "Hostname/Hostaddress is empty.");
                return null;
            }

            _log.TraceInfo("GetIPAddresses", "Host: {0}", hostNameOrAdress);
            var resultList = new List<string>();

            try
            {
                var hostAdresses = Dns.GetHostAddresses(hostNameOrAdress);
                resultList = (from IPAddress itm in hostAdresses
                                 select itm.ToString()).ToList();
                for (var i = 0; i < resultList.Count; i++)
                {
                    _log.TraceInfo("GetIPAddresses", "IP Adress {0}: {1}", i, resultList[i]);
                }
            }

            catch (Exception ex)
            {
                _log.TraceExceptionVerbose(ex, true);
                _log.TraceError("GetIPAddresses", "Resolution for host {0} failed with: {1}", hostNameOrAdress, ex);
            }
            return resultList;
        }

        /// <summary>
        /// A null or empty address throws. A whitespace-only address reaches the check below and
        /// returns false.
        /// </summary>
        public static bool IsIPAddressValid(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                throw new ArgumentNullException("IP Address parameter is null or empty");

            _log.TraceVerbose("IsIPAddressValid", "{0}", ipAddress);

            const string pattern = @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";

            var regex = new Regex(pattern);
            bool isValid;
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                isValid = false;
            }
            else
            {
                isValid = regex.IsMatch(ipAddress);
            }
            return isValid;
        }

        public static string GetFQDN()
        {
            return GetFullyQualifiedDomainName();
        }
        
        public static string GetFullyQualifiedDomainName()
        {
            _log.TraceVerbose("GetFullyQualifiedDomainName", "()");

            var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            // Returns null when host name and domain name are equal.
            if (ipProperties.HostName.Equals(ipProperties.DomainName))
            {
                return null;
            }

            // Example: host "pc1" with domain "corp.local" gives "pc1.corp.local". A host name
            // that already contains the domain is returned as it is.
            return ipProperties.HostName.Contains(ipProperties.DomainName) ? ipProperties.HostName : ipProperties.HostName + "." + ipProperties.DomainName;
        }

        public static bool Is64BitOS
        {
            // IntPtr is 8 bytes only in a 64-bit process, so this reports the bitness of the
            // running process.
            get { return (IntPtr.Size == 8); }
        }

        public static Process GetPriorProcess()
        {
            var curProcess = Process.GetCurrentProcess();
            var procs = Process.GetProcessesByName(curProcess.ProcessName);
            foreach (var p in procs)
            {
                // A match needs the same process name and the same executable path but a different
                // Id. The first match is returned, or null if none is found.
                if ((p.Id != curProcess.Id) && (p.MainModule.FileName == curProcess.MainModule.FileName))
                    return p;
            }

            return null;
        }

        public static bool IsNumeric(string stringValue)
        {
            if (string.IsNullOrEmpty(stringValue))
                return false;

            double result;
            // NumberStyles.Integer allows leading and trailing whitespace and a sign but no
            // decimal point. " +12 " is true, and "1.5" is false.
            return double.TryParse(stringValue, NumberStyles.Integer, CultureInfo.CurrentCulture, out result);
        }

        public static bool IsNumeric(string stringValue, NumberStyles numberStyle)
        {
            if (string.IsNullOrEmpty(stringValue))
                return false;

            double result;
            return double.TryParse(stringValue, numberStyle, CultureInfo.CurrentCulture, out result);
        }

        public static bool IsNumeric(string stringValue, out int numberValue)
        {
            // The -1 is returned only for null or empty input. A failed int.TryParse overwrites
            // numberValue with 0.
            numberValue = -1;

            if (string.IsNullOrEmpty(stringValue))
                return false;

            return int.TryParse(stringValue, out numberValue);
        }

        public static string GetMD5Hash(string filePath)
        {
            // A missing file, an empty path or any read error gives null rather than an exception.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                _log.TraceWarning("GetMD5FileHash", "Invalid file path '{0}'", filePath);
                return null;
            }

            _log.TraceVerbose("GetMD5FileHash", "{0}", filePath);

            string md5Hash = null;
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    md5Hash = GetMD5Hash(stream);
                }
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
            return md5Hash;
        }

        public static string GetMD5Hash(FileStream fileStream)
        {
            if (fileStream == null)
            {
                _log.TraceError("GetMD5FileHash", "File Stream is null");
                return null;
            }

            _log.TraceVerbose("GetMD5FileHash", "FileStream ({0})", fileStream.Length);

            string md5Hash = null;
            try
            {
                using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    // Hashes from the stream's current position to its end, so callers must rewind
                    // a stream that has already been read.
                    var hashData = md5.ComputeHash(fileStream);

                    var builder = new StringBuilder();
                    foreach (var data in hashData)
                    {
                        // Each of the 16 digest bytes becomes two lowercase hex digits, giving a
                        // 32-character string.
                        builder.Append(data.ToString("x2").ToLower());
                    }

                    md5Hash = builder.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
            return md5Hash;
        }

        public static int GetUnixTimestamp(DateTime timestamp)
        {
            // The ticks from year 1 to 1970-01-01 are subtracted from the timestamp, and dividing
            // by 10,000,000 ticks per second gives whole seconds. For example, 1970-01-01 00:01:00
            // yields 60.
            var unixTimeStamp = new TimeSpan(DateTime.Parse("1/1/1970").Ticks);
            var delta = timestamp.Subtract(unixTimeStamp);
            var time = (int) (delta.Ticks/10000000);
            return time;
        }

        public static string GetConvertedDateTimeString(DateTime utcDateTime, string cultureString, int timeZoneOffset, bool useLongDateTimeFormat)
        {
            _log.TraceVerbose("GetConvertedDateTimeString", "()");
            try
            {
                if (string.IsNullOrEmpty(cultureString))
                {
                    _log.TraceWarning("GetConvertedDateTimeString", "The cultureString parameter is null or empty. Using default: en-gb");
                    cultureString = "en-gb";
                }

                // The offset is in minutes. A UTC time of 12:00 with an offset of 120 is shown as
                // 14:00.
                var dateTime = utcDateTime.AddMinutes(timeZoneOffset);

                if (useLongDateTimeFormat)
                {
                    // "f" gives the culture's long date with a short time, and "g" below gives
                    // short date and short time. An unknown culture name throws, which the catch
                    // turns into string.Empty.
                    return dateTime.ToString("f", new CultureInfo(cultureString));
                }
                
                return dateTime.ToString("g", new CultureInfo(cultureString));
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
            return string.Empty;
        }

        /// <summary>
        /// Encrypt a string.
        /// </summary>
        /// <param name="text">String to be encrypted.</param>
        /// <param name="password">Password to be used for encrypting.</param>
        public static string EncryptString(string text, string password)
        {
            _log.TraceVerbose("EncryptString", "()");
            if (text == null || password == null)
            {
                _log.TraceError("EncryptString", "The text and/or the password paramter is null");
                throw new ArgumentNullException("The text and/or the password paramter is null");
            }

            // The text is encoded as UTF-16, so DecryptString must decode with Encoding.Unicode to
            // get the same string back.
            var clearBytes = System.Text.Encoding.Unicode.GetBytes(text);

            // placeholder salt
            var pdb = new PasswordDeriveBytes(password, new byte[]
                {
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
                });

            // Successive GetBytes calls continue the derived byte sequence. The first 32 bytes
            // form the key and the next 16 form the IV, and DecryptString must request them in the
            // same order.
            var encryptedData = EncryptString(clearBytes,pdb.GetBytes(32), pdb.GetBytes(16));

            // The cipher bytes are returned as Base64, which is what DecryptString expects as
            // input.
            return Convert.ToBase64String(encryptedData);
        }

        private static byte[] EncryptString(byte[] clearText, byte[] key, byte[] iv)
        {
            var ms = new MemoryStream();
            var alg = Rijndael.Create();
            alg.Key = key;
            alg.IV = iv;
            var cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearText, 0, clearText.Length);
            // Close flushes the final padded block into ms. Calling ToArray before it would return
            // incomplete cipher text.
            cs.Close();

            var encryptedData = ms.ToArray();
            return encryptedData;
        }

        /// <summary>
        /// Decrypt a string.
        /// </summary>
        /// <param name="text">String to be decrypted.</param>
        /// <param name="password">Password used to encrypt.</param>
        public static string DecryptString(string text, string password)
        {
            _log.TraceVerbose("DecryptString", "()");
            if (text == null || password == null)
            {
                _log.TraceError("DecryptString", "The text and/or the password paramter is null");
                throw new ArgumentNullException("The text and/or the password paramter is null");
            }

            // Input that is not valid Base64 throws a FormatException here; nothing catches it.
            var cipherBytes = Convert.FromBase64String(text);

            // placeholder salt
            var pdb = new PasswordDeriveBytes(password, new byte[]
                {
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
                });

            var decryptedData = DecryptString(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }

        private static byte[] DecryptString(byte[] cipherData, byte[] key, byte[] iv)
        {
            var ms = new MemoryStream();
            var alg = Rijndael.Create();
            alg.Key = key;
            alg.IV = iv;
            var cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            // Close processes and strips the final padding block before the plain bytes are read
            // from ms.
            cs.Close();

            var decryptedData = ms.ToArray();
            return decryptedData;
        }

        public static void ConvertImage(string sourceImageFilePath, string targetImageFilePath, ImageFormat targetImageFormat, bool deleteSourceImageOnSuccess)
        {
            if (string.IsNullOrEmpty(sourceImageFilePath))
                throw new ArgumentNullException("Source image file path is null or empty");

            if (string.IsNullOrEmpty(targetImageFilePath))
                throw new ArgumentNullException("Target image file path is null or empty");

            if (_log.TraceSwitch.TraceVerbose)
            {
                _log.TraceVerbose("ConvertImage", "Source: {0}", sourceImageFilePath);
                _log.TraceVerbose("ConvertImage", "Target: {0}", targetImageFilePath);
                _log.TraceVerbose("ConvertImage", "Format: {0} / Delete Image: {1}", targetImageFormat, deleteSourceImageOnSuccess);
            }

            // A missing source file throws an ArgumentException before any conversion is tried.
            if (!File.Exists(sourceImageFilePath))
                throw new ArgumentException("Source image file does not exist");

            try
            {
                // The image is disposed before File.Delete runs, which releases the file handle
                // that Image.FromFile holds. The source is deleted only when Save has succeeded.
                using (var sourceImage = Image.FromFile(sourceImageFilePath))
                {
                    sourceImage.Save(targetImageFilePath, targetImageFormat);
                }
                if (deleteSourceImageOnSuccess)
                    File.Delete(sourceImageFilePath);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
                throw;
            }
        }

        public static MemoryStream ConvertImage(FileStream sourceImageStream, ImageFormat imageFormat)
        {
            _log.TraceVerbose("ConvertImage", "()");

            if (sourceImageStream == null)
                throw new ArgumentNullException("Source image stream is null");

            // Image.FromStream needs a seekable stream. The caller keeps ownership of
            // sourceImageStream, which is not disposed here.
            if (!sourceImageStream.CanSeek)
                throw new ArgumentException("Source image stream does not support seeking");

            _log.TraceVerbose("ConvertImage", "In: Stream -> New Format: {0}", imageFormat);

            try
            {
                var outputStream = new MemoryStream();
                using (outputStream)
                {
                    outputStream.Seek(0, SeekOrigin.Begin);
                    using (var sourceImage = Image.FromStream(sourceImageStream))
                    {
                        sourceImage.Save(outputStream, imageFormat);
                    }
                    // outputStream is disposed when the using block exits, so its bytes are copied
                    // into a new MemoryStream positioned at 0. The caller owns and must dispose
                    // that stream.
                    return new MemoryStream(outputStream.ToArray());
                }

            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
                throw;
            }
        }

        public static string GetBase64String(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                _log.TraceError("GetBase64String", "Image file path is null or empty");
                return null;
            }

            _log.TraceVerbose("GetBase64String", "{0}", filePath);

            if (!File.Exists(filePath))
            {
                _log.TraceError("GetBase64String", "Image file does not exist");
                return null;
            }

            try
            {
                // Reads the whole file into memory and returns null on any read error.
                return Convert.ToBase64String(File.ReadAllBytes(filePath), System.Base64FormattingOptions.None);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }

            return null;
        }

        public static string GetBase64String(MemoryStream memoryStream)
        {
            if (memoryStream == null)
            {
                _log.TraceError("GetBase64String", "Image file path is null or empty");
                return null;
            }

            _log.TraceVerbose("GetBase64String", "MemoryStream");

            try
            {
                // ToArray copies the whole buffer regardless of the stream's Position.
                return Convert.ToBase64String(memoryStream.ToArray(), System.Base64FormattingOptions.None);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }

            return null;
        }


        public static void CreateFileFromBase64String(string base64Data, string filePath, bool overwriteExistingFile)
        {
            if (string.IsNullOrEmpty(base64Data))
                throw new ArgumentNullException("Base 64 string is null or empty");

            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("The file path parameter is null or empty");

            _log.TraceVerbose("CreateFileFromBase64String", "Target: {0}", filePath);

            // The existence check runs only when overwriting is not allowed. Otherwise
            // FileMode.Create below truncates an existing file.
            if (!overwriteExistingFile)
            {
                if (File.Exists(filePath))
                    throw new ArgumentException("File already exists and overwrite is not allowed.");
            }

            try
            {
                // The data is decoded before the file is opened, so invalid Base64 throws without
                // creating or truncating the target.
                var bytesFromData = Convert.FromBase64String(base64Data);
                var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                fileStream.Write(bytesFromData, 0, bytesFromData.Length);
                fileStream.Close();

            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
                throw;
            }
        }

        /// <summary>
        /// Each run of searchCh collapses into one repChar, including a run at the end. With ' '
        /// and '_', "a  b " becomes "a_b_". A null str throws.
        /// </summary>
        public static string ReplaceContinuousChars(string str, char searchCh, char repChar)
        {
            var sb = new StringBuilder();
            var containsSearchChars = false;

            for (var i = 0; i < str.Length; i++)
            {
                var chr = str[i];

                if (chr == searchCh)
                {
                    containsSearchChars = true;
                    continue;
                }

                if (containsSearchChars)
                {
                    containsSearchChars = false;
                    sb.Append(repChar);
                }

                sb.Append(chr);
            }

            if (containsSearchChars)
            {
                sb.Append(repChar);
            }

            return sb.ToString();
        }

        public static string GetWorkingSet()
        {
            // Working set bytes are divided with integer division. For example, 52,428,800 bytes
            // gives "51200 KB / 50 MB".
            return string.Format("{0} KB / {1} MB", Environment.WorkingSet / 1024, Environment.WorkingSet / 1048576);
        }

        public static bool IsNumberOrSipUri(string stringValue)
        {
            if (string.IsNullOrEmpty(stringValue))
                return false;

            // Integer-style parsing accepts "+4144" or "123", and any text containing "@" passes
            // as a SIP URI without further checks.
            if (IsNumeric(stringValue) || stringValue.Contains("@"))
                return true;
            return false;
        }

        public static MatchCollection GetNumbersFromString(string stringValue)
        {
            // Matches integers, decimals and leading-dot decimals. "v1.2 or .5 or 3." yields
            // "1.2", ".5" and "3.".
            return Regex.Matches(stringValue, @"(\d+\.?\d*|\.\d+)");
        }

        /// <param name="name">The name which should be cleaned.</param>
        /// <param name="repChar">The character which should be used to replace unwanted characters with.</param>
        public static string GetCleanName(string name, char repChar)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException("Parameter name is null or empty");

            //1. Lower case and trim
            name = name.ToLower().Trim();
            //2. Split at '.'
            if (name.Contains("."))
            {
                // Only the text before the first dot is kept, so "a.b.c" becomes "a".
                name = name.Split('.')[0];
            }
            //3. Remove special characters
            name = Regex.Replace(name, @"[\\/:*?""<>|!§$%={}@´`+'#.,;\[\]]", string.Empty);
            //4.Replace Umlauts
            name = name.Replace("ä", "ae");
            name = name.Replace("ö", "oe");
            name = name.Replace("ü", "ue");
            name = name.Replace("ß", "ss");
            //5.Replace Whitespaces
            name = ReplaceContinuousChars(name, ' ', repChar);
            name = ReplaceContinuousChars(name, '_', repChar);
            name = ReplaceContinuousChars(name, '-', repChar);

            return name;
        }
        #endregion
    }
}
