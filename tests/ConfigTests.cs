/*
 * Tests how Config reads the settings the wizard leaves in a folder. Each test gets a fresh temp
 * folder holding a web.config with three OEM application settings. The test writes
 * datacollector.config through the typed Settings dataset, then calls Config.Read on that folder.
 * It checks the values read back, the defaults put in for missing or out-of-range values, and the
 * cases where Read returns false. xUnit builds a new instance for each test and disposes it
 * afterwards, so no test sees another's files.
 */
using System;
using System.IO;
using IpPbx.WebAccess.DataCollector.Core;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;
using Xunit;

namespace Tests
{
    public class ConfigTests : IDisposable
    {
        // The key the wizard stores the logins with; Core/Config reads them with the same one.
        private const string LoginKey = "<encryption-key>";
        /// <summary>
        /// The Guid in "N" format keeps the folder name unique for each test instance.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ConfigTests" + Guid.NewGuid().ToString("N"));

        public ConfigTests()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "web.config"),
                "<configuration><applicationSettings><SWConfigDataSharedLib.Properties.Settings>" +
                "<setting name=\"OemLanguage\"><value>de-CH</value></setting>" +
                "<setting name=\"OemType\"><value>Velvodex</value></setting>" +
                "<setting name=\"OemProduct\"><value>IpPbx</value></setting>" +
                "</SWConfigDataSharedLib.Properties.Settings></applicationSettings></configuration>");
        }

        /// <summary>
        /// Deletes recursively, so the files the tests wrote go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        // Writes datacollector.config the way the wizard does: default rows, logins encrypted with key.
        private void WriteConfig(string key, bool phonebookServer, Action<Settings> change = null)
        {
            var settings = new Settings();
            // Each table gets one row holding the dataset's column defaults, which the change
            // callback may later overwrite or null.
            settings.General.AddGeneralRow(settings.General.NewGeneralRow());
            settings.AppDefault.AddAppDefaultRow(settings.AppDefault.NewAppDefaultRow());
            foreach (var name in new[] { "first", "second" })
            {
                var login = settings.Logins.NewLoginsRow();
                login.Name = name;
                login.Username = IpPbxUtilities.EncryptString("administrator", key);
                login.Password = IpPbxUtilities.EncryptString("Admin#2026", key);
                login.ServerAddress = "localhost";
                login.MemNumber = "+41 44 000 00 00";
                // With phonebookServer true, only the login at index 1 is flagged, which is why
                // GetPBXPhonebookServerId is expected to give 1.
                login.LoadPBXPhonebook = phonebookServer && name == "second";
                settings.Logins.AddLoginsRow(login);
            }
            // Runs after the default rows and logins exist, so a callback can edit them before
            // they reach the file.
            change?.Invoke(settings);
            settings.WriteXml(Path.Combine(_dir, "datacollector.config"));
        }

        [Fact]
        public void ReadsTheSettingsTheWizardWrote()
        {
            // Rows.Add with an object array fills the columns in order, so "0041" becomes the
            // filter row's Value.
            WriteConfig(LoginKey, true, s => s.Filters.Rows.Add(new object[] { "0041" }));
            var config = new Config();

            Assert.True(config.Read(_dir));
            // Plain text coming back proves that Read decrypted the logins with the same key.
            Assert.Equal("administrator", config.Settings.Logins[1].Username);
            Assert.Equal("Admin#2026", config.Settings.Logins[1].Password);
            Assert.Equal(2, config.IpPbxServerList.Count);
            Assert.Equal("second", config.IpPbxServerList[1].Name);
            Assert.Equal("localhost", config.IpPbxServerList[1].Address);
            // The test never writes this version, so the value comes from Config.
            Assert.Equal("9.20.0.0", config.IpPbxServerList[1].DataCollectorVersion);
            Assert.Equal(1, config.GetPBXPhonebookServerId());
            Assert.Equal("0041", config.Settings.Filters[0].Value);
            Assert.Equal(new[] { "de-CH", "Velvodex", "IpPbx" }, new[] { config.OemLanguage, config.OemType, config.OemProduct });
        }

        [Fact]
        public void MissingOrOutOfRangeValuesAreReplaced()
        {
            WriteConfig(LoginKey, true, s =>
            {
                // DBNull makes both values missing in the file; the asserts below expect 15000 for
                // the timeout and "en-gb" for the language.
                s.General[0][s.General.DefaultLanguageColumn] = DBNull.Value;
                s.AppDefault[0][s.AppDefault.ContactsTimeoutColumn] = DBNull.Value;
                // 50 is not kept: Read replaces it with 200.
                s.AppDefault[0].ContactsLimit = 50;
            });
            var config = new Config();
            Assert.True(config.Read(_dir));
            Assert.Equal("en-gb", config.Settings.General[0].DefaultLanguage);
            Assert.Equal(15000, config.Settings.AppDefault[0].ContactsTimeout);
            Assert.Equal(200, config.Settings.AppDefault[0].ContactsLimit);

            // An unknown culture name is replaced with "en-gb" just as a missing one is.
            WriteConfig(LoginKey, true, s => s.General[0].DefaultLanguage = "xx-yy");
            config = new Config();
            Assert.True(config.Read(_dir));
            Assert.Equal("en-gb", config.Settings.General[0].DefaultLanguage);
        }

        [Fact]
        public void ReadFailsOnForeignKeyOrMissingFiles()
        {
            // Only web.config exists yet, so Read has no datacollector.config to load.
            var config = new Config();
            Assert.False(config.Read(_dir));

            // Logins encrypted with a different key make Read return false.
            WriteConfig("another key", true);
            Assert.False(new Config().Read(_dir));

            WriteConfig(LoginKey, false);
            // A valid datacollector.config without web.config still fails.
            File.Delete(Path.Combine(_dir, "web.config"));
            config = new Config();
            Assert.False(config.Read(_dir));
            // After this failed Read, with no login flagged for the phonebook, the call throws
            // WABaseException rather than returning an index.
            Assert.Throws<WABaseException>(() => config.GetPBXPhonebookServerId());
        }
    }
}
