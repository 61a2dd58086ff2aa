using System;
using System.Collections.Generic;
using System.Text;
using SWConfigDataSharedLib.Tracing;
using System.ServiceModel;
using IpPbx.WebAccess.DataCollector;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Net;
using IpPbxCDSClientLib;

#region Custom Common class

/// <summary>
/// Shared helpers for parsing, name cleanup, string encryption, image and file conversion, and
/// tracing. Every method that catches exceptions logs them through ms_cLog and returns null, false
/// or an empty string instead of throwing.
/// </summary>
public static class Common
{
    public enum HashType
    {
        SHA1,
        SHA256,
        MD5
    }

    public enum WorkerState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Failure,
        Retrying
    }


    public enum UserState
    {
        Invalid = -1,
        LoggedOff = 0,
        Available,
        Speaking,
        Unknown,
        Away,
        DoNotDisturb
    }

    /// <summary>
    /// Gets whether a machine is a 64bit operating system or not by retrieving the pointer size.
    /// </summary>
    /// <returns>
    /// True if 64bit, False if 32bit.
    /// </returns>
    public static bool Is64BitOS()
    {
        // IntPtr.Size is the pointer size of the running process, so a 32-bit process gets false
        // even on a 64-bit OS.
        return (IntPtr.Size == 8);
    }

    /// <summary>
    /// Converts DateTime to Unix Timestamp.
    /// </summary>
    /// <param name="timestamp"></param>
    /// <returns></returns>
    public static int GetUnixTimestamp(DateTime timestamp)
    {
        // The epoch is subtracted as a tick span. Ticks are 100 ns, so dividing by 10,000,000
        // yields whole seconds. For example, 1970-01-02 00:00 gives 86400.
        TimeSpan span = new TimeSpan(DateTime.Parse("1/1/1970").Ticks);
        DateTime time = timestamp.Subtract(span);
        // The result fits an int only while the second count stays inside the int range.
        return (int)(time.Ticks / 10000000);
    }

    /// <summary>
    /// Resolves a host name (including FQDN) and returns the first IP address.
    /// </summary>
    /// <param name="hostName">The host name.</param>
    /// <returns>The IP or null on error.</returns>
    public static IPAddress ResolveDNSName(string hostName)
    {
        // A null or empty host returns null without calling DNS.
        if (hostName == null || hostName == "")
        {
            return null;
        }

        try
        {
            // Only the first entry of the resolver's list is used. An empty result throws
            // IndexOutOfRange, which the catch turns into null.
            IPAddress ipAdd = Dns.GetHostAddresses(hostName)[0];
            return ipAdd;
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
            ms_cLog.TraceError("ResolveDNSName", "Name resolution for host '" + hostName + "' failed!");
        }

        return null;
    }

    /// <summary>
    /// Checks whether string contains only numeric content.
    /// </summary>
    /// <param name="stringValue">The string to check.</param>
    /// <returns>True if numeric, false otherwise.</returns>
    public static bool IsNumeric(string stringValue)
    {
        double retNum;
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
        // point, so " -42 " passes and "1.5" fails. Parsing as double lets digit strings longer
        // than a long still pass.
        return !String.IsNullOrEmpty(stringValue)
               && Double.TryParse(stringValue, System.Globalization.NumberStyles.Integer,
                System.Globalization.NumberFormatInfo.CurrentInfo, out retNum);
    }

    /// <summary>
    /// Checks whether string contains only boolean content.
    /// </summary>
    /// <param name="stringValue">The string to check.</param>
    /// <returns>True if boolean, false otherwise.</returns>
    public static bool TryParseBoolean(string stringValue, out bool booleanValue)
    {
        bool isBoolean = false;

        // A null stringValue throws here. There is no null guard.
        if (stringValue.Equals("1"))
        {
            booleanValue = true;
            isBoolean = true;
        }
        else if (stringValue.Equals("0"))
        {
            booleanValue = false;
            isBoolean = true;
        }
        else if (bool.TryParse(stringValue, out booleanValue))
        {
            isBoolean = true;
        }

        return isBoolean;
    }

    /// <summary>
    /// Checks whether string contains only numeric content.
    /// </summary>
    /// <param name="stringValue">The string to check.</param>
    /// <param name="numberStyle">The style.</param>
    /// <returns>True if numeric, false otherwise.</returns>
    public static bool IsNumeric(string stringValue, System.Globalization.NumberStyles numberStyle)
    {
        double retNum;
        // The current culture decides the decimal and group separators, so "1,5" may pass or fail
        // depending on the machine.
        return !String.IsNullOrEmpty(stringValue)
               && Double.TryParse(stringValue, numberStyle, System.Globalization.CultureInfo.CurrentCulture,
                                  out retNum);
    }

    /// <summary>
    /// Checks whether string is numeric or a SIP URI which should contain an @ sign...
    /// </summary>
    /// <param name="stringValue">The string to check.</param>
    /// <returns>True if true.</returns>
    public static bool IsNumberOrSipUri(string stringValue)
    {
        if (!String.IsNullOrEmpty(stringValue))
        {
            // Any non-empty string containing "@" is accepted as a SIP URI. No further syntax is
            // checked.
            if (IsNumeric(stringValue) || stringValue.Contains("@"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gets all numbers from a given string.
    /// </summary>
    /// <param name="stringValue">String value which contains numbers.</param>
    /// <returns>MatchCollection with all numbers found.</returns>
    public static System.Text.RegularExpressions.MatchCollection GetNumbersFromString(string stringValue)
    {
        // Matches integers, decimals, a trailing dot and a leading dot. For example, "a12b3.5c.7"
        // yields "12", "3.5" and ".7". A null input throws.
        System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(stringValue, @"(\d+\.?\d*|\.\d+)");
        return mc;
    }

    /// <summary>
    /// Applies a Name filter to a string.
    /// </summary>
    /// <param name="s_Name">String + filter(s).</param>
    /// <returns>Result.</returns>
    public static string applyNameFilter(string s_Name)
    {
        // Filters are applied in row order. A removal can join text into a new occurrence that a
        // later filter then removes.
        foreach (Settings.FiltersRow RowFilter in DataCollector.ConfigData.Settings.Filters.Rows)
        {
            // Filter values must be non-empty, because String.Replace throws on an empty search
            // string.
            if (s_Name.Contains(RowFilter.Value))
            {
                s_Name = s_Name.Replace(RowFilter.Value, "");
            }
        }

        return s_Name;
    }

    /// <summary>
    /// Gets the current working set (RAM used) in a string representation.
    /// </summary>
    /// <returns>The Working Set.</returns>
    public static string GetWorkingSet()
    {
        long lRAMInKB = Environment.WorkingSet / 1024;
        // WorkingSet is read twice, so the KB and MB figures can come from different moments. Both
        // truncate. For example, 5,242,880 bytes gives "5120KB / 5MB".
        return (lRAMInKB.ToString() + "KB / " + (Environment.WorkingSet / 1024 / 1024).ToString() + "MB");
    }

    #region Encrypt_And_Decrypt_Functions

    /// <summary>
    /// Encrypts a string.
    /// </summary>
    /// <param name="clearText">String which should be encrypted.</param>
    /// <returns>Encrypted string (mod base64 for XML usage).</returns>
    public static string EncryptString(string clearText)
    {
        // UTF-16 (Encoding.Unicode) bytes are encrypted, so DecryptString must decode with the
        // same encoding.
        byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
        // The salt is fixed, so one passphrase always derives the same key and IV. DecryptString
        // depends on this to reverse the output.
        System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(magicString, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

        // The key (32 bytes) is drawn before the IV (16 bytes) from the same derivation stream.
        // Swapping the order changes both values and makes existing ciphertext unreadable.
        byte[] encryptedData = EncryptString(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));
        return Convert.ToBase64String(encryptedData);
    }

    /// <summary>
    /// Encrypts a string with a given password.
    /// </summary>
    /// <param name="clearText">String which should be encrypted.</param>
    /// <param name="password">The password.</param>
    /// <returns>Encrypted string (mod base64 for XML usage).</returns>
    public static string EncryptString(string clearText, string password)
    {
        // Same scheme as the passphrase overload. Only the caller-supplied password differs, and
        // the same password must be given to DecryptString.
        byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
        System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(password, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

        byte[] encryptedData = EncryptString(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));
        return Convert.ToBase64String(encryptedData);
    }

    /// <summary>
    /// Encrypts the string.
    /// </summary>
    /// <param name="clearText">Clear text.</param>
    /// <param name="key">The key.</param>
    /// <param name="iv">The iv.</param>
    /// <returns>Encrypted output.</returns>
    private static byte[] EncryptString(byte[] clearText, byte[] key, byte[] iv)
    {
        System.IO.MemoryStream ms = new System.IO.MemoryStream();
        // With a 32-byte key and a 16-byte IV this is AES-256 in Rijndael's default CBC mode with
        // PKCS7 padding.
        System.Security.Cryptography.Rijndael alg = System.Security.Cryptography.Rijndael.Create();
        alg.Key = key;
        alg.IV = iv;
        System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, alg.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(clearText, 0, clearText.Length);
        // Close flushes the final padded block into ms. ToArray must come after it, or the last
        // block is missing.
        cs.Close();
        byte[] encryptedData = ms.ToArray();
        return encryptedData;
    }

    /// <summary>
    /// Decrypts a string.
    /// </summary>
    /// <param name="cipherText">Encrypted string.</param>
    /// <returns>Decrypted value.</returns>
    public static string DecryptString(string cipherText)
    {
        // Input that is not valid Base64 throws FormatException here. None of the callers shown
        // catch it locally.
        byte[] cipherBytes = Convert.FromBase64String(cipherText);
        System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(magicString, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

        // The key and IV must be drawn in the same order as in EncryptString.
        byte[] decryptedData = DecryptString(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
        return Encoding.Unicode.GetString(decryptedData);
    }

    /// <summary>
    /// Decrypts a string with a given password.
    /// </summary>
    /// <param name="cipherText">Encrypted string.</param>
    /// <param name="password">The password.</param>
    /// <returns>Decrypted value.</returns>
    public static string DecryptString(string cipherText, string password)
    {
        byte[] cipherBytes = Convert.FromBase64String(cipherText);
        System.Security.Cryptography.PasswordDeriveBytes pdb = new System.Security.Cryptography.PasswordDeriveBytes(password, new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

        byte[] decryptedData = DecryptString(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
        return Encoding.Unicode.GetString(decryptedData);
    }

    /// <summary>
    /// Decrypts the string.
    /// </summary>
    /// <param name="cipherData">Encrypted data.</param>
    /// <param name="key">The key.</param>
    /// <param name="iv">The iv.</param>
    /// <returns>Decrypted value.</returns>
    private static byte[] DecryptString(byte[] cipherData, byte[] key, byte[] iv)
    {
        System.IO.MemoryStream ms = new System.IO.MemoryStream();
        System.Security.Cryptography.Rijndael alg = System.Security.Cryptography.Rijndael.Create();
        alg.Key = key;
        alg.IV = iv;
        System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, alg.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
        cs.Write(cipherData, 0, cipherData.Length);
        // Padding is checked when the last block is flushed, so a wrong key or damaged data may
        // surface as an exception here.
        cs.Close();
        byte[] decryptedData = ms.ToArray();
        return decryptedData;
    }

    #endregion

    /// <summary>
    /// Checks for an valid culture name.
    /// </summary>
    /// <param name="cultureName">Culture to check.</param>
    /// <returns>True if culture name is valid.</returns>
    public static bool IsValidCultureName(string cultureName)
    {
        // Underscores and case are normalised, so "en_GB" and "EN-gb" both match "en-GB". A null
        // name throws.
        cultureName = cultureName.Replace("_", "-").ToLower();

        // Only specific cultures are listed, so a neutral name such as "en" is rejected.
        System.Globalization.CultureInfo[] cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures);
        foreach (System.Globalization.CultureInfo culture in cultures)
        {
            if (culture.Name.ToLower() == cultureName)
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Converts a given UTC timestamp into a local (converted) timestamp...
    /// </summary>
    /// <param name="utcDateTime">UTC timestamp.</param>
    /// <param name="cultureString">Culture to use.</param>
    /// <param name="timeZoneOffset">The time zone offset.</param>
    /// <param name="useLongDateTimeFormat">if set to <c>true</c> [use long date time format].</param>
    /// <returns>The converted time.</returns>
    public static string GetConvertedDateTimeString(DateTime utcDateTime, string cultureString, int timeZoneOffset, bool useLongDateTimeFormat)
    {
        try
        {
            // The offset is in minutes. For example, 120 turns 10:00 UTC into 12:00.
            DateTime convertedTime = utcDateTime.AddMinutes(timeZoneOffset);
            if (useLongDateTimeFormat)
            {
                // "f" is the long date with short time and "g" is the short date with short time,
                // each in the given culture's format.
                return convertedTime.ToString("f", new System.Globalization.CultureInfo(cultureString));
            }
            else
            {
                return convertedTime.ToString("g", new System.Globalization.CultureInfo(cultureString));
            }
        }
        catch (Exception exp)
        {
            // An unknown culture name ends here, and the method returns String.Empty.
            ms_cLog.TraceException(exp, true);
        }

        return String.Empty;
    }

    /// <summary>
    /// Calculates the MD5 of a given file.
    /// </summary>
    /// <param name="filePath">Absolute image path.</param>
    /// <returns>MD5 or null on error.</returns>
    public static string GetMD5FileHash(string filePath)
    {
        // Null is returned both for a bad path and for a read failure, so callers cannot tell the
        // two apart.
        if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            ms_cLog.TraceWarning("GetMD5FileHash", "Invalid file path '{0}'", filePath);
            return null;
        }

        string strHash = null;

        try
        {
            using (FileStream fs = File.OpenRead(filePath))
            {
                using (System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    byte[] data = md5.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte i in data)
                    {
                        // Two lowercase hex digits per byte give a 32-character MD5 string.
                        sb.Append(i.ToString("x2").ToLower());
                    }

                    strHash = sb.ToString();
                }
            }
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return strHash;
    }

    /// <summary>
    /// Converts an image using the System.Drawing libraries.
    /// </summary>
    /// <param name="sourceImageFilePath">The source image file path.</param>
    /// <param name="targetImageFilePath">The target image file path.</param>
    /// <param name="imageFormat">Image type to convert to.</param>
    /// <param name="deleteSourceImageOnSuccess">Set flag to remove original image file after conversion.</param>
    /// <returns>True on success.</returns>
    public static bool ConvertImage(string sourceImageFilePath, string targetImageFilePath, System.Drawing.Imaging.ImageFormat imageFormat, bool deleteSourceImageOnSuccess)
    {
        if (String.IsNullOrEmpty(sourceImageFilePath) || String.IsNullOrEmpty(targetImageFilePath))
        {
            return false;
        }

        try
        {
            ms_cLog.TraceVerbose("ConvertImage", "{0} -> {1} / {2}", sourceImageFilePath, targetImageFilePath, deleteSourceImageOnSuccess);
            // Image.FromFile keeps the source file locked until disposal. The using block releases
            // it before the optional delete.
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(sourceImageFilePath))
            {
                image.Save(targetImageFilePath, imageFormat);
            }

            /* REMOVE ORIGINAL FILE */
            if (deleteSourceImageOnSuccess)
            {
                File.Delete(sourceImageFilePath);
            }

            return true;
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return false;
    }

    /// <summary>
    /// Converts an image using the System.Drawing libraries.
    /// </summary>
    /// <param name="imageOutStream">The return image stream. Needs to be seekable and writeable.</param>
    /// <param name="imageFilePath">The image file path.</param>
    /// <param name="imageFormat">The output color format.</param>
    /// <returns>True on success / otherwise false.</returns>
    public static bool ConvertImage(Stream imageOutStream, string imageFilePath, System.Drawing.Imaging.ImageFormat imageFormat)
    {
        // A null imageOutStream throws here before the try block is entered.
        if (String.IsNullOrEmpty(imageFilePath) || !imageOutStream.CanWrite || !imageOutStream.CanSeek)
        {
            ms_cLog.TraceWarning("ConvertImage", "Invalid parameters supplied.");
            return false;
        }

        ms_cLog.TraceVerbose("ConvertImage", "{0} / {1}", imageFilePath, imageFormat);

        try
        {
            // Writing starts at position 0 without truncating. A stream that already holds longer
            // content keeps its old tail.
            imageOutStream.Seek(0, SeekOrigin.Begin);

            using (System.Drawing.Image image = System.Drawing.Image.FromFile(imageFilePath))
            {
              image.Save(imageOutStream, imageFormat);
              return true;
            }
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return false;
    }

    /// <summary>
    /// Gets the base 64 string from the raw image file content.
    /// </summary>
    /// <param name="imageFilePath">The image file path.</param>
    /// <returns>Base64 string or null on error.</returns>
    public static string GetBase64StringFromImage(string imageFilePath)
    {
        if (String.IsNullOrEmpty(imageFilePath) || !File.Exists(imageFilePath))
        {
            ms_cLog.TraceWarning("GetBase64StringFromImage", "Invalid image file path '{0}'", imageFilePath);
            return null;
        }

        ms_cLog.TraceVerbose("GetBase64StringFromImage", "{0}", imageFilePath);

        try
        {
            // The raw file bytes are encoded unchanged. No image decoding or format check happens.
            byte[] imgBytes = File.ReadAllBytes(imageFilePath);
            // Base64FormattingOptions.None produces a single line with no line breaks.
            string strBase64 = Convert.ToBase64String(imgBytes, Base64FormattingOptions.None);

            return strBase64;
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return null;
    }

    /// <summary>
    /// Gets the base 64 string from image.
    /// </summary>
    /// <param name="imageFilePath">The image file path.</param>
    /// <param name="imageFormat">The image output format.</param>
    /// <returns>Base64 string or null on error.</returns>
    public static string GetBase64StringFromImage(string imageFilePath, System.Drawing.Imaging.ImageFormat imageFormat)
    {
        if (String.IsNullOrEmpty(imageFilePath) || !File.Exists(imageFilePath))
        {
            ms_cLog.TraceWarning("GetBase64StringFromImage", "Invalid image file path '{0}'", imageFilePath);
            return null;
        }

        ms_cLog.TraceVerbose("GetBase64StringFromImage", "{0} / {1}", imageFilePath, imageFormat);

        string strBase64 = null;
        using (System.IO.MemoryStream sOutImage = new System.IO.MemoryStream())
        {
            try
            {
                // ConvertImage leaves the stream position after the written data. ToArray still
                // returns the whole buffer regardless of position.
                if (ConvertImage(sOutImage, imageFilePath, imageFormat))
                {
                    byte[] imgBytes = sOutImage.ToArray();
                    strBase64 = Convert.ToBase64String(imgBytes, Base64FormattingOptions.None);
                }
            }
            catch (Exception exp)
            {
                ms_cLog.TraceException(exp, true);
            }
        }

        return strBase64;
    }

    /// <summary>
    /// Creates a file from a Base64 converted string...
    /// </summary>
    /// <param name="base64Data">The base64 data.</param>
    /// <param name="filePath">The file path.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="overwriteExistingFile">if set to <c>true</c> [overwrite existing file].</param>
    /// <returns>True on success.</returns>
    public static bool GetFileFromBase64String(string base64Data, string filePath, string fileName, bool overwriteExistingFile)
    {
        ms_cLog.TraceVerbose("GetBase64StringFromImage", "()");
        if (String.IsNullOrEmpty(base64Data))
        {
            ms_cLog.TraceWarning("GetFileFromBase64String", "Invalid base64 data");
            return false;
        }

        // Only the directory is checked. fileName is combined as given.
        if (!Directory.Exists(filePath))
        {
            ms_cLog.TraceWarning("GetFileFromBase64String", "Invalid file path. Directory does not exist ({0}).", filePath);
            return false;
        }

        string strDestinationFile = Path.Combine(filePath, fileName);
        // When overwriting is allowed, FileMode.Create below truncates the existing file.
        if (!overwriteExistingFile && File.Exists(strDestinationFile))
        {
            ms_cLog.TraceWarning("GetFileFromBase64String", "File already exists and overwrite is not allowed ({0}).", strDestinationFile);
            return false;
        }

        try
        {
            // Decoding happens before the file is opened, so invalid Base64 fails without creating
            // or truncating the destination.
            byte[] b64array = Convert.FromBase64String(base64Data);
            FileStream bwWrythingStream = new FileStream(strDestinationFile, FileMode.Create, FileAccess.Write);
            bwWrythingStream.Write(b64array, 0, b64array.Length);
            bwWrythingStream.Close();

            return true;
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return false;
    }

    /// <summary>
    /// Replaces substrings of not more than one search character continously with a new repeatable character.
    /// </summary>
    /// <param name="str">The string to check.</param>
    /// <param name="searchCh">The character to check.</param>
    /// <param name="repChar">The char to replace it with.</param>
    /// <returns>New string.</returns>
    public static string ReplaceContinuousChars(string str, char searchCh, char repChar)
    {
        char curChar;
        StringBuilder sb = new StringBuilder();
        bool bAppendRepChar = false;

        for (int i = 0; i < str.Length; i++)
        {
            curChar = str[i];

            // A run of searchCh of any length, including a leading or trailing run, collapses to
            // one repChar. For example, "__x__" with '_' and '-' gives "-x-".
            if (curChar == searchCh)
            {
                bAppendRepChar = true;
            }
            else
            {
                if (bAppendRepChar)
                {
                    bAppendRepChar = false;
                    sb.Append(repChar);
                }

                sb.Append(curChar);
            }
        }

        // This emits the replacement for a run that reaches the end of the string.
        if (bAppendRepChar)
        {
            sb.Append(repChar);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Gets the clean name without a file extension or other unnecessary chars.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="repChar">The rep char.</param>
    /// <returns>Clean string or null.</returns>
    public static string GetCleanName(string name, char repChar)
    {
        /* Clean up name string */
        name = name.ToLower().Trim();
        // Only the text before the first dot is kept, so "my.photo.jpg" becomes "my". A null name
        // throws on ToLower.
        if (name.Contains("."))
        {
            name = name.Split('.')[0];
        }

        /* Remove invalid chars */
        name = System.Text.RegularExpressions.Regex.Replace(name, "[\\\\/:*?\"<>|!§$%={}@´`+'#.,;\\[\\]]", String.Empty);

        /* Convert masked chars */
        name = name.Replace("ä", "ae");
        // Lowercasing happened first, so only lowercase umlauts need mapping.
        name = name.Replace("ö", "oe");
        name = name.Replace("ü", "ue");
        name = name.Replace("ß", "ss");

        /* Remove empty strings */
        name = ReplaceContinuousChars(name, ' ', repChar);
        // The passes run in sequence, so mixed runs merge. With repChar '_', "a _b" becomes "a__b"
        // after the space pass and "a_b" after this one. For example, "Müller Hans.png" with '_'
        // gives "mueller_hans".
        name = ReplaceContinuousChars(name, '_', repChar);
        name = ReplaceContinuousChars(name, '-', repChar);

        return name;
    }

    /// <summary>
    /// Writes the mobile app log file.
    /// </summary>
    /// <param name="logData">The log data.</param>
    /// <param name="header">The header.</param>
    /// <param name="destinationFile">The destination file.</param>
    /// <returns>True on success.</returns>
    public static bool WriteMobileAppLog(List<LogEntry> logData, string header, string destinationFile)
    {
        try
        {
            // The old file is deleted before writing, so a failure after this point leaves no log
            // file at all.
            if (File.Exists(destinationFile))
            {
                File.Delete(destinationFile);
                ms_cLog.TraceWarning("WriteMobileAppLog", "File '{0}' already exists. Deleting old file...", destinationFile);
            }

            using (StreamWriter sWriter = new StreamWriter(destinationFile))
            {
                // The header is always the first line, followed by one line per entry in list
                // order.
                sWriter.WriteLine(header);

                foreach (LogEntry entry in logData)
                {
                    sWriter.WriteLine(entry.Text);
                }
            }

            return true;
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return false;
    }

    /// <summary>
    /// The default switch value "2" is TraceLevel.Warning, unless the switch is overridden in
    /// configuration.
    /// </summary>
    private static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("Common", "Common Methods", "2"), typeof(Common), true);
    private static string magicString = "ENCRYPTION_PASSPHRASE_PLACEHOLDER";
}

#endregion

#region Config.cs

/// <summary>
/// Store App configuration and OEM information for both.
/// </summary>
public class Config
{
    #region Variables


    #region Getters / Setters


    /// <summary>
    /// Gets or sets the type of the OEM.
    /// </summary>
    /// <value>The type of the OEM.</value>
    public string OemType { get; set; }

    /// <summary>
    /// Gets or sets the OEM product.
    /// </summary>
    /// <value>The OEM product.</value>
    public string OemProduct { get; set; }

    /// <summary>
    /// Gets or sets the OEM language.
    /// </summary>
    /// <value>The OEM language.</value>
    public string OemLanguage { get; set; }

    /// <summary>
    /// Gets or sets the path.
    /// </summary>
    /// <value>The path.</value>
    public string DataCollectorPath { get; set; }

    /// <summary>
    /// Gets or sets the tracing path.
    /// </summary>
    /// <value>The tracing path.</value>
    public string TracingPath { get; set; }

    /// <summary>
    /// Typed dataset loaded from datacollector.config. Between Read and Write, its Logins rows hold
    /// decrypted usernames and passwords.
    /// </summary>
    public Settings Settings { get; set; }

    public MachineInfo MachineInfo { get; set; }

    /// <summary>
    /// Filled by Read in the same order as Settings.Logins, so an index into one matches the other.
    /// </summary>
    public IpPbxServer IpPbxServerList { get; set; }

    #endregion

    #endregion

    /// <summary>
    /// Constructor.
    /// </summary>
    public Config()
    {
        this.DataCollectorPath = string.Empty;
        this.TracingPath = string.Empty;
        this.OemLanguage = string.Empty;
        this.OemProduct = string.Empty;
        this.OemType = string.Empty;
        this.Settings = new Settings();
        this.MachineInfo = new MachineInfo();
        this.IpPbxServerList = new IpPbxServer();
    }

    /// <summary>
    /// Reads the configuration from datacollector.config and the OEM information from web.config.
    /// </summary>
    /// <returns>Success.</returns>
    public bool Read(string appPath)
    {
        try
        {
            string datacollectorCfgPath = Path.Combine(appPath, "datacollector.config");
            string webCfgPath = Path.Combine(appPath, "web.config");

            // The list is cleared first, so a repeated Read does not duplicate server entries.
            this.IpPbxServerList.Clear();

            this.Settings.ReadXml(datacollectorCfgPath); //Read all data into a dataset object

            string strAssVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            for (int i = 0; i < this.Settings.Logins.Rows.Count; i++)
            {
                // Credentials are decrypted in place. Write encrypts them again only for the file
                // and then restores the plain values.
                this.Settings.Logins[i].Username = Common.DecryptString(this.Settings.Logins[i].Username);
                this.Settings.Logins[i].Password = Common.DecryptString(this.Settings.Logins[i].Password);

                // Every entry records the version of the executing assembly.
                this.IpPbxServerList.Add(new IpPbxServerEntry(this.Settings.Logins[i].Name,
                                                          this.Settings.Logins[i].ServerAddress,
                                                          this.Settings.Logins[i].MemNumber,
                                                          strAssVersion));
            }

            /* Fill missing values with the column defaults */
            if (this.Settings.General[0].IsDefaultLanguageNull())
            {
                // The null defaults are filled in before the culture check below, so
                // IsValidCultureName never receives null.
                this.Settings.General[0].DefaultLanguage = this.Settings.General.DefaultLanguageColumn.DefaultValue.ToString();
            }

            // General[0] and AppDefault[0] must exist. A missing row throws IndexOutOfRange, which
            // the catch turns into a false return.
            if (this.Settings.AppDefault[0].IsContactsTimeoutNull())
            {
                this.Settings.AppDefault[0].ContactsTimeout = (int)this.Settings.AppDefault.ContactsTimeoutColumn.DefaultValue;
            }
            if (this.Settings.AppDefault[0].IsLoadCallJournalNull())
            {
                this.Settings.AppDefault[0].LoadCallJournal = (bool)this.Settings.AppDefault.LoadCallJournalColumn.DefaultValue;
            }
            if (this.Settings.AppDefault[0].IsLoadGlobalContactsNull())
            {
                this.Settings.AppDefault[0].LoadGlobalContacts = (bool)this.Settings.AppDefault.LoadGlobalContactsColumn.DefaultValue;
            }
            if (this.Settings.AppDefault[0].IsLoadPhoneContactsNull())
            {
                this.Settings.AppDefault[0].LoadPhoneContacts = (bool)this.Settings.AppDefault.LoadPhoneContactsColumn.DefaultValue;
            }
            if (this.Settings.AppDefault[0].IsLocalPersonalContactsNull())
            {
                this.Settings.AppDefault[0].LocalPersonalContacts = (bool)this.Settings.AppDefault.LocalPersonalContactsColumn.DefaultValue;
            }
            if (this.Settings.AppDefault[0].IsPostDialableDigitsNull())
            {
                this.Settings.AppDefault[0].PostDialableDigits = (int)this.Settings.AppDefault.PostDialableDigitsColumn.DefaultValue;
            }
            if (this.Settings.AppDefault[0].IsUseFastDialupNull())
            {
                this.Settings.AppDefault[0].UseFastDialup = (bool)this.Settings.AppDefault.UseFastDialupColumn.DefaultValue;
            }

            /* Avoid exceptions when culture info is wrong */
            if (!Common.IsValidCultureName(this.Settings.General[0].DefaultLanguage))
            {
                // This replaces any DefaultLanguage that does not name a specific culture, so
                // later CultureInfo construction does not throw.
                this.Settings.General[0].DefaultLanguage = "en-gb";
                ms_cLog.TraceWarning("Read", "Default language value from config file is corrupt. Using hardcoded default (en-gb).");
            }

            //now open the web.config... 

            /* READ IMPORTANT OEM SETTINGS */
            ms_cLog.TraceInfo("Read", "Reading Web.config...");
            
            XmlDocument webConfigDoc = new XmlDocument();
            webConfigDoc.Load(webCfgPath);

            // If the node is missing, root is null and the next line throws, which makes Read
            // return false.
            XmlNode root = webConfigDoc.SelectSingleNode("/configuration/applicationSettings/SWConfigDataSharedLib.Properties.Settings");
            // Settings are taken by position: the first is the language, the second the type and
            // the third the product. Reordering the elements in web.config swaps these values.
            this.OemLanguage = root.ChildNodes[0].FirstChild.InnerText;
            this.OemType = root.ChildNodes[1].FirstChild.InnerText;
            this.OemProduct = root.ChildNodes[2].FirstChild.InnerText;

            ms_cLog.TraceInfo("Read", "Web.config loaded ({0} / {1} / {2})", this.OemType, this.OemProduct, this.OemLanguage);

            root = null;
            webConfigDoc = null;

            return true;
        }
        catch (System.IO.FileNotFoundException exp)
        {
            // This covers a missing file for both config files. Data already read before the
            // failure stays in Settings.
            ms_cLog.TraceException(exp, true);
        }
        catch (System.Data.ConstraintException exp)
        {
            ms_cLog.TraceException(exp, true);
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }
       
        // After a false return, Settings and IpPbxServerList may be partly filled and some logins
        // already decrypted.
        return false;
    }

    /// <summary>
    /// Writes the current configuration to a file.
    /// </summary>
    /// <param name="xmlfile">File path.</param>
    /// <returns>False on file write error.</returns>
    public bool Write(string xmlfile)
    {
        try
        {
            for (int i = 0; i < this.Settings.Logins.Rows.Count; i++)
            {
                // Only the file gets the encrypted values. The finally block restores the
                // in-memory plain text.
                this.Settings.Logins[i].Username = Common.EncryptString(this.Settings.Logins[i].Username);
                this.Settings.Logins[i].Password = Common.EncryptString(this.Settings.Logins[i].Password);
            }

            try
            {
                this.Settings.WriteXml(xmlfile);
            }
            finally
            {
                // This runs even when WriteXml throws, so the in-memory logins return to plain
                // text either way.
                for (int i = 0; i < this.Settings.Logins.Rows.Count; i++)
                {
                    this.Settings.Logins[i].Username = Common.DecryptString(this.Settings.Logins[i].Username);
                    this.Settings.Logins[i].Password = Common.DecryptString(this.Settings.Logins[i].Password);
                }
            }
            
            return true;
        }
        catch (Exception exp)
        {
            ms_cLog.TraceException(exp, true);
        }

        return false;
    }

    /// <summary>
    /// Gets the index of the Phonebook assigned IP-PBX server ID.
    /// </summary>
    /// <returns>Idx or -1.</returns>
    public int GetPBXPhonebookServerId()
    {
        try
        {
            // Returns the first flagged row only. The index also addresses IpPbxServerList,
            // because Read adds entries in the same order.
            for (int i = 0; i < this.Settings.Logins.Rows.Count; i++)
            {
                if (this.Settings.Logins[i].LoadPBXPhonebook)
                {
                    return i;
                }
            }
        }
        catch (Exception exp)
        {
            // Any exception while reading a row makes the method return -1, the same value as when
            // no row is flagged.
            ms_cLog.TraceException(exp, true);
        }

        return -1;
    }

    /// <summary>
    /// Gets a multi-line formatted string of all config values for trace purposes.
    /// </summary>
    /// <returns>Trace text.</returns>
    public string GetTraceText()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("\r\n----------------------------------------------");
        sb.AppendLine("CONFIGURATION");
        sb.AppendLine("----------------------------------------------");

        // General[0] must exist. This method has no catch, so a missing row throws to the caller.
        sb.AppendFormat("PBXPhonebookReloadTime: {0}", this.Settings.General[0].PBXPhonebookReloadTime)
            .AppendLine();
        sb.AppendFormat("PicturesReloadTime: {0}", this.Settings.General[0].PicturesReloadTime)
             .AppendLine();
        sb.AppendFormat("UseFiltersForPBXPhonebook: {0}", this.Settings.General[0].UseFiltersForPBXPhonebook)
            .AppendLine();
        sb.AppendFormat("UseFiltersForCallerLists: {0}", this.Settings.General[0].UseFiltersForCallerLists)
            .AppendLine();
        sb.AppendFormat("UseFiltersForRedialLists: {0}", this.Settings.General[0].UseFiltersForRedialLists)
            .AppendLine();
        sb.AppendFormat("UseLongDateTimeFormat: {0}", this.Settings.General[0].UseLongDateTimeFormat)
            .AppendLine();
        sb.AppendFormat("UseExclusions: {0}", this.Settings.General[0].UseExclusions)
            .AppendLine();
        sb.AppendFormat("ShowDescriptions: {0}", this.Settings.General[0].ShowDescriptions)
            .AppendLine();
        sb.AppendFormat("ShowUserFwdNumber: {0}", this.Settings.General[0].ShowUserFwdNumber)
             .AppendLine();
        sb.AppendFormat("DefaultLanguage: {0}", this.Settings.General[0].DefaultLanguage)
          .AppendLine();
        sb.AppendFormat("WebPath: {0}", this.Settings.General[0].WebPath)
            .AppendLine();
        sb.AppendFormat("HelpLink: {0}", this.Settings.General[0].HelpLink)
            .AppendLine();
        sb.AppendFormat("DestinationNumberTimeout: {0}", this.Settings.General[0].DestinationNumberTimeout)
            .AppendLine();
        sb.AppendFormat("ConnectionRetryTimeout: {0}", this.Settings.General[0].ConnectionRetryTimeout)
            .AppendLine();

        sb.AppendLine("----------------------------------------------");
        sb.AppendLine("OEM INFORMATION");
        sb.AppendLine("----------------------------------------------");
        sb.AppendFormat("Type: {0}", this.OemType)
            .AppendLine();
        sb.AppendFormat("Product: {0}", this.OemProduct)
            .AppendLine();
        sb.AppendFormat("Language: {0}", this.OemLanguage)
            .AppendLine();

        if (this.Settings.Logins.Rows.Count > 0)
        {
            sb.AppendLine("----------------------------------------------");
            sb.AppendLine("IPPBX SERVER");
            
            for (int i = 0; i < this.Settings.Logins.Rows.Count; i++)
            {
                sb.AppendLine("----------------------------------------------");
                // The Id is the row index, the same value GetPBXPhonebookServerId returns. The
                // password is not written to the trace.
                sb.AppendFormat("Id: {0}", i).AppendLine();
                sb.AppendFormat("Name: {0}", this.Settings.Logins[i].Name).AppendLine();
                sb.AppendFormat("Username: {0}", this.Settings.Logins[i].Username).AppendLine();
                sb.AppendFormat("ServerAddress: {0}", this.Settings.Logins[i].ServerAddress).AppendLine();
                sb.AppendFormat("MemNumber: {0}", this.Settings.Logins[i].MemNumber).AppendLine();
                sb.AppendFormat("LoadPBXPhonebook: {0}", this.Settings.Logins[i].LoadPBXPhonebook).AppendLine();
            }
        }

        if (this.Settings.Filters.Rows.Count > 0)
        {
            sb.AppendLine("----------------------------------------------");
            sb.AppendLine("FILTERS");

            for (int i = 0; i < this.Settings.Filters.Rows.Count; i++)
            {
                sb.AppendLine("----------------------------------------------");
                sb.AppendFormat("'{0}'", this.Settings.Filters[i].Value).AppendLine();
            }
        }

        if (this.Settings.Exclusions.Rows.Count > 0)
        {
            sb.AppendLine("----------------------------------------------");
            sb.AppendLine("EXCLUSIONS");

            for (int i = 0; i < this.Settings.Exclusions.Rows.Count; i++)
            {
                sb.AppendLine("----------------------------------------------");
                sb.AppendFormat("'{0}'", this.Settings.Exclusions[i].Value).AppendLine();
            }
        }

        sb.AppendLine("----------------------------------------------");

        return sb.ToString();
    }

    private static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("Config", "Configuration", "2"), typeof(Config), true);
}

#endregion

/// <summary>
/// Snapshot of the process environment, taken once at construction. The setters let the values be
/// replaced afterwards.
/// </summary>
public class MachineInfo
{
    public string MachineName
    {
        get { return m_MachineName; }
        set { m_MachineName = value; }
    }

    public string NETVersion
    {
        get { return m_NetVersion; }
        set { m_NetVersion = value; }
    }

    public string OSVersion
    {
        get { return m_OSVersion; }
        set { m_OSVersion = value; }
    }

    public string ProcessorCount
    {
        get { return m_ProcessorCount; }
        set { m_ProcessorCount = value; }
    }

    public string UserDomainName
    {
        get { return m_UserDomainName; }
        set { m_UserDomainName = value; }
    }

    public string UserName
    {
        get { return m_UserName; }
        set { m_UserName = value; }
    }

    public bool is64bit
    {
        get { return m_Is64Bit; }
        set { m_Is64Bit = value; }
    }

    public MachineInfo()
    {
        this.m_MachineName = System.Environment.MachineName;
        // Stored as a string, which is how the value is traced.
        this.m_ProcessorCount = System.Environment.ProcessorCount.ToString();
        this.m_OSVersion = System.Environment.OSVersion.ToString();
        this.m_UserDomainName = System.Environment.UserDomainName;
        this.m_UserName = System.Environment.UserName;
        this.m_NetVersion = System.Environment.Version.ToString();
        // Reflects the pointer size of the current process, not of the OS itself.
        this.m_Is64Bit = Common.Is64BitOS();
    }

    public string GetTraceText()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("\r\n----------------------------------------------");
        sb.AppendFormat("User: {0}", this.m_UserName).AppendLine();
        sb.AppendFormat("Domain: {0}", this.m_UserDomainName).AppendLine();
        sb.AppendFormat("Machine Name: {0}", this.m_MachineName).AppendLine();
        sb.AppendFormat("Processor Count: {0}", this.m_ProcessorCount).AppendLine();
        sb.AppendFormat("64Bit: {0}", this.m_Is64Bit).AppendLine();
        sb.AppendFormat("OS Version: {0}", this.m_OSVersion).AppendLine();
        sb.AppendFormat("NET Version: {0}", this.m_NetVersion).AppendLine();
        sb.AppendLine("----------------------------------------------");

        return sb.ToString();
    }

    private string m_MachineName;
    private string m_NetVersion;
    private string m_OSVersion;
    private string m_ProcessorCount;
    private string m_UserDomainName;
    private string m_UserName;
    private bool m_Is64Bit;
}
