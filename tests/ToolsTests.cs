/*
 * Unit tests of IpPbxUtilities, the IpPbxWeb status mapping and WABaseException, with no files or
 * shared state.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;
using Xunit;
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;

namespace Tests
{
    public class ToolsTests
    {
        [Fact]
        public void EncryptedLoginDecryptsOnlyWithItsKey()
        {
            // A round trip with the same key restores the text. Another key throws some
            // CryptographicException subtype, hence ThrowsAny, and a null text throws
            // ArgumentNullException.
            string cipher = IpPbxUtilities.EncryptString("administrator", "key one");
            Assert.NotEqual("administrator", cipher);
            Assert.Equal("administrator", IpPbxUtilities.DecryptString(cipher, "key one"));
            Assert.ThrowsAny<CryptographicException>(() => IpPbxUtilities.DecryptString(cipher, "key two"));
            Assert.Throws<ArgumentNullException>(() => IpPbxUtilities.EncryptString(null, "key one"));
        }

        [Theory]
        [InlineData(IpPbxResponseCode.OK, HttpStatusCode.OK)]
        [InlineData(IpPbxResponseCode.PasswordExpired, HttpStatusCode.OK)]
        [InlineData(IpPbxResponseCode.Unauthorized, HttpStatusCode.Unauthorized)]
        [InlineData(IpPbxResponseCode.LicenseMissing, HttpStatusCode.BadRequest)]
        [InlineData(IpPbxResponseCode.ServerConnectionLost, HttpStatusCode.InternalServerError)]
        public void ResponseCodesMapToCompliantHttpStatus(IpPbxResponseCode code, HttpStatusCode expected)
        {
            Assert.Equal(expected, GetCompliantHttpStatusCode(code));
        }

        [Fact]
        public void ExceptionCarriesTheCodesMessage()
        {
            // Without a text, the internal message falls back to the code's own message; a given
            // text becomes the internal message.
            var withoutText = new WABaseException(IpPbxResponseCode.AccountLocked);
            Assert.Equal("The user account is locked.", withoutText.IpPbxResponseMessage);
            Assert.Equal(withoutText.IpPbxResponseMessage, withoutText.IpPbxInternalMessage);
            Assert.Equal("detail", new WABaseException(IpPbxResponseCode.AccountLocked, "detail").IpPbxInternalMessage);
        }

        [Fact]
        public void CultureNamesAreCheckedAgainstSpecificCultures()
        {
            // An underscore separator and any casing are accepted, but a neutral culture such as
            // de and an unknown name are not.
            Assert.True(IpPbxUtilities.IsValidCultureName("de_CH"));
            Assert.True(IpPbxUtilities.IsValidCultureName("EN-gb"));
            Assert.False(IpPbxUtilities.IsValidCultureName("de"));
            Assert.False(IpPbxUtilities.IsValidCultureName("xx-yy"));
        }

        [Fact]
        public void DateTimeIsShiftedByTheOffsetAndFormattedForTheCulture()
        {
            var utc = new DateTime(2026, 3, 1, 23, 30, 0, DateTimeKind.Utc);
            // Shifting 23:30 UTC by 60 minutes gives 00:30 of the next day in day/month/year
            // order. An empty culture gives the same string here, and the long form ends with the
            // month name. An unknown culture yields an empty string rather than an exception.
            Assert.Equal("02/03/2026 00:30", IpPbxUtilities.GetConvertedDateTimeString(utc, "en-GB", 60, false));
            Assert.Equal("02/03/2026 00:30", IpPbxUtilities.GetConvertedDateTimeString(utc, "", 60, false));
            Assert.EndsWith("March 2026 00:30", IpPbxUtilities.GetConvertedDateTimeString(utc, "en-GB", 60, true));
            Assert.Equal(string.Empty, IpPbxUtilities.GetConvertedDateTimeString(utc, "no-such-culture", 0, false));
        }
    }
}
