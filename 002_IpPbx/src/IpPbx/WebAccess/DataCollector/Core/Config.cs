/*
 * Loads the data collector's settings file and the OEM entries of web.config into one object, and
 * can write the settings back out. Read clears and rebuilds IpPbxServerList from the login rows,
 * decrypting each username and password with the MagicString key. It then fills missing values
 * from the column defaults and forces the language and contacts limit into range. Write encrypts
 * the login rows again before saving them. The remaining methods read the loaded Settings to find
 * the phonebook server and to build a trace dump, so they expect a successful Read first.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Reflection;
using System.Diagnostics;
using IpPbx.WebAccess.Contract;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;

using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.DataCollector.Core
{
    /// <summary>
    /// Holds the loaded settings, the OEM strings and the server list built from them. Read and
    /// Write change the login rows of Settings in place.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Key passed to IpPbxUtilities for both decrypting login credentials in Read and
        /// encrypting them in Write, so both directions must use this same value.
        /// </summary>
        private const string MagicString = "<encryption-key>";
        private static STraceInfo _log = new STraceInfo( 
            new TraceSwitch("Config", "Configuration", "2"), 
            typeof(Config), true);

        public string OemType { get; set; }
        public string OemProduct { get; set; }
        public string OemLanguage { get; set; }

        public string DataCollectorPath { get; set; }
        public string TracingPath { get; set; }

        public Settings Settings { get; set; }
        public MachineInfo MachineInfo { get; set; }
        public IpPbxServer IpPbxServerList { get; set; }

        public Config()
        {
            DataCollectorPath = string.Empty;
            TracingPath = string.Empty;
            OemLanguage = string.Empty;
            OemProduct = string.Empty;
            OemType = string.Empty;
            Settings = new Settings();
            MachineInfo = new MachineInfo();
	        IpPbxServerList = new IpPbxServer();
        }

        /// <summary>
        /// Returns true only if every step succeeds; any exception is traced and gives false. Steps
        /// that finished before the failure are not undone, so Settings or IpPbxServerList may be
        /// partly filled.
        /// </summary>
        public bool Read(string appPath)
        {
            try
            {
                string xmlfile = System.IO.Path.Combine(appPath, "datacollector.config");
                string wbcfg = System.IO.Path.Combine(appPath, "web.config");

                //Clear server list
                IpPbxServerList.Clear();

                //Read settings
                Settings.ReadXml(xmlfile);

                //Read internal version
                string internalVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Decryption overwrites the row values, so from here on Settings.Logins holds
                // plain usernames and passwords until Write encrypts them again.
                for (int i = 0; i < Settings.Logins.Rows.Count; i++)
                {
                    //Decrypt username and password
                    Settings.Logins[i].Username = IpPbxUtilities.DecryptString(Settings.Logins[i].Username, MagicString);
                    Settings.Logins[i].Password = IpPbxUtilities.DecryptString(Settings.Logins[i].Password, MagicString);

                    //Add to servers array
                    IpPbxServerList.Add(new IpPbxServerEntry(
                        Settings.Logins[i].Name,
                        Settings.Logins[i].ServerAddress,
                        Settings.Logins[i].MemNumber,
                        internalVersion
                        ));
                }

                //Set default values for missing entries
                if (Settings.General[0].IsDefaultLanguageNull())
                {
                    // Defaults are applied before the checks below, so a missing DefaultLanguage
                    // first takes the column default and is then validated like a configured
                    // value. If General or AppDefault has no row, the [0] index throws and Read
                    // returns false.
                    Settings.General[0].DefaultLanguage = Settings.General.DefaultLanguageColumn.DefaultValue.ToString();
                }

                if (Settings.AppDefault[0].IsContactsTimeoutNull())
                {
                    Settings.AppDefault[0].ContactsTimeout = (int)Settings.AppDefault.ContactsTimeoutColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsContactsLimitNull())
                {
                    Settings.AppDefault[0].ContactsLimit = (int)Settings.AppDefault.ContactsLimitColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsLoadCallJournalNull())
                {
                    Settings.AppDefault[0].LoadCallJournal = (bool)Settings.AppDefault.LoadCallJournalColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsLoadOfficePhonebookNull())
                {
                    Settings.AppDefault[0].LoadOfficePhonebook = (bool)Settings.AppDefault.LoadOfficePhonebookColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsLoadDevicePhonebookNull())
                {
                    Settings.AppDefault[0].LoadDevicePhonebook = (bool)Settings.AppDefault.LoadDevicePhonebookColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsAddUsersNull())
                {
                    Settings.AppDefault[0].AddUsers = (bool)Settings.AppDefault.AddUsersColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsAddGroupsNull())
                {
                    Settings.AppDefault[0].AddGroups = (bool)Settings.AppDefault.AddGroupsColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsAddPersonalPhonebookNull())
                {
                    Settings.AppDefault[0].AddPersonalPhonebook = (bool)Settings.AppDefault.AddPersonalPhonebookColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsAddGlobalPhonebookNull())
                {
                    Settings.AppDefault[0].AddGlobalPhonebook = (bool)Settings.AppDefault.AddGlobalPhonebookColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsPostDialableDigitsNull())
                {
                    Settings.AppDefault[0].PostDialableDigits = (int)Settings.AppDefault.PostDialableDigitsColumn.DefaultValue;
                }

                if (Settings.AppDefault[0].IsUseFastDialupNull())
                {
                    Settings.AppDefault[0].UseFastDialup = (bool)Settings.AppDefault.UseFastDialupColumn.DefaultValue;
                }

                // An invalid culture name is replaced, not rejected, and a warning is traced.
                if (!IpPbxUtilities.IsValidCultureName(Settings.General[0].DefaultLanguage))
                {
                    Settings.General[0].DefaultLanguage = "en-gb";
                    _log.TraceWarning("Read", "Default language value from config file is corrupt. Using hardcoded default (en-gb).");
                }

                // Sets a lower bound only: a configured 50 becomes 200, while 500 stays 500.
                if (Settings.AppDefault[0].ContactsLimit < 200)
                {
                    Settings.AppDefault[0].ContactsLimit = 200;
                }

                _log.TraceInfo("Read", "Reading Web.config...");
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(wbcfg);

                // If this section is missing, oemNode is null and the next line throws, which
                // makes Read return false after the settings were already loaded.
                XmlNode oemNode = configDoc.SelectSingleNode("/configuration/applicationSettings/SWConfigDataSharedLib.Properties.Settings");

                // Position matters: the first three child elements of the section are read in
                // order as language, type and product, each from the text of its first child.
                // Reordering web.config changes which value lands where.
                OemLanguage = oemNode.ChildNodes[0].FirstChild.InnerText;
                OemType = oemNode.ChildNodes[1].FirstChild.InnerText;
                OemProduct = oemNode.ChildNodes[2].FirstChild.InnerText;

                _log.TraceInfo("Read", "Web.config loaded ({0} / {1} / {2})", OemType, OemProduct, OemLanguage);

                oemNode = null;
                configDoc = null;

                // Only reached once both files have been read, so true means settings, server list
                // and OEM strings are all set.
                return true;
            }
            catch (FileNotFoundException ex)
            {
                _log.TraceException(ex, true);
            }
            catch (ConstraintException ex)
            {
                _log.TraceException(ex, true);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }

            return false;
        }

        /// <summary>
        /// Returns true if the file was written and false after tracing any exception.
        /// </summary>
        public bool Write(string xmlfile)
        {
            try
            {
                //encrypt usernames and passwords
                for (int i = 0; i < Settings.Logins.Rows.Count; i++)
                {
                    // Encryption happens in place, so after Write the in-memory rows hold
                    // encrypted strings. Code that uses Settings.Logins after saving sees the
                    // encrypted values until Read runs again.
                    Settings.Logins[i].Username = IpPbxUtilities.EncryptString(Settings.Logins[i].Username, MagicString);
                    Settings.Logins[i].Password = IpPbxUtilities.EncryptString(Settings.Logins[i].Password, MagicString);
                }

                //Write settings
                Settings.WriteXml(xmlfile);
                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
            return false;
        }

        /// <summary>
        /// Returns the row index of the first login marked LoadPBXPhonebook, which is also that
        /// server's position in IpPbxServerList because Read adds entries in the same order. With
        /// no marked row or an empty table it throws WABaseException instead of returning a
        /// sentinel.
        /// </summary>
        public int GetPBXPhonebookServerId()
        {
            for (int i = 0; i < Settings.Logins.Rows.Count; i++)
            {
                if (Settings.Logins[i].LoadPBXPhonebook)
                {
                    return i;
                }
            }

            throw new WABaseException(IpPbxWeb.IpPbxResponseCode.Unknown, "No server is marked as PBXPhonebook server.");
        }

        /// <summary>
        /// Builds a multi-line, human-readable dump of the loaded configuration for tracing. Login
        /// passwords are left out, but usernames appear as currently held, which is plain text
        /// after Read. The server, filter and exclusion sections are added only when their tables
        /// have rows.
        /// </summary>
        public string GetConfigTraceText()
        {
            //Output format
            System.Text.StringBuilder outLine = new System.Text.StringBuilder();

            outLine.AppendLine("\r\n----------------------------------------------");
            outLine.AppendLine("CONFIGURATION");
            outLine.AppendLine("----------------------------------------------");
            outLine.AppendFormat("PBXPhonebookReloadTime: {0}", Settings.General[0].PBXPhonebookReloadTime).AppendLine();
            outLine.AppendFormat("PicturesReloadTime: {0}", Settings.General[0].PicturesReloadTime).AppendLine();
            outLine.AppendFormat("UseFiltersForPBXPhonebook: {0}", Settings.General[0].UseFiltersForPBXPhonebook).AppendLine();
            outLine.AppendFormat("UseFiltersForCallerLists: {0}", Settings.General[0].UseFiltersForCallerLists).AppendLine();
            outLine.AppendFormat("UseFiltersForRedialLists: {0}", Settings.General[0].UseFiltersForRedialLists).AppendLine();
            outLine.AppendFormat("UseLongDateTimeFormat: {0}", Settings.General[0].UseLongDateTimeFormat).AppendLine();
            outLine.AppendFormat("UseExclusions: {0}", Settings.General[0].UseExclusions).AppendLine();
            outLine.AppendFormat("ShowDescriptions: {0}", Settings.General[0].ShowDescriptions).AppendLine();
            outLine.AppendFormat("ShowUserFwdNumber: {0}", Settings.General[0].ShowUserFwdNumber).AppendLine();
            outLine.AppendFormat("DefaultLanguage: {0}", Settings.General[0].DefaultLanguage).AppendLine();
            outLine.AppendFormat("WebPath: {0}", Settings.General[0].WebPath).AppendLine();
            outLine.AppendFormat("HelpLink: {0}", Settings.General[0].HelpLink).AppendLine();
            outLine.AppendFormat("DestinationNumberTimeout: {0}", Settings.General[0].DestinationNumberTimeout).AppendLine();
            outLine.AppendFormat("ConnectionRetryTimeout: {0}", Settings.General[0].ConnectionRetryTimeout).AppendLine();

            outLine.AppendLine("----------------------------------------------");
            outLine.AppendLine("OEM INFORMATION");
            outLine.AppendLine("----------------------------------------------");
            outLine.AppendFormat("Type: {0}", OemType).AppendLine();
            outLine.AppendFormat("Product: {0}", OemProduct).AppendLine();
            outLine.AppendFormat("Language: {0}", OemLanguage).AppendLine();

            outLine.AppendLine("----------------------------------------------");
            outLine.AppendLine("WEB CLIENT DEFAULT CONFIGURATION");
            outLine.AppendLine("----------------------------------------------");
            outLine.AppendFormat("AddUsers: {0}", Settings.AppDefault[0].AddUsers).AppendLine();
            outLine.AppendFormat("AddGroups: {0}", Settings.AppDefault[0].AddGroups).AppendLine();
            outLine.AppendFormat("AddGlobalPhonebook: {0}", Settings.AppDefault[0].AddGlobalPhonebook).AppendLine();
            outLine.AppendFormat("AddPersonalPhonebook: {0}", Settings.AppDefault[0].AddPersonalPhonebook).AppendLine();
            outLine.AppendFormat("LoadCallJournal: {0}", Settings.AppDefault[0].LoadCallJournal).AppendLine();
            outLine.AppendFormat("LoadDevicePhonebook: {0}", Settings.AppDefault[0].LoadDevicePhonebook).AppendLine();
            outLine.AppendFormat("LoadOfficePhonebook: {0}", Settings.AppDefault[0].LoadOfficePhonebook).AppendLine();
            outLine.AppendFormat("UseFastDialup: {0}", Settings.AppDefault[0].UseFastDialup).AppendLine();
            outLine.AppendFormat("ContactsTimeout: {0}", Settings.AppDefault[0].ContactsTimeout).AppendLine();
            outLine.AppendFormat("ContactsLimit: {0}", Settings.AppDefault[0].ContactsLimit).AppendLine();
            outLine.AppendFormat("PostDialableDigits: {0}", Settings.AppDefault[0].PostDialableDigits).AppendLine();

            if (Settings.Logins.Rows.Count > 0)
            {
                outLine.AppendLine("----------------------------------------------");
                outLine.AppendLine("IPPBX SERVER");

                for (int i = 0; i < Settings.Logins.Rows.Count; i++)
                {
                    outLine.AppendLine("----------------------------------------------");
                    // Id is the row index, the same number GetPBXPhonebookServerId returns.
                    outLine.AppendFormat("Id: {0}", i).AppendLine();
                    outLine.AppendFormat("Name: {0}", Settings.Logins[i].Name).AppendLine();
                    outLine.AppendFormat("Username: {0}", Settings.Logins[i].Username).AppendLine();
                    outLine.AppendFormat("ServerAddress: {0}", Settings.Logins[i].ServerAddress).AppendLine();
                    outLine.AppendFormat("MemNumber: {0}", Settings.Logins[i].MemNumber).AppendLine();
                    outLine.AppendFormat("LoadPBXPhonebook: {0}", Settings.Logins[i].LoadPBXPhonebook).AppendLine();
                }
            }

            if (Settings.Filters.Rows.Count > 0)
            {
                outLine.AppendLine("----------------------------------------------");
                outLine.AppendLine("FILTERS");

                for (int i = 0; i < Settings.Filters.Rows.Count; i++)
                {
                    outLine.AppendLine("----------------------------------------------");
                    outLine.AppendFormat("'{0}'", Settings.Filters[i].Value).AppendLine();
                }
            }

            if (Settings.Exclusions.Rows.Count > 0)
            {
                outLine.AppendLine("----------------------------------------------");
                outLine.AppendLine("EXCLUSIONS");

                for (int i = 0; i < Settings.Exclusions.Rows.Count; i++)
                {
                    outLine.AppendLine("----------------------------------------------");
                    outLine.AppendFormat("'{0}'", Settings.Exclusions[i].Value).AppendLine();
                }
            }

            outLine.AppendLine("----------------------------------------------");

            return outLine.ToString();
        }
    }
}
