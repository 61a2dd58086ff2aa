/*
 * Holds the collector settings as a typed ADO.NET DataSet with five tables, which the constructor
 * builds in a fixed order. Each table class passes its columns to the shared SettingsTable base as
 * name, type and default triples, and the base creates them. Each table also overrides
 * NewRowFromBuilder so that NewRow yields its own row class. The row classes read and write cells
 * through the string-indexed DataRow accessor and cast to the column type, so a column name must
 * match between a table's constructor and its row class.
 */
using System;
using System.Collections;
using System.Data;

namespace IpPbx.WebAccess.Tools.Common
{
    /// <summary>
    /// Typed DataSet behind datacollector.config: the wizard writes it, the DataCollector reads it.
    /// Every column has a default value, so a new row starts with the defaults of the schema.
    /// </summary>
    public class Settings : DataSet
    {
        /// <summary>
        /// Get-only and assigned once in the constructor; each refers to the same table object that
        /// is in Tables, so changes made through either path land in the same rows.
        /// </summary>
        public GeneralDataTable General { get; }
        public LoginsDataTable Logins { get; }
        public AppDefaultDataTable AppDefault { get; }
        public FiltersDataTable Filters { get; }
        public ExclusionsDataTable Exclusions { get; }

        public Settings()
        {
            // DataSet.WriteXml uses DataSetName as the root element name, so changing it changes
            // the root element of the written XML.
            DataSetName = "Settings";
            // Assigning inside the Add call stores each table in its property and registers it in
            // one step; the order here is the order of Tables and of the tables in written XML.
            Tables.Add(General = new GeneralDataTable());
            Tables.Add(Logins = new LoginsDataTable());
            Tables.Add(AppDefault = new AppDefaultDataTable());
            Tables.Add(Filters = new FiltersDataTable());
            Tables.Add(Exclusions = new ExclusionsDataTable());
        }

        //----------------------------------------------------------------------
        #region Tables
        public abstract class SettingsTable<TRow> : DataTable, IEnumerable where TRow : DataRow
        {
            /// <summary>
            /// Reads columns in steps of three, so "PostDialableDigits", typeof(int), 0 becomes one
            /// int column defaulting to 0. A count not divisible by three makes columns[i + 1] or
            /// columns[i + 2] throw IndexOutOfRangeException, and a name that is not a string or a
            /// type that is not a Type fails the casts.
            /// </summary>
            protected SettingsTable(string name, params object[] columns) : base(name)
            {
                // columns: name, type, default value, one triple per column
                for (int i = 0; i < columns.Length; i += 3)
                {
                    // Columns.Add returns the new DataColumn, so its DefaultValue is set in the
                    // same statement; the DataColumn setter rejects a default it cannot convert to
                    // the column type, and that surfaces when the table is constructed.
                    Columns.Add((string)columns[i], (Type)columns[i + 1]).DefaultValue = columns[i + 2];
                }
            }

            /// <summary>
            /// The cast holds because NewRowFromBuilder in every subclass creates TRow; Rows[index]
            /// throws for an index outside 0 to Count - 1.
            /// </summary>
            public TRow this[int index] => (TRow)Rows[index];
            /// <summary>
            /// Rows.Count includes rows marked Deleted that have not yet been accepted;
            /// Rows.RemoveAt, which the server list uses, drops a row at once.
            /// </summary>
            public int Count => Rows.Count;
            /// <summary>
            /// Lets foreach run over the table itself; it yields DataRow items, which foreach casts
            /// to the row class named in its loop variable.
            /// </summary>
            public IEnumerator GetEnumerator() => Rows.GetEnumerator();
            /// <summary>
            /// Tells DataTable which row type to use where it creates typed arrays of rows.
            /// </summary>
            protected override Type GetRowType() => typeof(TRow);
        }

        public class GeneralDataTable : SettingsTable<GeneralRow>
        {
            /// <summary>
            /// A new General row starts with PBXPhonebookReloadTime 60, PicturesReloadTime 3600,
            /// LoadPictures true, every UseFilters flag false and DefaultLanguage "en-gb".
            /// </summary>
            public GeneralDataTable() : base("General",
                "PBXPhonebookReloadTime", typeof(int), 60,
                "PicturesReloadTime", typeof(int), 3600,
                "DestinationNumberTimeout", typeof(int), 60,
                "ConnectionRetryTimeout", typeof(int), 90,
                "LoadPictures", typeof(bool), true,
                "UseFiltersForPBXPhonebook", typeof(bool), false,
                "UseFiltersForCallerLists", typeof(bool), false,
                "UseFiltersForRedialLists", typeof(bool), false,
                "UseLongDateTimeFormat", typeof(bool), false,
                "UseExclusions", typeof(bool), false,
                "ShowDescriptions", typeof(bool), true,
                "ShowUserFwdNumber", typeof(bool), false,
                "WebPath", typeof(string), "",
                "HelpLink", typeof(string), "",
                "DefaultLanguage", typeof(string), "en-gb") { }

            /// <summary>
            /// Columns[name] returns null rather than throwing when no column has that name.
            /// </summary>
            public DataColumn DefaultLanguageColumn => Columns["DefaultLanguage"];
            /// <summary>
            /// NewRow goes through NewRowFromBuilder, so the cast succeeds; the row stays detached,
            /// holding the defaults, until AddGeneralRow puts it in the table.
            /// </summary>
            public GeneralRow NewGeneralRow() => (GeneralRow)NewRow();
            /// <summary>
            /// Rows.Add throws if the row already belongs to this or another table, so each row
            /// from NewGeneralRow can be added only once.
            /// </summary>
            public void AddGeneralRow(GeneralRow row) => Rows.Add(row);
            /// <summary>
            /// Without this override NewRow would create a plain DataRow, and the casts to
            /// GeneralRow would fail.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new GeneralRow(builder);
        }

        public class LoginsDataTable : SettingsTable<LoginsRow>
        {
            /// <summary>
            /// A new login row starts with LoadPBXPhonebook false.
            /// </summary>
            public LoginsDataTable() : base("Logins",
                "Name", typeof(string), "",
                "Username", typeof(string), "",
                "Password", typeof(string), "",
                "ServerAddress", typeof(string), "",
                "MemNumber", typeof(string), "",
                "MemInternalNumber", typeof(string), "",
                "LoadPBXPhonebook", typeof(bool), false) { }

            public LoginsRow NewLoginsRow() => (LoginsRow)NewRow();
            public void AddLoginsRow(LoginsRow row) => Rows.Add(row);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new LoginsRow(builder);
        }

        public class AppDefaultDataTable : SettingsTable<AppDefaultRow>
        {
            /// <summary>
            /// A new AppDefault row has all eight flags true, PostDialableDigits 0, ContactsTimeout
            /// 15000 and ContactsLimit 2000.
            /// </summary>
            public AppDefaultDataTable() : base("AppDefault",
                "AddUsers", typeof(bool), true,
                "AddGroups", typeof(bool), true,
                "AddPersonalPhonebook", typeof(bool), true,
                "AddGlobalPhonebook", typeof(bool), true,
                "LoadCallJournal", typeof(bool), true,
                "LoadOfficePhonebook", typeof(bool), true,
                "LoadDevicePhonebook", typeof(bool), true,
                "UseFastDialup", typeof(bool), true,
                "PostDialableDigits", typeof(int), 0,
                "ContactsTimeout", typeof(int), 15000,
                "ContactsLimit", typeof(int), 2000) { }

            /// <summary>
            /// Each accessor looks the column up by name on every call, so a name that drifts from
            /// the constructor returns null instead of failing when the table is built.
            /// </summary>
            public DataColumn AddUsersColumn => Columns["AddUsers"];
            public DataColumn AddGroupsColumn => Columns["AddGroups"];
            public DataColumn AddPersonalPhonebookColumn => Columns["AddPersonalPhonebook"];
            public DataColumn AddGlobalPhonebookColumn => Columns["AddGlobalPhonebook"];
            public DataColumn LoadCallJournalColumn => Columns["LoadCallJournal"];
            public DataColumn LoadOfficePhonebookColumn => Columns["LoadOfficePhonebook"];
            public DataColumn LoadDevicePhonebookColumn => Columns["LoadDevicePhonebook"];
            public DataColumn UseFastDialupColumn => Columns["UseFastDialup"];
            public DataColumn PostDialableDigitsColumn => Columns["PostDialableDigits"];
            public DataColumn ContactsTimeoutColumn => Columns["ContactsTimeout"];
            public DataColumn ContactsLimitColumn => Columns["ContactsLimit"];
            public AppDefaultRow NewAppDefaultRow() => (AppDefaultRow)NewRow();
            public void AddAppDefaultRow(AppDefaultRow row) => Rows.Add(row);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new AppDefaultRow(builder);
        }

        public class FiltersDataTable : SettingsTable<FiltersRow>
        {
            /// <summary>
            /// One string column; unlike the other tables it has no typed New or Add helpers, but
            /// NewRow still yields a FiltersRow through the override below.
            /// </summary>
            public FiltersDataTable() : base("Filters", "Value", typeof(string), "") { }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new FiltersRow(builder);
        }

        public class ExclusionsDataTable : SettingsTable<ExclusionsRow>
        {
            /// <summary>
            /// Same single-column shape as Filters, with its own row class, so the two lists stay
            /// in separate tables.
            /// </summary>
            public ExclusionsDataTable() : base("Exclusions", "Value", typeof(string), "") { }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ExclusionsRow(builder);
        }
        #endregion

        //----------------------------------------------------------------------
        #region Rows
        public class GeneralRow : DataRow
        {
            /// <summary>
            /// A DataRow can only be built from a DataRowBuilder, which DataTable supplies through
            /// NewRow; internal keeps this constructor out of other assemblies.
            /// </summary>
            internal GeneralRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Getters unbox the cell directly, so a cell holding DBNull throws
            /// InvalidCastException; in this row only DefaultLanguage has an IsNull helper to check
            /// first.
            /// </summary>
            public int PBXPhonebookReloadTime { get => (int)this["PBXPhonebookReloadTime"]; set => this["PBXPhonebookReloadTime"] = value; }
            public int PicturesReloadTime { get => (int)this["PicturesReloadTime"]; set => this["PicturesReloadTime"] = value; }
            public int DestinationNumberTimeout { get => (int)this["DestinationNumberTimeout"]; set => this["DestinationNumberTimeout"] = value; }
            public int ConnectionRetryTimeout { get => (int)this["ConnectionRetryTimeout"]; set => this["ConnectionRetryTimeout"] = value; }
            public bool LoadPictures { get => (bool)this["LoadPictures"]; set => this["LoadPictures"] = value; }
            public bool UseFiltersForPBXPhonebook { get => (bool)this["UseFiltersForPBXPhonebook"]; set => this["UseFiltersForPBXPhonebook"] = value; }
            public bool UseFiltersForCallerLists { get => (bool)this["UseFiltersForCallerLists"]; set => this["UseFiltersForCallerLists"] = value; }
            public bool UseFiltersForRedialLists { get => (bool)this["UseFiltersForRedialLists"]; set => this["UseFiltersForRedialLists"] = value; }
            public bool UseLongDateTimeFormat { get => (bool)this["UseLongDateTimeFormat"]; set => this["UseLongDateTimeFormat"] = value; }
            public bool UseExclusions { get => (bool)this["UseExclusions"]; set => this["UseExclusions"] = value; }
            public bool ShowDescriptions { get => (bool)this["ShowDescriptions"]; set => this["ShowDescriptions"] = value; }
            public bool ShowUserFwdNumber { get => (bool)this["ShowUserFwdNumber"]; set => this["ShowUserFwdNumber"] = value; }
            public string WebPath { get => (string)this["WebPath"]; set => this["WebPath"] = value; }
            public string HelpLink { get => (string)this["HelpLink"]; set => this["HelpLink"] = value; }
            public string DefaultLanguage { get => (string)this["DefaultLanguage"]; set => this["DefaultLanguage"] = value; }

            /// <summary>
            /// True when the cell holds DBNull, for example after DBNull.Value is assigned to it;
            /// check this before reading DefaultLanguage, whose getter would otherwise throw.
            /// </summary>
            public bool IsDefaultLanguageNull() => IsNull("DefaultLanguage");
        }

        public class LoginsRow : DataRow
        {
            internal LoginsRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Login cells have no IsNull helpers, so every getter here assumes the cell holds a
            /// value.
            /// </summary>
            public string Name { get => (string)this["Name"]; set => this["Name"] = value; }
            public string Username { get => (string)this["Username"]; set => this["Username"] = value; }
            public string Password { get => (string)this["Password"]; set => this["Password"] = value; }
            public string ServerAddress { get => (string)this["ServerAddress"]; set => this["ServerAddress"] = value; }
            public string MemNumber { get => (string)this["MemNumber"]; set => this["MemNumber"] = value; }
            public string MemInternalNumber { get => (string)this["MemInternalNumber"]; set => this["MemInternalNumber"] = value; }
            public bool LoadPBXPhonebook { get => (bool)this["LoadPBXPhonebook"]; set => this["LoadPBXPhonebook"] = value; }
        }

        public class AppDefaultRow : DataRow
        {
            internal AppDefaultRow(DataRowBuilder builder) : base(builder) { }

            public bool AddUsers { get => (bool)this["AddUsers"]; set => this["AddUsers"] = value; }
            public bool AddGroups { get => (bool)this["AddGroups"]; set => this["AddGroups"] = value; }
            public bool AddPersonalPhonebook { get => (bool)this["AddPersonalPhonebook"]; set => this["AddPersonalPhonebook"] = value; }
            public bool AddGlobalPhonebook { get => (bool)this["AddGlobalPhonebook"]; set => this["AddGlobalPhonebook"] = value; }
            public bool LoadCallJournal { get => (bool)this["LoadCallJournal"]; set => this["LoadCallJournal"] = value; }
            public bool LoadOfficePhonebook { get => (bool)this["LoadOfficePhonebook"]; set => this["LoadOfficePhonebook"] = value; }
            public bool LoadDevicePhonebook { get => (bool)this["LoadDevicePhonebook"]; set => this["LoadDevicePhonebook"] = value; }
            public bool UseFastDialup { get => (bool)this["UseFastDialup"]; set => this["UseFastDialup"] = value; }
            public int PostDialableDigits { get => (int)this["PostDialableDigits"]; set => this["PostDialableDigits"] = value; }
            public int ContactsTimeout { get => (int)this["ContactsTimeout"]; set => this["ContactsTimeout"] = value; }
            public int ContactsLimit { get => (int)this["ContactsLimit"]; set => this["ContactsLimit"] = value; }

            /// <summary>
            /// One helper per column, matching the getters above; each returns true only for
            /// DBNull, not for a false or zero value.
            /// </summary>
            public bool IsAddUsersNull() => IsNull("AddUsers");
            public bool IsAddGroupsNull() => IsNull("AddGroups");
            public bool IsAddPersonalPhonebookNull() => IsNull("AddPersonalPhonebook");
            public bool IsAddGlobalPhonebookNull() => IsNull("AddGlobalPhonebook");
            public bool IsLoadCallJournalNull() => IsNull("LoadCallJournal");
            public bool IsLoadOfficePhonebookNull() => IsNull("LoadOfficePhonebook");
            public bool IsLoadDevicePhonebookNull() => IsNull("LoadDevicePhonebook");
            public bool IsUseFastDialupNull() => IsNull("UseFastDialup");
            public bool IsPostDialableDigitsNull() => IsNull("PostDialableDigits");
            public bool IsContactsTimeoutNull() => IsNull("ContactsTimeout");
            public bool IsContactsLimitNull() => IsNull("ContactsLimit");
        }

        public class FiltersRow : DataRow
        {
            internal FiltersRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// One string per row; the table's rows, in order, form the list.
            /// </summary>
            public string Value { get => (string)this["Value"]; set => this["Value"] = value; }
        }

        public class ExclusionsRow : DataRow
        {
            internal ExclusionsRow(DataRowBuilder builder) : base(builder) { }

            public string Value { get => (string)this["Value"]; set => this["Value"] = value; }
        }
        #endregion
    }
}
