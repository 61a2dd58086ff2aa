/*
 * Wraps one connection to a CDS server, chosen by a server index into the configured logins, and
 * turns calls from the rest of the program into CDSlib requests. The constructor starts a
 * background thread that creates the CDSlib and retries Connect until it succeeds or the
 * configured retry budget runs out, recording the outcome in WorkerState. Public methods then
 * either forward straight to that CDSlib or convert proxy collections (phonebooks, caller and
 * redial lists, user pictures) into the application's own types. Along the way they read flags
 * from the first General settings row and from the shared PhonebookWorker. Most methods trap
 * exceptions, trace them, and return null or false instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using ProxyClients = SWConfigDataClientLib.Proxies;
using SharedLibTrace = SWConfigDataSharedLib.Tracing;

/// <summary>
/// All operations must be executed in the DataWorker!
/// We use one DataWorker per connection, to avoid complex
/// construct with a shared CDS-Connection.
/// (hide connections to multiple CDS-Servers)
/// </summary>
public class DataWorker
{
    #region Fields
    /// <summary>
    /// Static trace source shared by every DataWorker instance and controlled by the "DataWorker"
    /// trace switch; every method in the class logs through it.
    /// </summary>
    private static SharedLibTrace.STraceInfo log = new SharedLibTrace.STraceInfo(new System.Diagnostics.TraceSwitch("DataWorker", "DataWorker", "2"), typeof(DataWorker), true);

    /// <summary>
    /// Stays null until Initialise assigns it on the worker thread, so any call that reaches it
    /// before then has no connection object to use.
    /// </summary>
    private CDSlib cdsLib;
    /// <summary>
    /// Login row for this server; its Name identifies the worker in trace messages, including the
    /// finalizer's.
    /// </summary>
    private Settings.LoginsRow loginData;
    private Thread dataWorkerThread;

    private int serverId;
    /// <summary>
    /// Written by Initialise (Started or Failure) and by the finalizer (Stopping); until Initialise
    /// finishes it keeps its default value.
    /// </summary>
    private Common.WorkerState workerState;
    #endregion


    #region Properties
    public Common.WorkerState WorkerState
    {
        get { return workerState; }
        set { workerState = value; }
    }

    /// <summary>
    /// Set by the constructor to the configured WebPath combined with "userpics" and "ippbx".
    /// </summary>
    public string IpPbxPicturePath { get; set; }
    #endregion
      

    #region Construction Destruction
    /// <summary>
    /// serverId indexes both Settings.Logins and the CDSlib, so it must be a valid row index. The
    /// constructor returns as soon as the thread starts, so data methods called before WorkerState
    /// reaches Started run without a connected CDSlib.
    /// </summary>
    public DataWorker(int serverId)
    {
        this.serverId = serverId;
        this.loginData = DataCollector.ConfigData.Settings.Logins[this.serverId];
        this.IpPbxPicturePath = System.IO.Path.Combine(DataCollector.ConfigData.Settings.General[0].WebPath, "userpics", "ippbx");
        this.dataWorkerThread = new Thread(this.Initialise);
        this.dataWorkerThread.Name = "DataWorker" + this.serverId.ToString();
        // Background thread, so a worker that is still retrying its connection does not keep the
        // process alive.
        this.dataWorkerThread.IsBackground = true;
        this.dataWorkerThread.Start();
    }

    /// <summary>
    /// Runs only when the garbage collector finalizes the object; it changes the state flag and
    /// traces, and does not close the CDS connection itself.
    /// </summary>
    ~DataWorker()
    {
        workerState = Common.WorkerState.Stopping;
        log.Trace("dtor", "DataWorker '" + this.loginData.Name + "' stopped");
    }

    /// <summary>
    /// Runs once on the worker thread. ConnectionRetryTimeout is a budget reduced by 30 per
    /// attempt, and each failed attempt is followed by a 30-second sleep. Example: 90 gives
    /// attempts at 90, 60, 30 and 0, four in all; 0 gives one attempt; a negative value gives none
    /// and goes straight to the failure exception. Any exception, including that one, ends in
    /// WorkerState Failure instead of escaping the thread.
    /// </summary>
    private void Initialise()
    {
        try
        {
            bool connectSuccessful = false;
            int retryCount = DataCollector.ConfigData.Settings.General[0].ConnectionRetryTimeout;
            // Created before the loop, so every retry reuses the same CDSlib instance.
            cdsLib = new CDSlib(this.serverId, false);

            while ((retryCount >= 0) && (!connectSuccessful))
            {
                connectSuccessful = cdsLib.Connect();
                retryCount -= 30;
                if (!connectSuccessful)
                {
                    log.TraceWarning("Initialise", "DataWorker CDS Connection failed ({0}). Retry in 30 seconds...", this.loginData.Name);
                    // The sleep also follows the last failed attempt, so a worker that never
                    // connects needs the whole budget plus another 30 seconds to reach Failure;
                    // with 90 that is 120 seconds.
                    Thread.Sleep(30000);
                }
            }
            if (!connectSuccessful)
            {
                // Thrown so that the catch below sets Failure and logs the failure in one place.
                throw new Exception("DataWorker CDS Connection failed (" + this.loginData.Name + "). No retry left. Sorry, I am dead :-(");
            }

            this.workerState = Common.WorkerState.Started;
            log.TraceInfo("Initialise", "DataWorker initalisation completed ({0})", this.loginData.Name);
        }
        catch (Exception ex)
        {
            this.workerState = Common.WorkerState.Failure;
            log.TraceException(ex, true);
            log.TraceError("Initialise", "DataWorker initalisation failed ({0})", this.loginData.Name);
        }
    }
    #endregion


    #region User Data Implementation
    /// <summary>
    /// No try/catch here: exceptions from CheckUserCredentials, or a null cdsLib before Initialise
    /// has run, reach the caller instead of becoming a null result.
    /// </summary>
    public UserData Login(string username, string hashedPassword, string nonce, Version applicationVersion)
    {
        return cdsLib.CheckUserCredentials(username, hashedPassword, nonce, applicationVersion);
    }
    #endregion


    #region Forwardings Implementation
    /// <summary>
    /// Like Login, passes exceptions through to the caller.
    /// </summary>
    public Forwardings GetForwardings(int userid)
    {
        return cdsLib.GetForwardings(userid);
    }

    /// <summary>
    /// Returns true only when the CDSlib setter for the entry's type reports success; any other
    /// TypeId, a false result or an exception gives false. WaitTime is passed only for NoReply.
    /// </summary>
    public bool SetForwarding(int userId, ForwardingEntry data)
    {
        try
        {
            // Replaces the number on the caller's own ForwardingEntry, so that object still holds
            // "voicemail" after the call.
            if (data.ToVoicemail) data.Number = "voicemail";
            switch (data.TypeId)
            {
                case ForwardingEntry.Type.Busy: if (cdsLib.SetBusyFwd(userId, data.Number, data.Enabled)) return true; break;
                case ForwardingEntry.Type.NoReply: if (cdsLib.SetNoReplyFwd(userId, data.Number, data.WaitTime, data.Enabled)) return true; break;
                case ForwardingEntry.Type.Unconditional: if (cdsLib.SetUnconditionalFwd(userId, data.Number, data.Enabled)) return true; break;
            }
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }
        return false;
    }
    #endregion


    #region Personal Phonebook Implementation
    /// <summary>
    /// Copies each proxy entry's id, hide flag, name and search number into a
    /// PersonalPhonebookEntry; returns null when CDSlib gives no list or anything throws.
    /// </summary>
    public PersonalPhonebook GetPersonalPhonebook(int userId)
    {
        try
        {
            ProxyClients.UserPhoneBook.UserPhoneBookEntrySortableCollection list = cdsLib.GetPersonalPhonebook(userId);
            if (list == null) return null;

            PersonalPhonebook phonebook = new PersonalPhonebook();
            foreach (ProxyClients.UserPhoneBook.UserPhoneBookEntry entry in list)
            {
                phonebook.Add(new PersonalPhonebookEntry(entry.EntryID, entry.Hide, entry.Name, entry.SearchNumber));
            }

            list = null;
            return phonebook;
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return null;
    }

    /// <summary>
    /// Combines the shared PBX phonebook from PhonebookWorker with this user's personal entries
    /// into one sorted PBXPhonebook. Returns null when either source is null or on any exception.
    /// </summary>
    public PBXPhonebook GetMergedPhonebook(int userId)
    {
        try
        {
            // Personal entries are added to the object Clone returns, not to
            // PhonebookWorker.Phonebook itself.
            PBXPhonebook phonebook = (PBXPhonebook)DataCollector.PhonebookWorker.Phonebook.Clone();
            ProxyClients.UserPhoneBook.UserPhoneBookEntrySortableCollection list = cdsLib.GetPersonalPhonebook(userId);
            // The phonebook null test comes after Clone, so a null Phonebook already throws inside
            // Clone and is reported through the catch instead.
            if ((list == null) || (phonebook == null)) return null;

            PersonalPhonebook privatephonebook = new PersonalPhonebook();
            PBXPhonebookEntry newEntry;
            foreach (ProxyClients.UserPhoneBook.UserPhoneBookEntry entry in list)
            {
                newEntry = new PBXPhonebookEntry();
                newEntry.Id = entry.UserID;
                if (DataCollector.ConfigData.Settings.General[0].UseFiltersForPBXPhonebook)
                    newEntry.Name = Common.applyNameFilter(entry.Name);
                else
                    newEntry.Name = entry.Name;
                newEntry.MailAddress = string.Empty;
                newEntry.SiteId = -1;
                // Set to -1 here and replaced further down; only the later value is used as the
                // key.
                newEntry.RefId = -1;
                newEntry.PhonebookNumber = entry.Number;
                newEntry.EntityID = entry.EntryID;
                newEntry.Type = PBXPhonebookEntry.PhonebookTypeId.PersonalEntry;
                newEntry.Timestamp = 0;
                // Offsets personal ids so they form their own key range in Data; EntryID 42
                // becomes RefId 1000042.
                newEntry.RefId = 1000000 + entry.EntryID;
                phonebook.Data.Add(newEntry.RefId, newEntry);
            }
            // Sorted once, after all personal entries are added, so they are placed among the PBX
            // entries in the same order.
            phonebook.Data.Sort();
            list = null;
            return phonebook;
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return null;
    }
    #endregion


    #region Call Journals Implementation
    /// <summary>
    /// Returns only calls newer than timestamp, compared as Unix time, so a client can poll
    /// incrementally. Returns null when CDSlib gives no list or any conversion throws, so one bad
    /// record discards the whole result.
    /// </summary>
    public CallJournal GetCallerList(UserData userData, long timestamp)
    {
        log.TraceInfo("GetCallerList", "{0} ({1})", userData.Username, userData.UserId);
        try
        {
            ProxyClients.PhoneClient.UserPhoneCallListEntrySortableCollection list = cdsLib.GetCallerList(userData.UserId);
            if (list == null)
            {
                log.TraceWarning("GetCallerList", "{0} ({1}) failed. List is NULL.", userData.Username, userData.UserId);
                return null;
            }

            CallJournal callList = new CallJournal();
            CallJournalEntry entry;
            // Makes sure that only the first qualifying record sets the returned Timestamp.
            bool setTimestamp = true;
            callList.Timestamp = timestamp;

            foreach (ProxyClients.PhoneClient.UserPhoneCallListEntry record in list)
            {
                if (record == null) continue;
                // Strictly-greater test: a record exactly at timestamp counts as already delivered
                // and is skipped.
                if (Common.GetUnixTimestamp(record.DateTimeUTC.DateTime) <= timestamp) continue;

                // The new Timestamp comes from the first record, in list order, that passes the
                // filter. Example: timestamp 1000 with records at 1500, 1200 and 900 returns two
                // entries and Timestamp 1500. With no newer records Timestamp stays at the
                // caller's value, so polling again with it returns nothing new.
                if (setTimestamp)
                {
                    callList.Timestamp = Common.GetUnixTimestamp(record.DateTimeUTC.DateTime);
                    setTimestamp = false;
                }
                entry = new CallJournalEntry();
                entry.Type = CallJournalEntry.XType.InComing;
                entry.UtcDate = record.DateTimeUTC.DateTime;
                // Date text is formatted for the device's language and time zone offset; UtcDate
                // keeps the raw UTC value that GetCallJournal sorts on.
                entry.DateString = Common.GetConvertedDateTimeString(record.DateTimeUTC.DateTime, userData.DeviceData.Language, userData.DeviceData.TimeZoneOffset, DataCollector.ConfigData.Settings.General[0].UseLongDateTimeFormat);

                if (DataCollector.ConfigData.Settings.General[0].UseFiltersForCallerLists)
                    entry.CallingName = Common.applyNameFilter(record.CallingName);
                else
                    entry.CallingName = record.CallingName;

                // Both numbers are normalised with the user's dialling settings through
                // MakeCanonicalNumber.
                entry.CallingNumber = MakeCanonicalNumber(record.CallingNumber, userData);
                entry.CalledName = record.CalledName;
                entry.CalledNumber = MakeCanonicalNumber(record.CalledNumber, userData);
                // A value outside the Int16 range makes Convert.ToInt16 throw, and the generic
                // catch then turns the whole list into null.
                entry.State = Convert.ToInt16(record.State);
                entry.CallbackState = Convert.ToInt16(record.CallbackState);
                // Stored as 1 or 0.
                if (record.Viewed) entry.Viewed = 1; else entry.Viewed = 0;

                callList.Entries.Add(entry);
            }

            log.TraceInfo("GetCallerList", "{0} ({1}) - Entries: {2}", userData.Username, userData.UserId, callList.Entries.Count);
            list = null;
            return callList;
        }
        catch (NullReferenceException nexc)
        {
            log.TraceException(nexc, true);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return null;
    }

    /// <summary>
    /// Returns CDSlib's result; an exception gives false.
    /// </summary>
    public bool ClearCallerList(int userId)
    {
        log.TraceInfo("ClearCallerList", "({0})", userId);
        try
        {
            return cdsLib.ClearCallerList(userId);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return false;
    }


    /// <summary>
    /// Same incremental filter and Timestamp rule as GetCallerList, but for outgoing calls; entries
    /// also carry the redial item Id, and only the called name and number are filled.
    /// </summary>
    public CallJournal GetRedialList(UserData userData, long timestamp)
    {
        log.TraceInfo("GetRedialList", "{0} ({1})", userData.Username, userData.UserId);
        try
        {
            ProxyClients.PhoneClient.RedialItemEntrySortableCollection list = cdsLib.GetRedialList(userData.UserId);
            if (list == null)
            {
                log.TraceWarning("GetRedialList", "{0} ({1}) failed. List is NULL.", userData.Username, userData.UserId);
                return null;
            }

            CallJournal redialList = new CallJournal();
            CallJournalEntry entry;
            bool setTimestamp = true;
            redialList.Timestamp = timestamp;

            foreach (ProxyClients.PhoneClient.RedialItemEntry incomingEntry in list)
            {
                if (incomingEntry == null) continue;
                if (Common.GetUnixTimestamp(incomingEntry.DateTimeUTC.DateTime) <= timestamp) continue;

                if (setTimestamp)
                {
                    redialList.Timestamp = Common.GetUnixTimestamp(incomingEntry.DateTimeUTC.DateTime);
                    setTimestamp = false;
                }
                entry = new CallJournalEntry();
                entry.Type = CallJournalEntry.XType.OutGoing;
                entry.Id = incomingEntry.Id;
                entry.UtcDate = incomingEntry.DateTimeUTC.DateTime;
                entry.DateString = Common.GetConvertedDateTimeString(incomingEntry.DateTimeUTC.DateTime, userData.DeviceData.Language, userData.DeviceData.TimeZoneOffset, DataCollector.ConfigData.Settings.General[0].UseLongDateTimeFormat);

                if (DataCollector.ConfigData.Settings.General[0].UseFiltersForRedialLists)
                    entry.CalledName = Common.applyNameFilter(incomingEntry.Name);
                else
                    entry.CalledName = incomingEntry.Name;

                entry.CalledNumber = MakeCanonicalNumber(incomingEntry.Number, userData);

                redialList.Entries.Add(entry);
            }

            log.TraceInfo("GetRedialList", "{0} ({1}) - Entries: {2}", userData.Username, userData.UserId, redialList.Entries.Count);
            list = null;
            return redialList;
        }
        catch (NullReferenceException nexc)
        {
            log.TraceException(nexc, true);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return null;
    }

    public bool ClearRedialList(int userId)
    {
        log.TraceInfo("ClearRedialList", "({0})", userId);
        try
        {
            return cdsLib.ClearRedialList(userId);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return false;
    }

    public CallJournal GetCallJournal(UserData userData, long timestamp)
    {
        log.TraceInfo("GetCallJournal", "{0} ({1})", userData.Username, userData.UserId);
        try
        {
            CallJournal journal = new CallJournal();
            journal.Timestamp = timestamp;

            // Redial entries first, then caller entries. A null result from either call throws on
            // .Entries, which the NullReferenceException handler catches, so the whole journal
            // becomes null.
            CallJournalCollection list = this.GetRedialList(userData, timestamp).Entries;
            if (list == null) return null;
            journal.Entries.AddRange(list);

            list = null;
            list = this.GetCallerList(userData, timestamp).Entries;
            if (list == null) return null;
            journal.Entries.AddRange(list);

            // Sorted newest first by UtcDate across both lists, since each list was filtered and
            // built on its own.
            journal.Entries.Sort(delegate(CallJournalEntry e1, CallJournalEntry e2) { return e2.UtcDate.CompareTo(e1.UtcDate); });
            // After sorting, the first entry is the newest, so its DateTimestamp becomes the
            // journal's Timestamp; with no entries the caller's timestamp is kept.
            if ((journal.Entries != null) && (journal.Entries.Count > 0)) journal.Timestamp = journal.Entries[0].DateTimestamp;

            log.TraceInfo("GetCallJournal", "{0} ({1}) - Entries: {2}", userData.Username, userData.UserId, journal.Entries.Count);
            return journal;
        }
        catch (NullReferenceException nexc)
        {
            log.TraceException(nexc, true);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return null;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits: if clearing the caller list fails, the redial list is not
    /// cleared. Returns true only when both succeed.
    /// </summary>
    public bool ClearCallJournal(int userId)
    {
        log.TraceInfo("ClearCallJournal", "({0})", userId);
        try
        {
            if (cdsLib.ClearCallerList(userId) && cdsLib.ClearRedialList(userId)) return true;
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return false;
    }
    #endregion


    #region Users Implementation
    /// <summary>
    /// Combines CDSlib presence data, the user's picture, and state and forwarding from the shared
    /// phonebook. Picture data is sent only when its hash differs from currentUserPictureHash, so a
    /// client that already holds the current picture gets only the hash.
    /// </summary>
    public UserPresenceDataEntry GetUserPresenceData(UserData userData, string currentUserPictureHash)
    {
        try
        {
            log.TraceInfo("GetUserPresenceData", "{0} / UserId {1} / PbRefId {2} / PicHash {3}", userData.Username, userData.UserId, userData.PhonebookEntryRefId, currentUserPictureHash);
            UserPresenceDataEntry presenceData = cdsLib.GetUserPresenceData(userData.UserId);
            if (presenceData == null) return null;

            string userPictureHash = string.Empty;
            presenceData.PictureData = GetUserPicture(userData, out userPictureHash);
            presenceData.PictureHash = userPictureHash;
            // Equal hashes, including both being empty when no picture exists, blank the data but
            // keep PictureHash.
            if (presenceData.PictureHash == currentUserPictureHash)
                presenceData.PictureData = string.Empty;

            // Checked after the picture fetch, so an unready PhonebookWorker gives null even
            // though presence and picture were already obtained.
            if (!DataCollector.PhonebookWorker.IsWorkerReady)
            {
                log.TraceWarning("GetUserPresenceData", "PBXPhonebookEntry for user '{0}' ({1}) is null because the PhonebookWorker is NOT ready", userData.Username, userData.UserId);
                return null;
            }

            PBXPhonebookEntry entry = DataCollector.PhonebookWorker.GetPhonebookEntry(userData.PhonebookEntryRefId);
            // A missing entry is not treated as an error: state 0 and an empty forwarding are
            // returned with the rest of the data.
            if (entry == null)
            {
                presenceData.StateId = 0;
                presenceData.Forwarding = "";
                log.TraceWarning("GetUserPresenceData", "PBXPhonebookEntry for user '{0}' ({1}) is null. Returning defaults.", userData.Username, userData.UserId);
            }
            else
            {
                presenceData.StateId = entry.StateId;
                presenceData.Forwarding = entry.Forwarding;
            }

            // Tests the switch first, so GetTraceText is built only when verbose tracing is on.
            if (log.TraceSwitch.TraceVerbose) log.TraceVerbose("GetUserPresenceData", presenceData.GetTraceText());
            return presenceData;
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return null;
    }

    /// <summary>
    /// Returns the picture data as a string and its hash through the out parameter; both are empty
    /// rather than null when there is no picture or CDSlib returns null, and the data is empty on
    /// an exception. If several pictures exist, the first in list order is used.
    /// </summary>
    private string GetUserPicture(UserData userData, out string userPictureHash)
    {
        // Assigned before the try because an out parameter must be set on every return path.
        userPictureHash = string.Empty;
        try
        {
            ProxyClients.Files.FileListEntrySortableCollection list = cdsLib.GetUserPictureList(userData.UserId, true);
            if ((list == null) || (list.Count == 0))
            {
                log.TraceWarning("GetUserPicture", "No user picture found for '{0}' ({1})", userData.UserId, userData.Username);
                return string.Empty;
            }
            if (list.Count > 1)
            {
                log.TraceWarning("GetUserPicture", "Multiple user pictures found for '{0}' ({1}). Using first one.", userData.UserId, userData.Username);
            }

            ProxyClients.Files.FileListEntry data = list[0];

            log.TraceInfo("GetUserPicture", "User picture found for '{0}' (UserID {1} / {2} / LastModifiedUTC {3})", userData.Username, userData.UserId, data.Name, data.LastModificationUTC.DateTime);
            string userPictureData = cdsLib.GetUserPictureData(data, out userPictureHash);
            if (userPictureData == null) userPictureData = string.Empty;
            if (userPictureHash == null) userPictureHash = string.Empty;

            return userPictureData;
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return string.Empty;
    }

    /// <summary>
    /// Offline only unregisters this device and changes no presence flags. Every other state first
    /// registers the device, then sets the two rich presence flags: Available clears both, Away
    /// sets the first, DoNotDisturb sets the second. Any other state value only registers the
    /// device and returns true.
    /// </summary>
    public bool SetUserState(UserData userData, Common.UserState newUserState)
    {
        try
        {
            if (newUserState == Common.UserState.Offline)
            {
                if (cdsLib.UnregisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId))
                {
                    log.TraceInfo("SetUserState", "Device unregistered {0} ({1}) / AppId {2} / DeviceAppId {3}", userData.Username, userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.DeviceAppId);
                    return true;
                }
                else
                {
                    log.TraceError("SetUserState", "Device unregistration failed for {0} ({1}) / AppId {2} / DeviceAppId {3}", userData.Username, userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.DeviceAppId);
                    return false;
                }
            }

            // Runs for every state except Offline, so each state change passes the current device
            // name, host address, version, language and operating system data again.
            if (!cdsLib.RegisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.Name, userData.DeviceData.HostAddress, userData.ApplicationVersion.ToString(), userData.DeviceData.Language, userData.DeviceData.OperatingSystem, userData.DeviceData.OperatingSystemVersion))
                return false;

            if ((newUserState == Common.UserState.Available) && !cdsLib.SetUserRichPresenceState(userData.UserId, false, false))
                return false;

            if ((newUserState == Common.UserState.Away) && !cdsLib.SetUserRichPresenceState(userData.UserId, true, false))
                return false;

            if ((newUserState == Common.UserState.DoNotDisturb) && !cdsLib.SetUserRichPresenceState(userData.UserId, false, true))
                return false;

            return true;
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return false;
    }

    /// <summary>
    /// Thin wrapper; an exception gives false.
    /// </summary>
    public bool SetUserFreeText(int userId, string freeText)
    {
        try
        {
            return cdsLib.SetUserFreeText(userId, freeText);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return false;
    }


    /// <summary>
    /// CDSlib takes the picture as a file, so the base64 data is written to TEMP under the user's
    /// cleaned name with a .png extension, uploaded, then deleted. Returns false if writing the
    /// file fails, if the upload reports failure, or if an exception occurs before the upload
    /// completes.
    /// </summary>
    public bool SetUserPicture(UserData userData, string imageData)
    {
        bool success = false;
        try
        {
            log.TraceInfo("SetUserPicture", "{0} ({1})", userData.Username, userData.UserId);

            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            string noSpecialCharUsername = Common.GetCleanName(userData.Username, '_') + ".png";
            string fullTempImagePath = System.IO.Path.Combine(tempPath, noSpecialCharUsername);
            log.TraceVerbose("SetUserPicture", "Temp File Path: '{0}'", fullTempImagePath);

            if (!Common.GetFileFromBase64String(imageData, tempPath, noSpecialCharUsername, true)) // overwrite any existing image data.
                return false;

            // success is set before the delete, so an exception from File.Delete still returns the
            // upload's result.
            success = cdsLib.SetUserPicture(userData, tempPath, noSpecialCharUsername);

            System.IO.File.Delete(fullTempImagePath);
            log.TraceVerbose("SetUserPicture", "Temp File deleted ('{0}')", fullTempImagePath);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return success;
    }

    /// <summary>
    /// Returns CDSlib's result for removing the picture, or false if it throws.
    /// </summary>
    public bool RemoveUserPicture(UserData userData)
    {
        bool success = false;
        try
        {
            log.TraceInfo("RemoveUserPicture", "{0} ({1})", userData.Username, userData.UserId);

            success = cdsLib.RemoveUserPicture(userData);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
        }

        return success;
    }

    /// <summary>
    /// Converts a dialled number to +country form using the user's Plap, IntPrefix, LongDistPrefix,
    /// CountryCode and AreaCode. Numbers that are empty, already contain '+' or '@', or do not
    /// start with Plap are returned unchanged. Anything that matches none of the prefixes is
    /// treated as local: with Plap "0", CountryCode "41" and AreaCode "44", "0123" becomes
    /// "+4144123".
    /// </summary>
    private string MakeCanonicalNumber(string number, UserData userData)
    {
        try
        {
            if (string.IsNullOrEmpty(number)
                || number.Contains("+")
                || number.Contains("@")
                || !number.StartsWith(userData.Plap))
            {
                return number;
            }

            // The StartsWith test above guarantees the number begins with Plap, so Plap is
            // stripped before the other prefixes are tested.
            string prefix = number.Substring(0, userData.Plap.Length);
            if (prefix == userData.Plap)
                number = number.Substring(userData.Plap.Length);

            // International call
            prefix = number.Substring(0, userData.IntPrefix.Length);
            // Tested before the long-distance prefix, because when IntPrefix begins with
            // LongDistPrefix (as "00" and "0" do) the reverse order would treat international
            // numbers as long distance. Example with Plap "0" and IntPrefix "00": "00049301" loses
            // Plap to become "0049301", then becomes "+49301".
            if (prefix == userData.IntPrefix)
                return "+" + number.Substring(userData.IntPrefix.Length);

            // Long distance call
            prefix = number.Substring(0, userData.LongDistPrefix.Length);
            // With Plap "0", IntPrefix "00", LongDistPrefix "0" and CountryCode "41": "0044123"
            // becomes "044123", fails the IntPrefix test, and ends as "+4144123".
            if (prefix == userData.LongDistPrefix)
                return "+" + userData.CountryCode + number.Substring(userData.LongDistPrefix.Length);

            // Emergency Call
            prefix = number.Substring(0, 2);
            // Numbers starting with "11" after Plap removal get no country or area code.
            if (prefix == "11")
                return number;

            // Local Call
            return "+" + userData.CountryCode + userData.AreaCode + number;
        }
        catch (Exception ex)
        {
            // Substring throws when the remaining number is shorter than a prefix being tested,
            // for example under two characters at the "11" test. The method then returns number as
            // modified so far, with Plap already removed.
            log.TraceException(ex, true);
            log.TraceError("makeCanonicalNumber", "Conversion failed!");
        }

        return number;
    }
    #endregion


    #region Device Handling
    /// <summary>
    /// Makes the same registration call as SetUserState; an exception gives false and an error
    /// trace naming the user.
    /// </summary>
    public bool RegisterMobileDevice(UserData userData)
    {
        try
        {
            return cdsLib.RegisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.Name, userData.DeviceData.HostAddress, userData.ApplicationVersion.ToString(), userData.DeviceData.Language, userData.DeviceData.OperatingSystem, userData.DeviceData.OperatingSystemVersion);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
            log.TraceError("RegisterMobileDevice", "Failed for '{0}' ({1})", userData.Username, userData.UserId);
        }

        return false;
    }

    /// <summary>
    /// Removes only the device identified by DeviceAppId; an exception gives false.
    /// </summary>
    public bool UnregisterMobileDevice(UserData userData)
    {
        try
        {
            return cdsLib.UnregisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
            log.TraceError("UnregisterMobileDevice", "Failed for '{0}' ({1}) with DeviceAppId '{2}'", userData.Username, userData.UserId, userData.DeviceData.DeviceAppId);
        }

        return false;
    }

    /// <summary>
    /// Differs from UnregisterAllUserDevices only in the CDSlib call it makes; which devices are
    /// covered is decided by CDSlib.
    /// </summary>
    public bool UnregisterAllMobileDevices(UserData userData)
    {
        try
        {
            return cdsLib.UnregisterAllMobileDevices(userData.UserId);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
            log.TraceError("UnregisterAllMobileDevices", "Failed for '{0}' ({1})", userData.Username, userData.UserId);
        }

        return false;
    }

    /// <summary>
    /// Exceptions give false and an error trace naming the user.
    /// </summary>
    public bool UnregisterAllUserDevices(UserData userData)
    {
        try
        {
            return cdsLib.UnregisterAllUserDevices(userData.UserId);
        }
        catch (Exception ex)
        {
            log.TraceException(ex, true);
            log.TraceError("UnregisterAllUserDevices", "Failed for '{0}' ({1})", userData.Username, userData.UserId);
        }

        return false;
    }
    #endregion
}
