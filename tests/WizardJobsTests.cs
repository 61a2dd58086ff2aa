/*
 * Drives the wizard's Config and WAConfigWizard's static jobs in a temp layout, against a copy of
 * the sample PBX data found through PBX_DATA_FILE. The layout has a Wizard folder for the exe and
 * www/ippbxdc for the DataCollector. The constructor resets the static ErrorOccured and makes
 * WAConfigWizard.ConfigData the same object as _config, so rows added to _config are what the
 * static jobs use. Read-back checks build a second Config on the same exe path and assign it to
 * ConfigData, so they see what reached disk, not what stayed in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IpPbx.WebAccess.Tools.Common;
using Wizard;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The wizard's jobs behind its pages, through its own classes, in a copy of the built layout and
    /// on a copy of the sample PBX data.
    /// </summary>
    public class WizardJobsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wizard-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string _dataFile;
        private readonly Config _config;

        public WizardJobsTests()
        {
            _dataFile = Path.Combine(_root, "pbx-data.xml");
            Directory.CreateDirectory(Path.Combine(_root, "Wizard"));
            // This is the folder Config takes as the DataCollector's; datacollector.config and
            // web.config are written there.
            Directory.CreateDirectory(Path.Combine(_root, "www", "ippbxdc"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx-sample.xml"), _dataFile);
            Environment.SetEnvironmentVariable("PBX_DATA_FILE", _dataFile);
            // ErrorOccured is static, so without this reset a failure left by another test would
            // show up here.
            WAConfigWizard.ErrorOccured = false;
            _config = WAConfigWizard.ConfigData = new Config(Path.Combine(_root, "Wizard", "WAConfigWizard.exe"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PBX_DATA_FILE", null);
            Directory.Delete(_root, true);
        }


        /// <summary>The row IpPbxServerForm saves for a checked server.</summary>
        private Settings.LoginsRow AddServer(string address, string internalMemNumber)
        {
            // The row goes into the wizard's DataCollector settings, which writeDCSettings saves
            // and the global config jobs read; the PBX data itself is not changed.
            var row = _config.DCSettings.Logins.NewLoginsRow();
            row.Name = "Head office";
            row.Username = "administrator";
            row.Password = "Admin#2026";
            row.ServerAddress = address;
            row.MemNumber = "+41445552290";
            // This internal number is what the global config job writes as
            // MEMUWebAccessInternalNumber.
            row.MemInternalNumber = internalMemNumber;
            row.LoadPBXPhonebook = true;
            _config.DCSettings.Logins.AddLoginsRow(row);
            return row;
        }

        private string GlobalConfigItem(string key)
        {
            // Returns the value of the item whose Key attribute matches, or null when there is
            // none; more than one match throws.
            return XDocument.Load(_dataFile).Descendants("item").Where(i => (string)i.Attribute("Key") == key).Select(i => i.Value).SingleOrDefault();
        }

        [Fact]
        public void FinishSavesThePagesSettingsWithEncryptedLoginsAndTheWizardReadsThemBack()
        {
            // With no datacollector.config present, reading first fills the default General and
            // AppDefault rows that the next lines index at 0.
            _config.readDCSettings();
            AddServer("localhost", "290");
            _config.DCSettings.Filters.Rows.Add(new object[] { "0049" });
            _config.DCSettings.Exclusions.Rows.Add(new object[] { "4144555" });
            _config.DCSettings.General[0].UseExclusions = true;
            _config.DCSettings.AppDefault[0].PostDialableDigits = 2;
            _config.DCSettings.AppDefault[0].LoadDevicePhonebook = false;

            Assert.True(_config.writeDCSettings());
            // Saving keeps the plain password in memory, while the file holds neither the username
            // nor the password in clear.
            Assert.Equal("Admin#2026", _config.DCSettings.Logins[0].Password);
            string file = File.ReadAllText(Path.Combine(_config.Directories.DataCollector, "datacollector.config"));
            Assert.DoesNotContain("administrator", file);
            Assert.DoesNotContain("Admin#2026", file);

            var read = WAConfigWizard.ConfigData = new Config(Path.Combine(_root, "Wizard", "WAConfigWizard.exe"));
            // The fresh Config decrypts the saved login back to every field that was entered.
            read.readDCSettings();
            Assert.False(WAConfigWizard.ErrorOccured);
            var login = read.DCSettings.Logins.Cast<Settings.LoginsRow>().Single();
            Assert.Equal(new[] { "Head office", "administrator", "Admin#2026", "localhost", "+41445552290", "290" },
                new[] { login.Name, login.Username, login.Password, login.ServerAddress, login.MemNumber, login.MemInternalNumber });
            Assert.Equal("0049", read.DCSettings.Filters[0].Value);
            Assert.Equal("4144555", read.DCSettings.Exclusions[0].Value);
            Assert.True(read.DCSettings.General[0].UseExclusions);
            Assert.Equal(2, read.DCSettings.AppDefault[0].PostDialableDigits);
            Assert.False(read.DCSettings.AppDefault[0].LoadDevicePhonebook);
        }

        [Fact]
        public void GlobalConfigItemsWrittenToThePbxGiveTheMemPageItsUrl()
        {
            var items = XDocument.Load(_dataFile);
            // Removes every global config item, so no web access URL is stored and GetWebAccessUrl
            // returns an empty string.
            items.Descendants("globalConfig").Elements().Remove();
            items.Save(_dataFile);
            AddServer("localhost", "290");
            Assert.Equal("", WAConfigWizard.GetWebAccessUrl());

            _config.SelectedWebAccessUrl = "http://127.0.0.1:8080/";
            Assert.True(WAConfigWizard.WriteWebAccessGlobalConfigItems());

            // The URI is the selected URL, trailing slash included, followed by
            // iwa/ippbxdc/main.svc/GetDestinationNumber?id=. GetWebAccessUrl then reads back only
            // scheme, host and port.
            Assert.Equal("http://127.0.0.1:8080/iwa/ippbxdc/main.svc/GetDestinationNumber?id=", GlobalConfigItem("DestinationNumberURI"));
            Assert.Equal("290", GlobalConfigItem("MEMUWebAccessInternalNumber"));
            Assert.Equal("http://127.0.0.1:8080", WAConfigWizard.GetWebAccessUrl());
        }

        [Fact]
        public void ServerLoginIsCheckedForPasswordAndAdministratorRole()
        {
            // The administrator gets user id 1 and the admin role, and a wrong password yields
            // null rather than an exception. The other user, addressed by machine name, is
            // authenticated without the admin role.
            var admin = new CDSlib("administrator", "Admin#2026", "localhost").GetUserInfo();
            Assert.True(admin.IsAuthenticated && admin.IsAdmin);
            Assert.Equal(1, admin.UserId);

            Assert.Null(new CDSlib("administrator", "wrong", "localhost").GetUserInfo());

            var user = new CDSlib("anna.keller", "Anna#2026", Environment.MachineName).GetUserInfo();
            Assert.True(user.IsAuthenticated);
            Assert.False(user.IsAdmin);
        }

        [Fact]
        public void MemNumberMustBeAPublicNumberOfTheMemUser()
        {
            var cds = new CDSlib("administrator", "Admin#2026", "127.0.0.1");
            string internalNumber;

            // Only the + form of the MEM user's public number passes and returns its internal
            // number. Another public number fails with an empty internal number, and so do the
            // same digits without +.
            Assert.True(cds.ValidateMemNumber("+41445552290", out internalNumber));
            Assert.Equal("290", internalNumber);
            Assert.False(cds.ValidateMemNumber("+41445552201", out internalNumber));
            Assert.Equal("", internalNumber);
            Assert.False(cds.ValidateMemNumber("41445552290", out internalNumber));
        }

        [Fact]
        public void TraceLevelsOfBothProgramsAreWrittenAndReadBack()
        {
            File.Copy(Repository.PathOf("002_IpPbx", "web.config"), Path.Combine(_config.Directories.DataCollector, "web.config"));
            // The trace switches of both programs live in their config files, copied here from the
            // repository and the build output.
            File.Copy(Repository.PathOf("build", "Wizard", "WAConfigWizard.exe.config"), Path.Combine(_config.Directories.ConfigWizard, "WAConfigWizard.exe.config"));
            Assert.True(_config.readDataCollectorTraceSettings() && _config.readConfigWizardTraceSettings());

            // Single throws unless exactly one flag has that name.
            _config.TraceSettings.DataCollectorFlags.Single(f => f.Name == "DataWorker").Value = 4;
            _config.TraceSettings.ConfigWizardFlags.Single(f => f.Name == "CDSlib").Value = 3;
            Assert.True(_config.writeDataCollectorTraceSettings() && _config.writeConfigWizardTraceSettings());

            var read = WAConfigWizard.ConfigData = new Config(Path.Combine(_root, "Wizard", "WAConfigWizard.exe"));
            Assert.True(read.readDataCollectorTraceSettings() && read.readConfigWizardTraceSettings());
            Assert.Equal("4", read.TraceSettings.GetDCFlagValue("DataWorker"));
            // Flags that were not changed keep the value 2 from the copied files, and all values
            // come back as strings.
            Assert.Equal("2", read.TraceSettings.GetDCFlagValue("Main"));
            Assert.Equal(new[] { "2", "2", "3" }, new[] { "Main", "Config", "CDSlib" }.Select(read.TraceSettings.GetCWFlagValue));
        }

        [Fact]
        public void EmptyCredentialsAndAnotherMachineFailTheLogin()
        {
            // Empty credentials, or an address other than this machine, give null.
            Assert.Null(new CDSlib("", "", "localhost").GetUserInfo());
            Assert.Null(new CDSlib("administrator", "Admin#2026", "pbx.example.com").GetUserInfo());

            AddServer("pbx.example.com", "290");
            _config.SelectedWebAccessUrl = "http://127.0.0.1:8080";
            // With the server row pointing elsewhere, GetWebAccessUrl is empty and writing the
            // items throws. The sample data's DestinationNumberURI for localhost stays in place.
            Assert.Equal("", WAConfigWizard.GetWebAccessUrl());
            Assert.ThrowsAny<Exception>(() => WAConfigWizard.WriteWebAccessGlobalConfigItems());
            Assert.Equal("http://localhost/iwa/ippbxdc/main.svc/GetDestinationNumber?id=", GlobalConfigItem("DestinationNumberURI"));
        }

        [Fact]
        public void MissingConfigFilesFailTheTraceSettingsAndTheSave()
        {
            // No web.config or exe.config was copied into this layout, so both calls fail and set
            // ErrorOccured.
            Assert.False(_config.readDataCollectorTraceSettings());
            Assert.False(_config.writeConfigWizardTraceSettings());
            Assert.True(WAConfigWizard.ErrorOccured);

            WAConfigWizard.ErrorOccured = false;
            // The folder is empty at this point, so a non-recursive delete succeeds; saving then
            // fails for want of its folder.
            Directory.Delete(_config.Directories.DataCollector);
            Assert.False(_config.writeDCSettings());
            Assert.True(WAConfigWizard.ErrorOccured);
        }
    }
}
