/*
 * Replays the wizard's start in a temp copy of the built layout. It builds a Config from the exe
 * path, calls the private ReadAppConfig by reflection, then calls readDCSettings only if no error
 * was flagged. The constructor copies the built exe.config beside the exe and resets the static
 * ErrorOccured. Each test adds or removes files before calling Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Wizard;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The wizard's start (WAConfigWizard.Main before its first form): the install folders from the
    /// exe path, its own exe.config, then datacollector.config, in a copy of the built layout.
    /// </summary>
    public class WizardStartTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid().ToString("N"));
        private readonly string _exe;
        private readonly string _app;

        public WizardStartTests()
        {
            _exe = Path.Combine(_root, "Wizard", "WAConfigWizard.exe");
            _app = Path.Combine(_root, "www", "ippbxdc");
            Directory.CreateDirectory(Path.GetDirectoryName(_exe));
            Directory.CreateDirectory(_app);
            // The .NET app config name is the exe path plus .config.
            File.Copy(Repository.PathOf("build", "Wizard", "WAConfigWizard.exe.config"), _exe + ".config");
            WAConfigWizard.ErrorOccured = false;
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }


        /// <summary>What Main does without arguments, up to the forms.</summary>
        private Config Start()
        {
            WAConfigWizard.ConfigData = new Config(_exe);
            // ReadAppConfig is private and static, so it is invoked by reflection with no target
            // and no arguments.
            typeof(WAConfigWizard).GetMethod("ReadAppConfig", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // As in Main, the DataCollector settings are not read once the exe.config step has
            // failed.
            if (!WAConfigWizard.ErrorOccured)
            {
                WAConfigWizard.ConfigData.readDCSettings();
            }
            return WAConfigWizard.ConfigData;
        }

        [Fact]
        public void StartReadsTheLayoutTheExeConfigAndTheDataCollectorSettings()
        {
            File.Copy(Repository.PathOf("002_IpPbx", "datacollector.config"), Path.Combine(_app, "datacollector.config"));
            var config = Start();

            Assert.False(WAConfigWizard.ErrorOccured);
            // Every folder follows from the exe path. Its folder is ConfigWizard, the parent is
            // Root, Root/www is WebPath and www/ippbxdc is the DataCollector's.
            Assert.Equal(Path.GetDirectoryName(_exe), config.Directories.ConfigWizard);
            Assert.Equal(_root, config.Directories.Root);
            Assert.Equal(Path.Combine(_root, "www"), config.Directories.WebPath);
            Assert.Equal(_app, config.Directories.DataCollector);
            // Language, OemType and OemProduct come from the copied exe.config.
            Assert.Equal(new[] { "en-US", "Velvodex", "WebAccess" }, new[] { config.Language, config.OemType, config.OemProduct });
            Assert.False(config.EnableSoap);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvodex", "Traces"), config.Directories.Logs);
            var login = config.DCSettings.Logins.Cast<IpPbx.WebAccess.Tools.Common.Settings.LoginsRow>().Single();
            // The one saved login is read with its plain username, password and address.
            Assert.Equal(new[] { "administrator", "Admin#2026", "localhost" }, new[] { login.Username, login.Password, login.ServerAddress });
            Assert.True(config.IsLoadPBXPhonebookEnabled());
        }

        [Fact]
        public void MissingDataCollectorSettingsStartWithDefaults()
        {
            var config = Start();

            Assert.False(WAConfigWizard.ErrorOccured);
            // Without datacollector.config, reading leaves no login, one General row with WebPath
            // set to root/www and one AppDefault row. It creates no file.
            Assert.Equal(0, config.DCSettings.Logins.Count);
            Assert.Equal(Path.Combine(_root, "www"), config.DCSettings.General[0].WebPath);
            Assert.Equal(1, config.DCSettings.AppDefault.Count);
            Assert.False(config.IsLoadPBXPhonebookEnabled());
            Assert.False(File.Exists(Path.Combine(_app, "datacollector.config")));
        }

        [Fact]
        public void MissingExeConfigStopsTheStart()
        {
            File.Delete(_exe + ".config");
            Start();

            // Without exe.config ErrorOccured is set, so Start skips the DataCollector settings.
            Assert.True(WAConfigWizard.ErrorOccured);
        }

        [Fact]
        public void DebugStartKeepsTheDataCollectorSettingsBesideTheExe()
        {
            // The second argument, true, keeps DataCollector and Logs in the exe's own folder,
            // while WebPath is still derived from the root.
            var directories = new Config(_exe, true).Directories;

            Assert.Equal(Path.GetDirectoryName(_exe), directories.DataCollector);
            Assert.Equal(Path.GetDirectoryName(_exe), directories.Logs);
            Assert.Equal(Path.Combine(_root, "www"), directories.WebPath);
        }

        [Fact]
        public void TracingStartReadsTheSwitchesOfBothPrograms()
        {
            File.Copy(Repository.PathOf("002_IpPbx", "web.config"), Path.Combine(_app, "web.config"));
            var config = WAConfigWizard.ConfigData = new Config(_exe);

            // The web.config copied here and the exe.config from the constructor are enough for
            // both reads. DataWorker comes back at 2, and the wizard's switches are Main, Config
            // and CDSlib in that order.
            Assert.True(config.readDataCollectorTraceSettings());
            Assert.True(config.readConfigWizardTraceSettings());
            Assert.Contains(config.TraceSettings.DataCollectorFlags, flag => flag.Name == "DataWorker" && flag.Value == 2);
            Assert.Equal(new[] { "Main", "Config", "CDSlib" }, config.TraceSettings.ConfigWizardFlags.Select(flag => flag.Name));
        }
    }
}
