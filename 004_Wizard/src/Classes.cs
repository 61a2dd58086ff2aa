/*
 * Holds the wizard's working configuration and moves it between memory and files on disk. Config
 * keeps the DataCollector settings from datacollector.config, decrypting login names and passwords
 * on read and encrypting them only while writing. It also reads and writes the trace switch levels
 * in the DataCollector web.config and the wizard's own exe.config. File locations are taken from
 * WAConfigWizard.ConfigData.Directories, and errors are traced, flagged through
 * WAConfigWizard.ErrorOccured and reported as false. Directories derives all paths from the
 * application path, UserInfo carries the login state used by CDSlib, and TraceSettings with
 * TraceFlag keeps switch levels by name, falling back to "2" for unknown names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using IpPbx.WebAccess.Tools.Common;

using SWConfigDataSharedLib.Tracing;

namespace Wizard
{
    /// <summary>
    /// Central state object for the wizard. The read methods fill DCSettings and TraceSettings, the
    /// UI changes them, and the write methods put them back into the same files.
    /// </summary>
    public class Config
    {
        #region ++++ Accessors ++++
        /// <summary>
        /// The constructor does not set these three or Language, so they are null until assigned
        /// elsewhere.
        /// </summary>
        public string OemType { get; set; }
        public string OemProduct { get; set; }
        public string RegistryKey { get; set; }

        public string Language { get; set; }
        public string SelectedIISWebsite { get; set; }
        public string SelectedWebAccessUrl { get; set; }
        public string IpPbxWebAccessUrl { get; set; }
        public bool EventLog { get; set; }
        public bool EventLogCategory { get; set; }
        public bool IsIISConfigured { get; set; }
        public bool EnableSoap { get; set; }

        /// <summary>
        /// Login, general, app-default, filter and exclusion tables loaded by readDCSettings. While
        /// in memory, login usernames and passwords are held decrypted.
        /// </summary>
        public Settings DCSettings { get; set; }
        public Directories Directories { get; set; }
        public TraceSettings TraceSettings { get; set; }
        #endregion

        public MachineInfo MachineInfo { get; set; }

        static private STraceInfo _log = new STraceInfo(new TraceSwitch("Config", "Config", "2"), typeof(Config), true);
        /// <summary>
        /// Key passed to every EncryptString and DecryptString call on login usernames and
        /// passwords. Reading and writing must use the same key, or stored logins no longer
        /// decrypt.
        /// </summary>
        private const string magicString = "<encryption-key>";

        public Config(string appPath) : this(appPath, false)
        {
        }

        /// <summary>
        /// Sets the string properties to empty and the flags to false, then derives all paths from
        /// appPath through Directories.
        /// </summary>
        public Config(string appPath, bool isDebugMode)
        {
            this.SelectedIISWebsite = String.Empty;
            this.SelectedWebAccessUrl = String.Empty;
            this.IpPbxWebAccessUrl = String.Empty;
            this.IsIISConfigured = false;
            this.EnableSoap = false;

            this.Directories = new Directories(appPath, isDebugMode);
            this.DCSettings = new Settings();
            this.TraceSettings = new TraceSettings();
            this.MachineInfo = new MachineInfo();
        }

        /// <summary>
        /// Loads datacollector.config and decrypts the login columns. A file that fails to load or
        /// decrypt is renamed aside and the user is told. When no usable file remains, defaults are
        /// built so that General and AppDefault each hold one row, which WriteConfigToLog relies
        /// on.
        /// </summary>
        public void readDCSettings()
        {
            _log.TraceInfo("readDCSettings", "Reading DataCollector Configuration...");
            try
            {
                // The path comes from the global WAConfigWizard.ConfigData rather than
                // this.Directories, so that static must already be set before this runs.
                string xmlPath = Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "datacollector.config");

                if (File.Exists(xmlPath))
                {
                    try
                    {
                        this.DCSettings.ReadXml(xmlPath);
                        // Each login row is decrypted in place. A value that fails to decrypt
                        // sends the whole file to the corrupt-file branch below.
                        for (int i = 0; i < this.DCSettings.Logins.Rows.Count; i++)
                        {
                            this.DCSettings.Logins[i].Username = IpPbxUtilities.DecryptString(this.DCSettings.Logins[i].Username, magicString);
                            this.DCSettings.Logins[i].Password = IpPbxUtilities.DecryptString(this.DCSettings.Logins[i].Password, magicString);
                        }

                        this.WriteConfigToLog();
                    }
                    catch (Exception exp)
                    {
                        _log.TraceException(exp, true);
                        _log.TraceError("readDCSettings", "datacollector.config seems to be corrupt. Renaming old file and creating new one.");
                        // The file is renamed to datacollector<unix timestamp>.config.corrupt,
                        // which keeps its contents and lets the existence check below take the
                        // defaults path.
                        File.Move(xmlPath, Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "datacollector" + IpPbxUtilities.GetUnixTimestamp(DateTime.Now).ToString() + ".config.corrupt"));
                        MessageBox.Show(WAConfigWizard.GetLanguageString("MSG_DATACOLLECTOR_CONFIG_CORRUPT"), WAConfigWizard.GetLanguageString("MSG_TITLE_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                // Checked again on purpose: this is true both when no file existed and when a
                // corrupt one was just renamed.
                if (!File.Exists(Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "datacollector.config")))
                {
                    _log.TraceWarning("readDCSettings", "DataCollector Configuration file not found -> Using default values");
                    // Clears any rows half-loaded from a corrupt file before the defaults are
                    // added.
                    this.DCSettings.Clear();

                    // The web path is the only value set here. The other General columns keep
                    // whatever defaults the table defines.
                    Settings.GeneralRow general = this.DCSettings.General.NewGeneralRow();
                    general.WebPath = this.Directories.WebPath;
                    general.HelpLink = "";
                    this.DCSettings.General.AddGeneralRow(general);

                    Settings.AppDefaultRow appDefaults = this.DCSettings.AppDefault.NewAppDefaultRow();
                    this.DCSettings.AppDefault.AddAppDefaultRow(appDefaults);

                    this.WriteConfigToLog();
                }
            }
            catch (System.Data.ConstraintException exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceError("readDCSettings", "DataCollector Configuration could not be loaded");
            }
            catch (Exception exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceError("readDCSettings", "DataCollector Configuration could not be loaded");
            }
        }

        /// <summary>
        /// Saves DCSettings to datacollector.config with login usernames and passwords encrypted in
        /// the file, then decrypts them again so the in-memory rows stay readable. If WriteXml
        /// throws, the catch is reached while the rows are still encrypted.
        /// </summary>
        public bool writeDCSettings()
        {
            try
            {
                // Logged before encryption, so the verbose trace shows the plain usernames.
                this.WriteConfigToLog();

                for (int i = 0; i < this.DCSettings.Logins.Rows.Count; i++)
                {
                    this.DCSettings.Logins[i].Username = IpPbxUtilities.EncryptString(this.DCSettings.Logins[i].Username, magicString);
                    this.DCSettings.Logins[i].Password = IpPbxUtilities.EncryptString(this.DCSettings.Logins[i].Password, magicString);
                }

                this.DCSettings.WriteXml(Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "datacollector.config"));

                // Reverses the encryption above so the UI keeps working with plain values after
                // saving.
                for (int i = 0; i < this.DCSettings.Logins.Rows.Count; i++)
                {
                    this.DCSettings.Logins[i].Username = IpPbxUtilities.DecryptString(this.DCSettings.Logins[i].Username, magicString);
                    this.DCSettings.Logins[i].Password = IpPbxUtilities.DecryptString(this.DCSettings.Logins[i].Password, magicString);
                }

                return true;
            }
            catch (Exception exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceInfo("writeDCSettings", "DataCollector Configuration could not be written!");
            }

            return false;
        }

        /// <summary>
        /// Appends one TraceFlag per switch in the DataCollector web.config to
        /// TraceSettings.DataCollectorFlags. The list is not cleared first, so a second call adds
        /// duplicates, and GetDCFlagValue then uses the earliest one.
        /// </summary>
        public bool readDataCollectorTraceSettings()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities referenced by
            // the file.
            doc.XmlResolver = null;
            try
            {
                string xmlPath = Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "web.config");
                if (!File.Exists(xmlPath))
                {
                    WAConfigWizard.ErrorOccured = true;
                    _log.TraceError("readDCTraceSettings", "DataCollector Web.config is missing! Trace Settings could not be loaded!");
                    return false;
                }

                doc.Load(xmlPath);
                // If the switches element is missing, root is null and the next line throws, which
                // the catch turns into a false result.
                XmlNode root = doc.SelectSingleNode(@"/configuration/system.diagnostics/switches");
                XmlNodeList nodes = root.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    // Comment and text nodes have no attribute collection, so only elements are
                    // read.
                    if (node.Attributes != null)
                    {
                        // Attributes are read by position, so each switch must list its name first
                        // and a numeric value second. A non-numeric value makes int.Parse throw,
                        // and the flags added so far stay in the list.
                        this.TraceSettings.DataCollectorFlags.Add(new TraceFlag(node.Attributes[0].Value.ToString(), int.Parse(node.Attributes[1].Value)));
                    }
                }

                root = null;
                nodes = null;
                return true;
            }
            catch (Exception exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceError("readDCTraceSettings", "Trace Settings could not be loaded!");
            }
            finally
            {
                doc = null;
            }
            return false;
        }

        /// <summary>
        /// Rewrites the value attribute of every add element under switches in the DataCollector
        /// web.config from TraceSettings, then saves the file. It needs
        /// readDataCollectorTraceSettings to have run first, or every switch is written as "2".
        /// </summary>
        public bool writeDataCollectorTraceSettings()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                string xmlPath = Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "web.config");
                if (!File.Exists(xmlPath))
                {
                    WAConfigWizard.ErrorOccured = true;
                    _log.TraceError("writeDCTraceSettings", "DataCollector Web.config is missing! Trace Settings could not be saved!");
                    return false;
                }

                doc.Load(xmlPath);
                XmlNode root = doc.SelectSingleNode(@"/configuration/system.diagnostics/switches");
                XmlNodeList nodes = root.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    if (node.Name == "add")
                    {
                        // For example, a switch whose name is not in DataCollectorFlags is written
                        // as "2" by the GetDCFlagValue fallback.
                        node.Attributes["value"].Value = this.TraceSettings.GetDCFlagValue(node.Attributes["name"].Value);
                    }
                }
                root = null;
                nodes = null;
                // Saves over the same file that was loaded. Elements other than the switch values
                // are written back as loaded.
                doc.Save(xmlPath);

                return true;
            }
            catch (Exception exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceError("writeDCTraceSettings", "DataCollector Trace Settings could not be saved!");
            }
            finally
            {
                doc = null;
            }
            return false;
        }

        /// <summary>
        /// Same as readDataCollectorTraceSettings, but for the wizard's own
        /// WAConfigWizard.exe.config, filling ConfigWizardFlags. Repeated calls also append
        /// duplicates here.
        /// </summary>
        public bool readConfigWizardTraceSettings()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                string xmlPath = Path.Combine(WAConfigWizard.ConfigData.Directories.ConfigWizard, "WAConfigWizard.exe.config");
                if (!File.Exists(xmlPath))
                {
                    WAConfigWizard.ErrorOccured = true;
                    _log.TraceError("readCWTraceSettings", "WAConfigWizard.exe.config file is missing! Trace Settings could not be loaded!");
                    return false;
                }

                doc.Load(xmlPath);
                XmlNode root = doc.SelectSingleNode(@"/configuration/system.diagnostics/switches");
                XmlNodeList nodes = root.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    if (node.Attributes != null)
                    {
                        this.TraceSettings.ConfigWizardFlags.Add(new TraceFlag(node.Attributes[0].Value.ToString(), int.Parse(node.Attributes[1].Value)));
                    }
                }

                root = null;
                nodes = null;
                return true;
            }
            catch (Exception exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceError("readCWTraceSettings", "Trace Settings could not be loaded!");
            }
            finally { doc = null; }

            return false;
        }

        /// <summary>
        /// Same as writeDataCollectorTraceSettings, but for WAConfigWizard.exe.config, using
        /// GetCWFlagValue. Any name not in ConfigWizardFlags is written as "2".
        /// </summary>
        public bool writeConfigWizardTraceSettings()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                string xmlPath = Path.Combine(WAConfigWizard.ConfigData.Directories.ConfigWizard, "WAConfigWizard.exe.config");
                if (!File.Exists(xmlPath))
                {
                    WAConfigWizard.ErrorOccured = true;
                    _log.TraceError("writeCWTraceSettings", "WAConfigWizard.exe.config file is missing! Trace Settings could not be saved!");
                    return false;
                }

                doc.Load(xmlPath);
                XmlNode root = doc.SelectSingleNode(@"/configuration/system.diagnostics/switches");
                XmlNodeList nodes = root.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    if (node.Name == "add")
                    {
                        node.Attributes["value"].Value = this.TraceSettings.GetCWFlagValue(node.Attributes["name"].Value);
                    }
                }
                root = null;
                nodes = null;
                doc.Save(xmlPath);
                return true;
            }
            catch (Exception exp)
            {
                WAConfigWizard.ErrorOccured = true;
                _log.TraceException(exp, true);
                _log.TraceError("writeCWTraceSettings", "ConfigWizard Trace Settings could not be saved!");
            }
            finally
            {
                doc = null;
            }
            return false;
        }

        /// <summary>
        /// Writes every DCSettings value into the trace as one block. Login usernames appear, and
        /// passwords are not included.
        /// </summary>
        public void WriteConfigToLog()
        {
            // Returns at once unless the switch is at verbose level, so normal runs never build
            // the string.
            if (!_log.TraceSwitch.TraceVerbose) { return; }
            
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("\r\n----------------------------------------------");
            sb.AppendLine("GENERAL");
            sb.AppendLine("----------------------------------------------");
            // Reads General[0] and AppDefault[0] directly. Both tables must therefore hold at
            // least one row, as readDCSettings ensures, or indexing throws.
            sb.AppendFormat("ConnectionRetryTimeout: {0}", this.DCSettings.General[0].ConnectionRetryTimeout).AppendLine();
            sb.AppendFormat("DefaultLanguage: {0}", this.DCSettings.General[0].DefaultLanguage).AppendLine();
            sb.AppendFormat("DestinationNumberTimeout: {0}", this.DCSettings.General[0].DestinationNumberTimeout).AppendLine();
            sb.AppendFormat("HelpLink: {0}", this.DCSettings.General[0].HelpLink).AppendLine();
            sb.AppendFormat("LoadPictures: {0}", this.DCSettings.General[0].LoadPictures).AppendLine();
            sb.AppendFormat("PBXPhonebookReloadTime: {0}", this.DCSettings.General[0].PBXPhonebookReloadTime).AppendLine();
            sb.AppendFormat("PicturesReloadTime: {0}", this.DCSettings.General[0].PicturesReloadTime).AppendLine();
            sb.AppendFormat("ShowDescriptions: {0}", this.DCSettings.General[0].ShowDescriptions).AppendLine();
            sb.AppendFormat("ShowUserFwdNumber: {0}", this.DCSettings.General[0].ShowUserFwdNumber).AppendLine();
            sb.AppendFormat("UseExclusions: {0}", this.DCSettings.General[0].UseExclusions).AppendLine();
            sb.AppendFormat("UseFiltersForCallerLists: {0}", this.DCSettings.General[0].UseFiltersForCallerLists).AppendLine();
            sb.AppendFormat("UseFiltersForPBXPhonebook: {0}", this.DCSettings.General[0].UseFiltersForPBXPhonebook).AppendLine();
            sb.AppendFormat("UseFiltersForRedialLists: {0}", this.DCSettings.General[0].UseFiltersForRedialLists).AppendLine();
            sb.AppendFormat("UseLongDateTimeFormat: {0}", this.DCSettings.General[0].UseLongDateTimeFormat).AppendLine();
            sb.AppendFormat("WebPath: {0}", this.DCSettings.General[0].WebPath).AppendLine();
            sb.AppendLine("----------------------------------------------");
            sb.AppendLine("MOBILE APPLICATION DEFAULTS");
            sb.AppendLine("----------------------------------------------");
            sb.AppendFormat("AddUsers: {0}", this.DCSettings.AppDefault[0].AddUsers).AppendLine();
            sb.AppendFormat("AddGroups: {0}", this.DCSettings.AppDefault[0].AddGroups).AppendLine();
            sb.AppendFormat("AddGlobalPhonebook: {0}", this.DCSettings.AppDefault[0].AddGlobalPhonebook).AppendLine();
            sb.AppendFormat("AddPersonalPhonebook: {0}", this.DCSettings.AppDefault[0].AddPersonalPhonebook).AppendLine();
            sb.AppendFormat("ContactsTimeout: {0}", this.DCSettings.AppDefault[0].ContactsTimeout).AppendLine();
            sb.AppendFormat("ContactsLimit: {0}", this.DCSettings.AppDefault[0].ContactsLimit).AppendLine();
            sb.AppendFormat("LoadOfficePhonebook: {0}", this.DCSettings.AppDefault[0].LoadOfficePhonebook).AppendLine();
            sb.AppendFormat("LoadDevicePhonebook: {0}", this.DCSettings.AppDefault[0].LoadDevicePhonebook).AppendLine();
            sb.AppendFormat("LoadCallJournal: {0}", this.DCSettings.AppDefault[0].LoadCallJournal).AppendLine();
            sb.AppendFormat("PostDialableDigits: {0}", this.DCSettings.AppDefault[0].PostDialableDigits).AppendLine();
            sb.AppendFormat("UseFastDialup: {0}", this.DCSettings.AppDefault[0].UseFastDialup).AppendLine();
            
            // Logins, filters and exclusions are optional sections, printed only when their tables
            // have rows.
            if (this.DCSettings.Logins.Rows.Count > 0)
            {
                sb.AppendLine("----------------------------------------------");
                sb.AppendLine("LOGINS");
                sb.AppendLine("----------------------------------------------");
                for(int i = 0; i < this.DCSettings.Logins.Rows.Count; i++)
                {
                    sb.AppendFormat("Name: {0}", this.DCSettings.Logins[i].Name).AppendLine();
                    sb.AppendFormat("Username: {0}", this.DCSettings.Logins[i].Username).AppendLine();
                    sb.AppendFormat("ServerAddress: {0}", this.DCSettings.Logins[i].ServerAddress).AppendLine();
                    sb.AppendFormat("LoadPBXPhonebook: {0}", this.DCSettings.Logins[i].LoadPBXPhonebook).AppendLine();
                    sb.AppendFormat("MemPublicNumber: {0}", this.DCSettings.Logins[i].MemNumber).AppendLine();
                    sb.AppendFormat("MemInternalNumber: {0}", this.DCSettings.Logins[i].MemInternalNumber).AppendLine();
                }
            }

            if (this.DCSettings.Filters.Rows.Count > 0)
            {
                sb.AppendLine("----------------------------------------------");
                sb.AppendLine("FILTERS");
                sb.AppendLine("----------------------------------------------");
                for (int i = 0; i < this.DCSettings.Filters.Rows.Count; i++)
                {
                    sb.AppendFormat("'{0}'", this.DCSettings.Filters[i].Value).AppendLine();
                }
            }

            if (this.DCSettings.Exclusions.Rows.Count > 0)
            {
                sb.AppendLine("----------------------------------------------");
                sb.AppendLine("EXCLUSIONS");
                sb.AppendLine("----------------------------------------------");
                for (int i = 0; i < this.DCSettings.Exclusions.Rows.Count; i++)
                {
                    sb.AppendFormat("'{0}'", this.DCSettings.Exclusions[i].Value).AppendLine();
                }
            }

            sb.AppendLine("----------------------------------------------");
            _log.TraceVerbose("Config", sb.ToString());
        }

        /// <summary>
        /// True if at least one login row has LoadPBXPhonebook set. With no logins it returns
        /// false.
        /// </summary>
        public bool IsLoadPBXPhonebookEnabled()
        {
            foreach (Settings.LoginsRow row in this.DCSettings.Logins)
            {
                if (row.LoadPBXPhonebook) { return true; }
            }
            
            return false;
        }
    }

    /// <summary>
    /// Derives every wizard path from the application path. For example, appPath
    /// "C:\App\Wizard\WAConfigWizard.exe" gives ConfigWizard "C:\App\Wizard", Root "C:\App",
    /// WebPath "C:\App\www" and DataCollector "C:\App\www\ippbxdc".
    /// </summary>
    public class Directories
    {
        public string Root { get; set; }
        public string ConfigWizard { get; set; }
        public string Logs { get; set; }
        public string DataCollector { get; set; }
        public string WebPath { get; set; }

        public Directories(string appPath, bool isDebugMode)
        {
            this.ConfigWizard = appPath;

            // appPath must lie at least two folders deep. Otherwise Root is null and Path.Combine
            // throws.
            this.ConfigWizard = Path.GetDirectoryName(this.ConfigWizard);

            this.Root = Path.GetDirectoryName(this.ConfigWizard);
            this.Logs = String.Empty;

            this.WebPath = Path.Combine(Root, "www");
            this.DataCollector = Path.Combine(Root, "www", "ippbxdc");

            // In debug mode, logs and the DataCollector files live next to the wizard. Outside
            // debug mode Logs stays empty.
            if (isDebugMode)
            {
                this.Logs = ConfigWizard;
                this.DataCollector = ConfigWizard;
            }
        }
    }

    /// <summary>
    /// Login state shared with CDSlib. Credentials and server start empty, and the rest is filled
    /// in by CDSlib.GetUserInfo after a successful server call.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Username Property
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password Property
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// UserId Property
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// IsAuthenticated Property
        /// </summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// IsAdmin Property
        /// </summary>
        public bool IsAdmin { get; set; }

        /// <summary>
        /// ServerAddress Property
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public UserInfo()
        {
            // -1 marks a user ID that has not been resolved yet. GetUserInfo replaces it with the
            // server's value.
            this.UserId = -1;
            this.IsAuthenticated = false;
            this.IsAdmin = false;
            this.Username = string.Empty;
            this.Password = string.Empty;
            this.ServerAddress = string.Empty;
        }
    }

    /// <summary>
    /// Switch levels read from the two config files, kept as separate lists so the same switch name
    /// can have a different level in each file.
    /// </summary>
    public class TraceSettings
    {
        /// <summary>
        /// DataCollectorFlags Property
        /// </summary>
        public List<TraceFlag> DataCollectorFlags { get; set; }
        
        /// <summary>
        /// ConfigWizardFlags Property
        /// </summary>
        public List<TraceFlag> ConfigWizardFlags { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public TraceSettings()
        {
            this.DataCollectorFlags = new List<TraceFlag>();
            this.ConfigWizardFlags = new List<TraceFlag>();
        }

        /// <summary>
        /// Reads trace flag of DataCollector with given name
        /// </summary>
        public string GetDCFlagValue(string flagName)
        {
            // Returns the first flag with an exactly equal name. Matching is case-sensitive.
            foreach (TraceFlag flag in this.DataCollectorFlags)
            {
                if (flag.Name == flagName)
                {
                    return flag.Value.ToString();
                }
            }

            // Fallback level used whenever no flag with that name was read, including when the
            // list is empty.
            return "2";
        }

        /// <summary>
        /// Reads trace flag of Configwizard with given name
        /// </summary>
        public string GetCWFlagValue(string flagName)
        {
            foreach (TraceFlag flag in this.ConfigWizardFlags)
            {
                if (flag.Name == flagName)
                {
                    return flag.Value.ToString();
                }
            }

            return "2";
        }
    }

    /// <summary>
    /// One trace switch as read from a config file: its name attribute and its parsed numeric
    /// value.
    /// </summary>
    public class TraceFlag
    {
        /// <summary>
        /// Name Property
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Value Property
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public TraceFlag(string name, int value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}
