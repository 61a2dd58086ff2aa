/*
 * Runs the DataCollector's CDSlib against a copy of the sample PBX data, found through the
 * PBX_DATA_FILE environment variable. The constructor replaces the static Main.ConfigData with a
 * Config holding one login row, which CDSlib(0) connects with. Connected builds a new, connected
 * CDSlib each time. So a change made through one instance and seen through another has reached the
 * data file.
 */
using System;
using System.IO;
using IpPbx.WebAccess.DataCollector.Core;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;
using Xunit;
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;

namespace Tests
{
    /// <summary>
    /// The DataCollector's Core/CDSlib on a copy of the sample PBX data, connected as a DataWorker
    /// connects it: login row 0 of Main.ConfigData, as Config.Read leaves it.
    /// </summary>
    public class PbxClientTests : IDisposable
    {
        /// <summary>
        /// The user id in the sample data whose caller and redial lists are read.
        /// </summary>
        private const int Anna = 2;
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "pbx-" + Guid.NewGuid().ToString("N") + ".xml");

        public PbxClientTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx-sample.xml"), _dataFile);
            Environment.SetEnvironmentVariable("PBX_DATA_FILE", _dataFile);
            Main.ConfigData = new Config();
            var login = Main.ConfigData.Settings.Logins.NewLoginsRow();
            login.Name = "IpPbx";
            login.Username = "administrator";
            login.Password = "Admin#2026";
            login.ServerAddress = "localhost";
            Main.ConfigData.Settings.Logins.AddLoginsRow(login);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PBX_DATA_FILE", null);
            File.Delete(_dataFile);
        }

        private static CDSlib Connected()
        {
            // The argument is the index into Main.ConfigData's Logins.
            var cds = new CDSlib(0);
            Assert.True(cds.Connect());
            return cds;
        }

        private static IpPbxResponseCode LoginCode(CDSlib cds, string user, string password)
        {
            // Each attempt gets a fresh nonce, and the password is hashed together with it. Every
            // refusal surfaces as a WASecurityException that carries the response code.
            string nonce = Guid.NewGuid().ToString("N");
            var ex = Assert.Throws<WASecurityException>(() =>
                cds.Login(user, DataCollectorHttpTests.Hash(nonce + password), nonce, new Version(9, 20)));
            return ex.IpPbxResponseCode;
        }

        [Fact]
        public void ClearedCallerListStaysCleared()
        {
            var calls = Connected().GetCallerList(Anna);
            Assert.Equal(3, calls.Count);
            // The list comes newest first.
            Assert.True(calls[0].DateTimeUTC.DateTime > calls[1].DateTimeUTC.DateTime);

            Assert.True(Connected().ClearCallerList(Anna));
            Assert.Empty(Connected().GetCallerList(Anna));
            // Clearing the caller list leaves the two redial entries alone.
            Assert.Equal(2, Connected().GetRedialList(Anna).Count);
        }

        [Fact]
        public void WrongPasswordIsRefusedCountedAndLocksTheAccount()
        {
            var cds = Connected();
            // Four wrong passwords, with i running from 1 to 4, are only refused, and the fifth
            // also locks the account. After that even the right password gives AccountLocked, and
            // an unknown user gets the same code as a wrong password.
            for (int i = 1; i < 5; i++)
            {
                Assert.Equal(IpPbxResponseCode.AuthenticationFailed, LoginCode(cds, "anna.keller", "wrong"));
            }
            Assert.Equal(IpPbxResponseCode.AuthenticationFailedAndLocked, LoginCode(cds, "anna.keller", "wrong"));
            Assert.Equal(IpPbxResponseCode.AccountLocked, LoginCode(Connected(), "anna.keller", "Anna#2026"));
            Assert.Equal(IpPbxResponseCode.AuthenticationFailed, LoginCode(cds, "nobody", "Anna#2026"));
        }

        [Theory]
        [InlineData("pbx.example.com", "Admin#2026")]
        [InlineData("localhost", "wrong")]
        public void ConnectFailsForAnotherMachineOrWrongCredentials(string address, string password)
        {
            // Row 0 is changed before the new CDSlib connects, so it connects with these values.
            Main.ConfigData.Settings.Logins[0].ServerAddress = address;
            Main.ConfigData.Settings.Logins[0].Password = password;
            Assert.False(new CDSlib(0).Connect());
        }
    }
}
