/*
 * Wraps the login for one configured IpPbx server in a connection object that the data collector
 * uses to authenticate mobile users and to read or change their forwardings, presence, call and
 * redial lists, phonebook data, pictures and device registrations. The constructor reads
 * credentials from Main.ConfigData for a server id and prepares a LibManager, but no facade exists
 * until Connect obtains them, checks that the account holds the administrator role and loads the
 * connected-site list. Most public operations call IsConnected first, which runs Connect again,
 * and then use the shared facades. Most of them log and return false or null on failure, while
 * Login, SetUserData and RemoveUserPicture throw. Phonebook results from LoadPBXPhonebook stay in
 * instance fields, read through properties, until they are cleared, and Dispose releases the
 * facades and the manager.
 */
using System;
using System.IO;
using System.Net.Sockets;
using SWConfigDataClientLib;
using SWConfigDataClientLib.Data;
using SWConfigDataClientLib.Proxies;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.ComplexDataTypes;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataClientLib.WSUserPhoneBook;
using SWConfigDataClientLib.WSPhoneClientFacade;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Utilities;
using IpPbx.WebAccess.Contract;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;

namespace IpPbx.WebAccess.DataCollector.Core
{
    /// <summary>
    /// One instance serves one configured server login. Facades, the cached site list and the
    /// phonebook arrays are instance state, so every caller that shares an instance also shares the
    /// last results stored in it.
    /// </summary>
    public class CDSlib : IDisposable
    {
        #region --- Declarations ---

        /// <summary>
        /// A static trace source shared by every instance. It is created once per type with a
        /// TraceSwitch named "CDSlib", so trace output from all servers goes through the same
        /// switch.
        /// </summary>
        private static STraceInfo _log = new STraceInfo(
            new System.Diagnostics.TraceSwitch("CDSlib", "CDSlib", "2"), typeof (CDSlib), true);

        /// <summary>
        /// The event log for the DataCollector service. Failures a user should see are written here
        /// in addition to the trace, with a pointer to the log file.
        /// </summary>
        private IpPbxEventLog _ipPbxEventLog;

        private LibManager _libManager; // manager for object creations
        /// <summary>
        /// The three facade fields are null until Connect fetches them from _libManager. Dispose
        /// hands each one back with FreeForReuse and then nulls it.
        /// </summary>
        private PhoneClientFacade _phoneClientFacade;
        private AdminFacade _adminFacade;
        private FilesFacade _filesFacade;
        /// <summary>
        /// Created on first use by LoadPBXPhonebook or GetPersonalPhonebook and then kept, so both
        /// methods share the same enumerator object.
        /// </summary>
        private UserPhoneBookEnum _userPhonebookEnum; // allow to retrieve from server the phonebook entries

        /// <summary>
        /// Set to true only after every step of Connect has succeeded. Once it is true, Connect
        /// returns at once without contacting the server again.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// Starts at -1 and Guid.Empty, meaning that no local site is known yet. LoadConnectedSites
        /// overwrites both from the row flagged as the local site.
        /// </summary>
        private int _siteId;
        private Guid _uniqueSiteId;
        /// <summary>
        /// Holds the configured credentials together with the service account's user id and admin
        /// flag, which Connect fills in. Login builds separate UserData objects for each user
        /// rather than returning this one.
        /// </summary>
        private UserData _serverData;
        /// <summary>
        /// The cached result of GetConnectedSites. GetLocalSiteIdByUniqueSiteId searches it and
        /// reloads it once when a lookup misses.
        /// </summary>
        private ConnectedSiteEntrySortableCollection _connectedSites;

        #endregion

        #region --- Properties ---

        /// <summary>
        /// These properties expose the arrays filled by the last LoadPBXPhonebook call. They return
        /// null before the first load and after ClearPBXPhonebookCollections.
        /// </summary>
        public long[] PhonebookDeletedEntries { get { return _pbDeletedEntries; } }
        public long PhonebookServerTimeStamp { get { return _pbServerTimeStamp; } }
        public long PhonebookServerProcessRef { get { return _pbServerProcessRef; } }
        public TPBXPhonebookUserData[] PhonebookUserData { get { return _pbUserData; } }
        public TPBXPhonebookGroupData[] PhonebookGroupData { get { return _pbGroupData; } }
        public TPBXPhonebookStatusEntry2[] PhonebookStatusData { get { return _pbStatusEntryData; } }
        public TPBXPhonebookRichStatusEntry[] PhonebookRichStatusData { get { return _pbRichStatusEntryData; } }
        public TPBXPhonebookPublicNumberData[] PhonebookPublicNumberData { get { return _pbPublicNumberData; } }
        public TPBXEditablePhonebookEntryData[] PhonebookEditablePhonebookData { get { return _pbEditablePhonebookEntryData; } }
        public TPBXPhonebookExternalNumberData[] PhonebookExternalNumberData { get { return _pbExternalNumberData; } }
        public TPBXPhonebookInternalNumberData[] PhonebookInternalNumberData { get { return _pbInternalNumberData; } }

        // Make sure the collection is not used for other users as well
        private long[] _pbDeletedEntries;
        /// <summary>
        /// The server timestamp from the last load. ClearPBXPhonebookCollections leaves it
        /// untouched, so it survives a clear.
        /// </summary>
        private long _pbServerTimeStamp;
        /// <summary>
        /// The server process reference from the last load, where zero means no load has been
        /// recorded yet. LoadPBXPhonebook compares each new value against it.
        /// </summary>
        private long _pbServerProcessRef;

        private TPBXPhonebookUserData[] _pbUserData;
        private TPBXPhonebookGroupData[] _pbGroupData;
        private TPBXPhonebookStatusEntry2[] _pbStatusEntryData;
        private TPBXPhonebookRichStatusEntry[] _pbRichStatusEntryData;
        private TPBXPhonebookPublicNumberData[] _pbPublicNumberData;
        private TPBXEditablePhonebookEntryData[] _pbEditablePhonebookEntryData;
        private TPBXPhonebookExternalNumberData[] _pbExternalNumberData;
        private TPBXPhonebookInternalNumberData[] _pbInternalNumberData;
        /// <summary>
        /// Filled by every load, but no property exposes it and HasPBXPhonebookChanged does not
        /// count it.
        /// </summary>
        private TPBXPhonebookSiteData[] _pbSiteData;

        #endregion

        #region --- Constructors ---

        /// <summary>
        /// Reads the login row at index serverId. If the username, password or address is blank or
        /// whitespace, it only logs and returns. In that case _libManager and _serverData stay
        /// null, _siteId stays 0 and _isConnected stays false.
        /// </summary>
        public CDSlib(int serverId)
        {
            // Created before the config check so that the event log exists even when the
            // constructor returns early.
            _ipPbxEventLog = new IpPbxEventLog(IpPbxEventLog.IpPbxService.DataCollector, "Please read the log file to get more information.", false);

            var settingsRow = Main.ConfigData.Settings.Logins[serverId];

            if (string.IsNullOrWhiteSpace(settingsRow.Username) ||
                string.IsNullOrWhiteSpace(settingsRow.Password) ||
                string.IsNullOrWhiteSpace(settingsRow.ServerAddress))
            {
                _log.TraceError("ctor", "CDS connection Init failed (ServerId {0}). Some of the config values are invalid.", serverId);
                return;
            }

            _log.TraceInfo("ctor", "Init CDS connection ({0} / {1})", settingsRow.Username, settingsRow.ServerAddress);

            // Only stores settings. No network call happens until Connect asks the manager for
            // facades.
            _libManager = new LibManager()
            {
                Username = settingsRow.Username,
                Password = settingsRow.Password,
                WSBaseUrl = settingsRow.ServerAddress,
                AuthenticationMode = SProxyObject.AuthenticationMode.SSOTFromSWxSec,
                BaseProtocol = SProxyObject.BaseProtocol.Http
            };

            // Keeps a copy of the credentials so that Connect can record the account's user id and
            // admin flag here, and so that log messages can name the server address.
            _serverData = new UserData()
            {
                ServerId = serverId,
                Username = settingsRow.Username,
                Password = settingsRow.Password,
                ServerAddress = settingsRow.ServerAddress
            };

            // Placeholder site values that stay in place until LoadConnectedSites finds the local
            // site.
            _siteId = -1;
            _uniqueSiteId = Guid.Empty;
            _isConnected = false;

            _log.TraceInfo("ctor", "Init complete for '{0}'", settingsRow.Name);
        }

        #endregion

        #region --- Finish ---

        public void Dispose()
        {
            Dispose(true); // disposing parameter determines how to free the resources
            GC.SuppressFinalize(this); // dispose was called explicity so we don't need to invoke the destructor.
        }

        /// <summary>
        /// Releases the facades first and the manager that produced them last, nulling each field.
        /// A second call therefore finds nothing to free. Cached phonebook arrays and the
        /// connected-site list are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_adminFacade != null) { _adminFacade.FreeForReuse(); _adminFacade = null; }

                if (_filesFacade != null) { _filesFacade.FreeForReuse(); _filesFacade = null; }

                if (_phoneClientFacade != null) { _phoneClientFacade.FreeForReuse(); _phoneClientFacade = null; }

                if (_userPhonebookEnum != null) { _userPhonebookEnum.FreeForReuse(); _userPhonebookEnum = null; }

                if (_libManager != null) { _libManager.FreeForReuse(); _libManager = null; }
            }
        }

        #endregion

        #region --- Connection ---

        /// <summary>
        /// Returns true at once when already connected. Otherwise it fetches three facades, asks
        /// the server for the account's user id and administrator role, and loads the connected
        /// sites. Each known exception type is traced silently and written to the event log with
        /// its own message. Every failure yields false, and because _isConnected then stays false,
        /// the next call repeats the whole sequence.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (_isConnected)
                    return true;

                _adminFacade = _libManager.GetAdminFacade();
                _phoneClientFacade = _libManager.GetPhoneClientFacade();
                _filesFacade = _libManager.GetFilesFacade();

                // These are the first server round trips, so an unreachable server or rejected
                // credentials show up here as SocketException, STimeoutException or
                // SSecurityAccessException.
                _serverData.UserId = _phoneClientFacade.GetCurrentUserID();
                _serverData.IsSystemAdmin = _phoneClientFacade.HasRole(BuildInRoles.Administrator);

                // An account without the administrator role is turned into e571 so that the
                // matching catch below can log the missing rights in plain words.
                if (!_serverData.IsSystemAdmin)
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e571);

                _serverData.IsAuthenticated = true;

                // Its boolean result is ignored. Failing to load the sites or to find the local
                // site does not stop the connection from counting as established, and the site id
                // then stays -1.
                LoadConnectedSites();

                _log.TraceInfo("Connect", "CDS Connection to server '{0}' successfully establised", _serverData.ServerAddress);
                _isConnected = true;
                return true;
            }
            catch (SocketException ex)
            {
                _log.TraceExceptionVerbose(ex, isSilent: true);
                _ipPbxEventLog.LogError("IpPbx Server '{0}' is not reachable (SocketException).", _serverData.ServerAddress);
            }
            catch (STimeoutException ex)
            {
                _log.TraceExceptionVerbose(ex, isSilent: true);
                _ipPbxEventLog.LogError("IpPbx Server '{0}' is not reachable (Timeout).", _serverData.ServerAddress);
            }
            catch (SSecurityAccessException ex)
            {
                _log.TraceExceptionVerbose(ex, isSilent: true);
                _ipPbxEventLog.LogError("The Connection to the IpPbx Server '{0}' could not be established. The authentication failed.", _serverData.ServerAddress);
            }
            catch (IpPbx.WebAccess.Tools.Exceptions.WABaseException ex)
            {
                // A WABaseException with any other code falls through without an event-log entry.
                // Only the trace at the end records that failure.
                if (ex.IpPbxResponseCode == IpPbxWeb.IpPbxResponseCode.e571)
                {
                    _ipPbxEventLog.LogError("The Connection to the IpPbx Server '{0}' could not be established. {1}",
                                            _serverData.ServerAddress,
                                            "The WebAccess user does not have the required 'System Administrator' rights.");
                }
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogError("An exception occurred for IpPbx Server '{0}'.", _serverData?.ServerAddress);
            }

            // Every catch branch reaches this line, so each failed attempt leaves exactly one
            // error trace besides its specific message.
            _log.TraceError("Connect", "CDS Connection failed for IpPbx Server '{0}'", _serverData?.ServerAddress);
            return false;
        }

        /// <summary>
        /// Does not just read a flag: it calls Connect, which may open a new connection. The
        /// methodName argument only labels the error trace.
        /// </summary>
        public bool IsConnected(string methodName)
        {
            if (Connect())
                return true;

            _log.TraceError(methodName, "No CDS connection to {0}. Connection lost?", _serverData?.ServerAddress);
            return false;
        }

        #endregion

        #region --- Login ---

        /// <summary>
        /// Validates the arguments, then checks in order: the name resolves to an id above zero,
        /// the account is not locked, IpPbx login is allowed, the hashed password and nonce
        /// authenticate, and the mobile feature is licensed and enabled. A failed check throws
        /// WASecurityException with its own code, which is logged as a warning and rethrown. Any
        /// other exception is logged and wrapped as e500. On success it returns a freshly built
        /// UserData.
        /// </summary>
        public UserData Login(string username, string hashedPassword, string nonce, Version applicationVersion)
        {
            try
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(hashedPassword))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e400, "Username and/or password parameter is empty");
                }
                if (string.IsNullOrEmpty(nonce))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e400, "Nonce parameter is empty");
                }
                if (applicationVersion == null)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e400, "Application Version parameter is empty");
                }

                _log.TraceInfo("Login", "{0} is logging on (v{1})", username, applicationVersion);

                // Reconnects if needed. Without a connection, the facade calls below have nothing
                // to work with.
                if (!IsConnected("Login"))
                {
                    var exceptionMessage = string.Format("The CDS Connection to server '{0}' is not available anymore", _serverData.ServerAddress);
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e500, exceptionMessage);
                }

                // Check if username exists
                var userId = 0;
                PhoneClientViewEntry phoneClientViewEntry = null;

                // Any exception from the lookup is traced and replaced by e470, the same code the
                // password check below uses. A caller therefore sees one code for both cases.
                try
                {
                    userId = _phoneClientFacade.GetUserIdByUserName(username);
                }
                catch (Exception ex)
                {
                    _log.TraceExceptionVerbose(ex, isSilent: true);
                    throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e470);
                }

                // Zero or negative ids are treated like a failed lookup.
                if (userId < 1)
                    throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e470);

                phoneClientViewEntry = _phoneClientFacade.GetPhoneClientConfigurationView(userId);

                // A missing lock flag counts as locked, so only an explicit false lets the login
                // continue.
                if (phoneClientViewEntry.IsbLockedNull || phoneClientViewEntry.bLocked)
                    throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e471);

                // Likewise, a missing login-allowed flag denies the login, and only an explicit
                // true passes.
                if (phoneClientViewEntry.IsIpPbxLoginAllowedNull || !phoneClientViewEntry.IpPbxLoginAllowed)
                    throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e472);

                // Validate user info
                var success = false;
                // Exceptions from the check are swallowed here, so success simply stays false and
                // the block below handles the failure. On success, userId is replaced by the id
                // the authentication call returns.
                try
                {
                    // Use new "hashed" authentication method with nonce
                    userId = _phoneClientFacade.CheckIpPbxUserAuthenticationEx(username, hashedPassword, nonce);
                    success = true;
                }
                catch (Exception ex)
                {
                    _log.TraceExceptionVerbose(ex, isSilent: false);
                }

                    // Every failed password check increments the server's failed-attempt counter.
                    // If that increment reports the account as now locked, e478 is thrown instead
                    // of e470.
                    if (!success)
                    {
                        var accountLocked = false;
                        _phoneClientFacade.IncreaseFailedLoginAttempts(username, out accountLocked);
                        if (accountLocked)
                            throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e478);
                        throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e470);
                    }
                // Ensure that all needed features are available
                _log.TraceVerbose("Login", "Checking user features");
                // Asks about a single feature. The code then reads the Licensed and Enabled flags
                // from the same list it passed to CheckFeatureList.
                var features = new FeatureList();
                var feature = new Feature(FeatureListBase.SClFeatureVelvodexMobile);
                features.Add(FeatureListBase.SClFeatureVelvodexMobile, feature);
                _phoneClientFacade.CheckFeatureList(userId, features);

                // Both flags must be true. For example, licensed but disabled still gives e475.
                if (!features[FeatureListBase.SClFeatureVelvodexMobile].Licensed ||
                    !features[FeatureListBase.SClFeatureVelvodexMobile].Enabled)
                {
                    throw new WASecurityException(IpPbxWeb.IpPbxResponseCode.e475);
                }

                features = null;
                feature = null;

                // The configuration view was read before authentication, and its values are what
                // the returned UserData carries.
                return GetUserData(phoneClientViewEntry);
            }
            catch (WASecurityException ex)
            {
                // The warning includes the user name and the exception's internal message. The
                // original exception and its response code are then rethrown unchanged.
                var logMessage = string.Format("Login failed for user '{0}'. {1}", username, ex.IpPbxInternalMessage);
                _log.TraceWarning("Login", logMessage);
                _ipPbxEventLog.LogWarning(logMessage);

                throw;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogError("Login failed for user '{0}'.", username);

                throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e500, ex);
            }
        }

        /// <summary>
        /// Builds a session's UserData from the configuration view, then makes further server calls
        /// for numbers, mobile ids and picture permissions. Nullable view columns are copied only
        /// when they are not null, so otherwise those fields keep whatever UserData starts with.
        /// SiteId comes from the facade, while UniqueSiteId comes from the value cached by
        /// LoadConnectedSites.
        /// </summary>
        private UserData GetUserData(PhoneClientViewEntry phoneClientViewEntry)
        {
            UserData userData = new UserData();

            _log.TraceVerbose("Login", "Collect basic user information");
            userData.UserId = phoneClientViewEntry.UserID;
            userData.ServerId = _serverData.ServerId;
            userData.Username = phoneClientViewEntry.Name;
            userData.ServerAddress = _serverData.ServerAddress;
            userData.SiteId = _phoneClientFacade.GetLocalSiteId();
            userData.UniqueSiteId = GetLocalUniqueSiteId();
            userData.IsAuthenticated = true;
            userData.MaxCallerListLength = phoneClientViewEntry.MaxPhoneCallListLen;
            userData.MaxRedialListLength = phoneClientViewEntry.MaxRedialListLen;

            if (!phoneClientViewEntry.IsPasswordPolicyEnabledNull)
            {
                var passwordPolicyEnabled = phoneClientViewEntry.PasswordPolicyEnabled;
                // The policy is stored as a byte. Only the value 1 sets the flag; for example, 0
                // or 2 leaves it unset.
                if (passwordPolicyEnabled.Equals((byte)1)) // isEnabled
                {
                    userData.IsPasswordPolicyEnabled = true;
                }
            }

            if (!phoneClientViewEntry.IsPasswordExpiredNull)
            {
                userData.IsPasswordExpired = phoneClientViewEntry.PasswordExpired;
            }

            if (!phoneClientViewEntry.IsMobileExtensionEnabledNull)
            {
                userData.IsMobilityEnabled = phoneClientViewEntry.MobileExtensionEnabled;
            }
            if (!phoneClientViewEntry.IsEMailAddressNull)
            {
                userData.MailAddress = phoneClientViewEntry.EMailAddress;
            }
            // These dialing fields are copied without the null checks used above.
            userData.AreaCode = phoneClientViewEntry.AreaCode;
            userData.CountryCode = phoneClientViewEntry.CountryCode;
            userData.Plap = phoneClientViewEntry.PublicAccessPrefixes;
            userData.IntPrefix = phoneClientViewEntry.InternationalCallPrefix;
            userData.LongDistPrefix = phoneClientViewEntry.LongDistCallPrefix;
            phoneClientViewEntry = null;

            _log.TraceVerbose("Login", "Get user phone numbers");
            // Each mapping adds one triple of internal, public and group number. An empty result
            // adds none.
            var userNumberMappings = _phoneClientFacade.GetUserAndGroupMappings(userData.UserId).CreateSortableFilterCollection();
            if (userNumberMappings.Count > 0)
            {
                foreach (var item in userNumberMappings)
                {
                    userData.AddNumber(item.InternalNumber, item.PublicNumber, item.GroupNumber);
                }
            }

            // Get User MIN/MobileIds
            _log.TraceVerbose("Login", "Get User MobileIds");
            // Every mobile id the server returns is appended in order to the UserData list.
            var minList = _phoneClientFacade.GetUserMINs(userData.UserId);
            for (var i = 0; i < minList.Count; i++)
            {
                userData.MobileIds.Add(minList[i]);
            }

            // Requests exactly two profile elements by name, and they are read only when both come
            // back.
            var userProfileElementsName = new SStringList { "ChangeOwnUserPictureAllowed", "UploadOwnUserPictureAllowed" };
            var userProfileElements = _phoneClientFacade.GetUserProfileElements(userData.UserId, userProfileElementsName);

            // Any count other than two, including a partial answer of one element, turns both
            // picture rights off.
            if (userProfileElements.Count == 2)
            {
                userData.CanChangeUserPicture = userProfileElements["ChangeOwnUserPictureAllowed"].ValueInt == 1;
                userData.CanUploadUserPicture = userProfileElements["UploadOwnUserPictureAllowed"].ValueInt == 1;
            }
            else
            {
                // Workaround: Seems to be a bug in our API or a problem with old login
                // Users who have only an BLOB but no FILE can not change the user picture
                // Seems to be a problem of these old BLOB users.
                // Workaround: Return nothing for this users. (Admin)
                _log.TraceWarning("Login", "User does not have a BLOB!!!");
                userData.CanChangeUserPicture = false;
                userData.CanUploadUserPicture = false;
            }

            _log.TraceVerbose("Login", "ChangeOwnUserPictureAllowed: {0}", userData.CanChangeUserPicture);
            _log.TraceVerbose("Login", "UploadOwnUserPictureAllowed: {0}", userData.CanUploadUserPicture);

            _ipPbxEventLog.LogInfo("User '{0}' logged on successfully.", userData.Username, userData.UserId);

            return userData;
        }

        /// <summary>
        /// Only changes the password for currentUserData.UserId on the server; no other UserData
        /// field is sent. It uses _phoneClientFacade without calling IsConnected first, so an
        /// earlier successful Connect is required. WABaseException is logged and rethrown, and
        /// other errors are wrapped as e500.
        /// </summary>
        public void SetUserData(string newPassword, UserData currentUserData)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(newPassword))
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e400, "Password parameter is invalid");

                if (currentUserData == null)
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e400, "UserData parameter is invalid");

                _log.TraceInfo("SetLogin", "Username: {0} / UserId: {1}", currentUserData.Username, currentUserData.UserId);

                _phoneClientFacade.SetPassword(currentUserData.UserId, newPassword, false);

                _ipPbxEventLog.LogInfo("User '{0}' has set a new password successfully.", currentUserData.Username);
            }
            catch (WABaseException ex)
            {
                _ipPbxEventLog.LogWarning("SetUserData failed for user '{0}'. {1}", currentUserData.Username, ex.IpPbxInternalMessage);
                throw;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetUserData failed.");

                throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e500, ex);
            }
        }

        #endregion

        #region --- PC PhoneBook ---

        /// <summary>
        /// Fetches the whole PBX phonebook, or the changes since timestamp, in one call that writes
        /// its results directly into the instance fields. The first argument 0 and the two true
        /// flags are fixed, while allEntries and timestamp are passed through. Returns false when
        /// not connected, on any exception, or when the server process reference changed. In that
        /// last case the new data is already stored in the fields.
        /// </summary>
        public bool LoadPBXPhonebook(bool allEntries, long timestamp)
        {
            _log.TraceVerbose("LoadPBXPhonebook", "Reload: {0} / TS: {1}", allEntries, timestamp);

            if (!IsConnected("LoadPBXPhonebook"))
                return false;

            try
            {
                if (_userPhonebookEnum == null)
                    _userPhonebookEnum = _libManager.GetUserPhoneBookEnum();

                // Saves the previous reference before the out parameters overwrite it.
                var processRef = _pbServerProcessRef;

                _userPhonebookEnum.GetPBXPhonebookElements2(
                    0,
                    allEntries,
                    true,
                    true,
                    timestamp,
                    out _pbDeletedEntries,
                    out _pbExternalNumberData,
                    out _pbEditablePhonebookEntryData,
                    out _pbInternalNumberData,
                    out _pbPublicNumberData,
                    out _pbUserData,
                    out _pbGroupData,
                    out _pbSiteData,
                    out _pbStatusEntryData,
                    out _pbRichStatusEntryData,
                    out _pbServerTimeStamp,
                    out _pbServerProcessRef);

                // A previous value of zero means no earlier load, so the first load passes. For
                // example, previous 17 and new 17 is accepted, while previous 17 and new 23
                // returns false and keeps 23 for the next comparison.
                if (processRef != 0 && processRef != _pbServerProcessRef)
                {
                    _log.TraceError("LoadPBXPhonebook", "New ServerProcessRef ({0} -> {1})", processRef, _pbServerProcessRef);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("LoadPBXPhonebook failed.");
            }

            return false;
        }

        /// <summary>
        /// Nulls all ten phonebook arrays, including the site data, so the properties return null
        /// until the next load. The timestamp and process reference are kept, so the next load
        /// still compares against the last reference.
        /// </summary>
        public bool ClearPBXPhonebookCollections()
        {
            try
            {
                _pbDeletedEntries = null;
                _pbExternalNumberData = null;
                _pbEditablePhonebookEntryData = null;
                _pbInternalNumberData = null;
                _pbPublicNumberData = null;
                _pbUserData = null;
                _pbGroupData = null;
                _pbSiteData = null;
                _pbStatusEntryData = null;
                _pbRichStatusEntryData = null;

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("ClearPBXPhonebookCollections failed.");
            }

            return false;
        }

        /// <summary>
        /// Adds up the lengths of nine arrays from the last load, every one except the site data,
        /// and reports a change when the sum is above zero. For example, 0 deletions plus 2 user
        /// entries gives 2, which returns true. Call it only after a successful LoadPBXPhonebook
        /// and before ClearPBXPhonebookCollections, because each array is read for its Length.
        /// </summary>
        public bool HasPBXPhonebookChanged()
        {
            var count = 0;
            count += _pbDeletedEntries.Length;
            count += _pbUserData.Length;
            count += _pbGroupData.Length;
            count += _pbEditablePhonebookEntryData.Length;
            count += _pbInternalNumberData.Length;
            count += _pbPublicNumberData.Length;
            count += _pbExternalNumberData.Length;
            count += _pbStatusEntryData.Length;
            count += _pbRichStatusEntryData.Length;

            if (count > 0)
                return true;
            return false;
        }

        #endregion

        #region --- Forwardings ---

        /// <summary>
        /// Reads the user's configuration view and returns three entries in the fixed order Busy,
        /// NoReply, Unconditional. Returns null when not connected or on any error.
        /// </summary>
        public Forwardings GetForwardings(int userId)
        {
            if (!IsConnected("GetForwardings"))
                return null;

            try
            {
                var forwardinData = new Forwardings();
                var uv = _phoneClientFacade.GetPhoneClientConfigurationView(userId);

                var isEnabled = false;
                // ForwardingType: Busy
                isEnabled = true;
                // Enabled only when the flag column is present and not zero.
                if (uv.IsbFwdOnBusyNull || uv.bFwdOnBusy == 0) { isEnabled = false; }

                // A null number or the literal "voicemail" becomes an entry with an empty number
                // and the voicemail flag true. Any other value is kept as the number with the flag
                // false. For example, "123" with bFwdOnBusy 1 gives Busy, "123", false, true.
                if (uv.IsFwdOnBusyNumberNull || uv.FwdOnBusyNumber == "voicemail")
                {
                    forwardinData.Add(new ForwardingEntry(ForwardingEntry.Type.Busy, String.Empty, true, isEnabled));
                }
                else
                {
                    forwardinData.Add(new ForwardingEntry(ForwardingEntry.Type.Busy, uv.FwdOnBusyNumber, false, isEnabled));
                }

                // ForwardingType: NoReply
                isEnabled = true;
                if (uv.IsbFwdOnNoAnswerNull || uv.bFwdOnNoAnswer == 0) { isEnabled = false; }

                if (uv.IsFwdOnNoAnswerNumberNull || uv.FwdOnNoAnswerNumber == "voicemail")
                {
                    // NoReply entries also carry the timeout, which is read here without a null
                    // check on either branch.
                    forwardinData.Add(new ForwardingEntry(ForwardingEntry.Type.NoReply, String.Empty, uv.FwdOnNoAnswerTimeout, true, isEnabled));
                }
                else
                {
                    forwardinData.Add(new ForwardingEntry(ForwardingEntry.Type.NoReply, uv.FwdOnNoAnswerNumber, uv.FwdOnNoAnswerTimeout, false, isEnabled));
                }

                // ForwardingType: Unconditional
                isEnabled = true;
                // Unconditional forwarding uses the DefaultFwd columns. Its flag and number follow
                // the same null and "voicemail" rules as Busy.
                if (uv.IsbDefaultFwdNull || uv.bDefaultFwd == 0) { isEnabled = false; }

                if (uv.IsDefaultFwdNumberNull || uv.DefaultFwdNumber == "voicemail")
                {
                    forwardinData.Add(new ForwardingEntry(ForwardingEntry.Type.Unconditional, String.Empty, true, isEnabled));
                }
                else
                {
                    forwardinData.Add(new ForwardingEntry(ForwardingEntry.Type.Unconditional, uv.DefaultFwdNumber, false, isEnabled));
                }

                return forwardinData;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetForwardings failed.");
            }

            return null;
        }

        /// <summary>
        /// Sends a new UserEntry that sets only the busy number and its flag. The flag is stored as
        /// 1 or 0, the encoding GetForwardings tests against zero. The destination is written as
        /// given, with no "voicemail" mapping.
        /// </summary>
        public bool SetBusyFwd(int userId, string destinationNumber, bool isEnabled)
        {
            if (!IsConnected("SetBusyFwd"))
                return false;

            try
            {
                _log.TraceVerbose("SetBusyFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + isEnabled.ToString());

                var userEntry = new UserEntry();

                userEntry.FwdOnBusyNumber = destinationNumber;
                if (isEnabled) { userEntry.bFwdOnBusy = 1; }
                else { userEntry.bFwdOnBusy = 0; }

                _phoneClientFacade.UpdateUser(userId, userEntry);
                userEntry = null;

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetBusyFwd failed.");
            }

            return false;
        }

        /// <summary>
        /// Works like SetBusyFwd and also sends the wait time. The wait time goes unchecked into
        /// FwdOnNoAnswerTimeout, the column GetForwardings reads back.
        /// </summary>
        public bool SetNoReplyFwd(int userId, string destinationNumber, int waitTime, bool isEnabled)
        {
            if (!IsConnected("SetNoReplyFwd"))
                return false;

            try
            {
                _log.TraceVerbose("SetNoReplyFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + waitTime.ToString() + " / " + isEnabled.ToString());

                var userEntry = new UserEntry();

                userEntry.FwdOnNoAnswerNumber = destinationNumber;
                userEntry.FwdOnNoAnswerTimeout = waitTime;
                if (isEnabled) { userEntry.bFwdOnNoAnswer = 1; }
                else { userEntry.bFwdOnNoAnswer = 0; }

                _phoneClientFacade.UpdateUser(userId, userEntry);
                userEntry = null;

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetNoReplyFwd failed.");
            }

            return false;
        }

        /// <summary>
        /// Writes to the DefaultFwd columns, which GetForwardings reports as the Unconditional
        /// entry.
        /// </summary>
        public bool SetUnconditionalFwd(int userId, string destinationNumber, bool isEnabled)
        {
            if (!IsConnected("SetUnconditionalFwd"))
                return false;

            try
            {
                _log.TraceVerbose("SetUnconditionalFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + isEnabled.ToString());

                var userEntry = new UserEntry();

                userEntry.DefaultFwdNumber = destinationNumber;
                if (isEnabled) { userEntry.bDefaultFwd = 1; }
                else { userEntry.bDefaultFwd = 0; }

                _phoneClientFacade.UpdateUser(userId, userEntry);
                userEntry = null;

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetUnconditionalFwd failed.");
            }

            return false;
        }

        #endregion

        #region --- PB ---

        /// <summary>
        /// Shares the lazily created _userPhonebookEnum with LoadPBXPhonebook. ExecuteFilterAll
        /// runs with an empty ordering list, and the result is built from the enumerator's primary
        /// collection. Returns null when not connected or on error.
        /// </summary>
        public UserPhoneBookEntrySortableCollection GetPersonalPhonebook(int userId)
        {
            if (!IsConnected("GetPersonalPhonebook"))
                return null;

            try
            {
                if (_userPhonebookEnum == null)
                    _userPhonebookEnum = _libManager.GetUserPhoneBookEnum();

                _userPhonebookEnum.ExecuteFilterAll(userId, new OrderByList(), true);
                return _userPhonebookEnum.PrimaryCollection.CreateSortableFilterCollection();

            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetPersonalPhonebook failed.");
            }

            return null;
        }

        #endregion

        #region --- CP/RD ---

        /// <summary>
        /// Returns null both when there is no connection and when the server call fails, so a
        /// caller cannot tell those cases apart from the return value alone.
        /// </summary>
        public UserPhoneCallListEntrySortableCollection GetCallerList(int userId)
        {
            if (!IsConnected("GetCallerList"))
                return null;

            try
            {
                return _phoneClientFacade.GetUserPhoneCallList(userId, false).CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetCallerList failed.");
            }

            return null;
        }

        /// <summary>
        /// Returns true only if the server delete call finished without an exception.
        /// </summary>
        public bool ClearCallerList(int userId)
        {
            if (!IsConnected("ClearCallerList"))
                return false;

            try
            {
                _log.TraceVerbose("ClearCallerList", "UserId " + userId.ToString());
                _phoneClientFacade.DeleteUserPhoneCalls(userId);

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("ClearCallerList failed.");
            }

            return false;
        }

        /// <summary>
        /// Like GetCallerList, but for redial items; null stands for either no connection or an
        /// error.
        /// </summary>
        public RedialItemEntrySortableCollection GetRedialList(int userId)
        {
            if (!IsConnected("GetRedialList"))
                return null;

            try
            {
                return _phoneClientFacade.GetRedialItems(userId).CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetRedialList failed.");
            }

            return null;
        }

        /// <summary>
        /// Returns true only if the server delete of the redial items finished without an
        /// exception.
        /// </summary>
        public bool ClearRedialList(int userId)
        {
            if (!IsConnected("ClearRedialList"))
                return false;

            try
            {
                _log.TraceVerbose("ClearRedialList", "UserId " + userId.ToString());
                _phoneClientFacade.DeleteRedialItems(userId);

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("ClearRedialList failed.");
            }

            return false;
        }

        #endregion

        #region --- Rich User Presence ---

        /// <summary>
        /// The server also returns an expiration, but only the away flag, do-not-disturb flag and
        /// free text go into the returned entry.
        /// </summary>
        public UserPresenceDataEntry GetUserPresenceData(int userId)
        {
            if (!IsConnected("GetUserPresenceData"))
                return null;

            try
            {
                _log.TraceInfo("GetUserPresenceData", "UserId {0}", userId);

                bool isAway, isDnd;
                var freeText = "";
                SDateTime expirationDateTime;

                freeText = _phoneClientFacade.GetUserPresenceDataEx(userId, out isAway, out isDnd, out expirationDateTime);

                var userPresenceDataEntry = new UserPresenceDataEntry(userId, isAway, isDnd, freeText);
                return userPresenceDataEntry;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetUserPresenceData failed.");
            }

            return null;
        }

        /// <summary>
        /// Passes DateTime.MaxValue as the expiration to the four-argument overload.
        /// </summary>
        public bool SetUserRichPresenceState(int userId, bool isAway, bool isDND)
        {
            return SetUserRichPresenceState(userId, isAway, isDND, DateTime.MaxValue);
        }

        public bool SetUserRichPresenceState(int userId, bool isAway, bool isDND, DateTime stateExpiration)
        {
            if (!IsConnected("SetUserRichPresenceState"))
                return false;

            try
            {
                _log.TraceInfo("SetUserRichPresenceState", "UserId {0} / Away {1} / DND {2} / Exp {3}", userId, isAway, isDND, stateExpiration);

                _phoneClientFacade.SetUserPresenceData(userId, isAway, isDND, new SDateTime(stateExpiration));

                // The device away state is reset only when both flags are false. Setting either
                // flag leaves the device state untouched.
                if (!isAway && !isDND)
                {
                    _phoneClientFacade.ResetDeviceAwayState(userId);
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetUserRichPresenceState failed.");
            }

            return false;
        }

        /// <summary>
        /// Sets the free text, then reads the current appointment text and writes it back with
        /// SDateTime.MinValue() as its expiration. The appointment text stays the same while its
        /// expiration is replaced. A failure in any of the three calls returns false, even after
        /// the free text was already stored.
        /// </summary>
        public bool SetUserFreeText(int userId, string freeText)
        {
            if (!IsConnected("SetUserFreeText"))
                return false;

            try
            {
                _log.TraceInfo("SetUserFreeText", "UserId {0} / Text: {1}", userId, freeText);

                _phoneClientFacade.SetUserFreeText(userId, freeText);

                SDateTime expirationDateTime;
                string freeText1 = _phoneClientFacade.GetUserAppointmentText(userId, out expirationDateTime);

                _phoneClientFacade.SetUserAppointmentText(userId, freeText1, SDateTime.MinValue());

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetUserFreeText failed.");
            }

            return false;
        }

        #endregion

        #region --- Site ---

        /// <summary>
        /// Returns the value cached by LoadConnectedSites, or -1 before the local site has been
        /// found.
        /// </summary>
        public int GetLocalSiteId()
        {
            return _siteId;
        }

        /// <summary>
        /// Returns Guid.Empty until LoadConnectedSites finds a row flagged as the local site.
        /// </summary>
        public Guid GetLocalUniqueSiteId()
        {
            return _uniqueSiteId;
        }

        /// <summary>
        /// Replaces the cached list, then takes the first row flagged as local and stores its GUID
        /// and id. Returns true only when such a row exists. If fetching throws, the previous list
        /// stays in _connectedSites, so a failed refresh can still search, and report the count of,
        /// the old list.
        /// </summary>
        private bool LoadConnectedSites()
        {
            try
            {
                _connectedSites = _adminFacade.GetConnectedSites().CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
            }

            if (_connectedSites == null || _connectedSites.Count == 0)
            {
                _log.TraceError("LoadConnectedSites", "Connected Sites could not be loaded for server '{0}'", _serverData.ServerAddress);
                return false;
            }

            _log.TraceInfo("LoadConnectedSites", "Connected Sites loaded for server '{0}' (Count: {1})", _serverData.ServerAddress, _connectedSites.Count);

            foreach (var row in _connectedSites)
            {
                if (row.IsLocalSite)
                {
                    _uniqueSiteId = row.SiteGUID;
                    _siteId = row.ConnectedIpPbxID;

                    _log.TraceInfo("LoadConnectedSites", "Found Unique SiteId for server '{0}' ({1})", _serverData.ServerAddress, _uniqueSiteId);
                    return true;
                }
            }

            _log.TraceError("LoadConnectedSites", "Unique SiteId could not be found for server '{0}'", _serverData.ServerAddress);
            return false;
        }

        /// <summary>
        /// Searches the cache for the GUID and, on a miss, reloads the list once and searches
        /// again. An empty or missing cache returns -1 without trying a reload. For example, an
        /// unknown GUID costs one reload and then gives -1.
        /// </summary>
        public int GetLocalSiteIdByUniqueSiteId(Guid uniqueSiteId)
        {
            if (_connectedSites == null || _connectedSites.Count == 0)
                return -1;

            foreach (var row in _connectedSites)
            {
                if (row.SiteGUID == uniqueSiteId)
                {
                    return row.ConnectedIpPbxID;
                }
            }

            // A successful reload also overwrites _siteId and _uniqueSiteId with the local row it
            // found.
            if (LoadConnectedSites())
            {
                foreach (var row in _connectedSites)
                {
                    if (row.SiteGUID == uniqueSiteId)
                    {
                        return row.ConnectedIpPbxID;
                    }
                }
            }

            return -1;
        }

        #endregion

        #region --- File Tool Box and User Pictures ---

        /// <summary>
        /// Checks that the local file exists, deletes every file in the user's user_folder
        /// category, then uploads the same local file twice. The first upload goes to the avatar
        /// category and the second to user_folder, the category GetUserPictureList and
        /// RemoveUserPicture read. Returns false on a missing file or any error.
        /// </summary>
        public bool SetUserPicture(UserData userData, string filePath, string fileName, string fileNameInDatabase)
        {
            if (!IsConnected("SetUserPicture"))
                return false;

            try
            {
                string filePathName = Path.Combine(filePath, fileName);
                _log.TraceInfo("SetUserPicture", "{0} / UserId {1} / '{2}'", userData.Username, userData.UserId, filePathName);

                if (!File.Exists(filePathName))
                {
                    _log.TraceError("SetUserPicture", "File does not exist ({0}).", filePathName);
                    return false;
                }

                // Remove all existing user pictures before we add the new one
                var existingList = _filesFacade.GetFileList("%", FileScope.only_user, PreDefinedFileCategory.user_folder, userData.UserId, true);
                if (existingList != null && existingList.Count > 0)
                {
                    _log.TraceVerbose("SetUserPicture", "Removing existing user pictures (Count {0})", existingList.Count);

                    // Deletes by FileID one at a time. An exception midway jumps to the catch, and
                    // the deletions already made stay done.
                    for (int i = 0; i < existingList.Count; i++)
                    {
                        _filesFacade.DeleteIpPbxFile(existingList[i].FileID);
                    }
                }


                var nameVersion = string.Empty;
                // The description stored with the upload includes the application version whenever
                // its string form is not empty.
                if (!string.IsNullOrEmpty(userData.ApplicationVersion.ToString()))
                {
                    nameVersion = string.Format("Uploaded via IpPbxMobile v{0}", userData.ApplicationVersion);
                }
                else
                {
                    nameVersion = "Uploaded via IpPbxMobile";
                }
                // create new avatar
                _filesFacade.AddIpPbxFile(
                    fileNameInDatabase,
                    FileScope.only_user,
                    PreDefinedFileCategory.user_folder_avatar,
                    userData.UserId,
                    false,
                    true,
                    nameVersion,
                    false,
                    false,
                    "",
                    filePathName,
                    true);
                // The avatar copy has now been uploaded. The next upload differs from it only in
                // the category, user_folder, and in the sixth argument, false instead of true.
                _log.TraceVerbose("SetUserPicture", "Avatar '{0}' uploaded for manual selection", fileName);

                // Set the user picture
                _filesFacade.AddIpPbxFile(
                    fileNameInDatabase,
                    FileScope.only_user,
                    PreDefinedFileCategory.user_folder,
                    userData.UserId,
                    false,
                    false,
                    nameVersion,
                    false,
                    false,
                    "",
                    filePathName,
                    true);

                _log.TraceVerbose("SetUserPicture", "Completed for {0} ({1})", userData.Username, userData.UserId);
                return true;
            }
            catch (System.Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("SetUserPicture failed.");
            }

            return false;
        }

        /// <summary>
        /// Throws instead of returning a flag: e570 when not connected, e404 when no picture
        /// exists, a rethrown WABaseException after logging, and e500 wrapping any other error.
        /// Every user_folder file found is deleted, and more than one is only warned about. Files
        /// in the avatar category are not in this list.
        /// </summary>
        public void RemoveUserPicture(UserData userData)
        {
            _log.TraceInfo("RemoveUserPicture", "{0} ({1})", userData.Username, userData.UserId);

            // This e570 is thrown before the try block, so it reaches the caller without an
            // event-log warning.
            if (!IsConnected("RemoveUserPicture"))
                throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e570);

            try
            {
                var fileList = _filesFacade.GetFileList("%", FileScope.only_user, PreDefinedFileCategory.user_folder, userData.UserId, true);
                if (fileList == null || fileList.Count == 0)
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e404, string.Format("No user picture found for user {0} ({1}).", userData.Username, userData.UserId));

                if (fileList.Count > 1)
                {
                    _log.TraceWarning("RemoveUserPicture", "More then one user picture found for user {0} ({1}).", userData.Username, userData.UserId);
                }

                foreach (FileListEntry item in fileList)
                {
                    _filesFacade.DeleteIpPbxFile(item.FileID);
                }
            }
            catch (WABaseException ex)
            {
                _log.TraceError("RemoveUserPicture", ex.IpPbxInternalMessage);
                _ipPbxEventLog.LogWarning("Remove user picture failed. {0}", ex.IpPbxInternalMessage);

                throw;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("Remove user picture failed.");

                throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e500, ex);
            }
        }

        /// <summary>
        /// When useOnlyUserScope is true, FileScope.only_user is used; otherwise
        /// FileScope.with_user is used with the same pattern and category.
        /// </summary>
        public FileListEntrySortableCollection GetUserPictureList(int userId, bool useOnlyUserScope)
        {
            if (!IsConnected("GetUserPictureList"))
                return null;

            try
            {
                if (useOnlyUserScope)
                {
                    return _filesFacade.GetFileList("%", FileScope.only_user, PreDefinedFileCategory.user_folder, userId, true).CreateSortableFilterCollection();
                }

                return _filesFacade.GetFileList("%", FileScope.with_user, PreDefinedFileCategory.user_folder, userId, true).CreateSortableFilterCollection();
            }
            catch (System.Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetUserPictureList failed.");
            }

            return null;
        }

        /// <summary>
        /// Writes the server picture into the cache as newFileName under newFilePath and returns
        /// the MD5 hash of the server file. Returns null when not connected or on any error. Names
        /// containing ".png" are downloaded straight to the target; any other file is downloaded
        /// under its server name and then converted to PNG at the target path.
        /// </summary>
        public string CacheUserPictureFile(FileListEntry fileEntry, string newFilePath, string newFileName)
        {
            if (!IsConnected("CacheUserPictureFile"))
                return null;

            _log.TraceVerbose("CacheUserPictureFile", "{0} > {1}", fileEntry.Name, newFileName);

            try
            {
                // Remove file in case we cache a picture twice (Example: as group picture and as user picture)
                string filePathName = Path.Combine(newFilePath, newFileName);
                if (File.Exists(filePathName))
                {
                    File.Delete(filePathName);
                }

                // Calculate md5 hash of server file
                string pictureHash = IpPbxUtilities.GetMD5Hash(_filesFacade.GetIpPbxFile(fileEntry));

                // The API GetIpPbxFileCopy uses the file name as written on the server without any changes.
                // This means, we can not download the file as fileCopy to our local cache and convert it to the
                // target file format (usually png).
                // Solution: We use the old file name only as a "copy name" within the local cache for the download and
                // convert it as second step to the new file name.

                if (fileEntry.Name.ToLower().Contains(".png"))
                {
                    // The test uses ToLower and looks anywhere in the name. For example, both
                    // "photo.PNG" and "a.png.jpg" take this direct path without conversion.
                    _filesFacade.GetIpPbxFileCopy(fileEntry, filePathName, true, true);
                    return pictureHash;
                }

                // Step 1: Copy from the server to local cache with different name
                string cachedFilePath = Path.Combine(newFilePath, fileEntry.Name);
                // The intermediate copy keeps the server's file name in the same cache folder. For
                // example, "me.jpg" is written as newFilePath\me.jpg and then converted into
                // newFileName.
                _filesFacade.GetIpPbxFileCopy(fileEntry, cachedFilePath, true, true);

                // Step 2: Convert the old file and use the new local cache name
                IpPbxUtilities.ConvertImage(cachedFilePath, filePathName, System.Drawing.Imaging.ImageFormat.Png, true);

                return pictureHash;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("CacheUserPictureFile failed.");
            }

            return null;
        }

        /// <summary>
        /// Gets the server file as a local path, hashes it, converts it to PNG in memory and
        /// returns the Base64 text, with the hash in pictureHash. If a step after hashing fails,
        /// the method returns null but pictureHash keeps the computed hash, so test the return
        /// value first.
        /// </summary>
        public string GetUserPictureData(FileListEntry fileEntry, out string pictureHash)
        {
            pictureHash = null;

            if (!IsConnected("GetUserPictureData"))
                return null;

            try
            {
                var pictureFile = _filesFacade.GetIpPbxFile(fileEntry);
                // An empty path or a path whose file does not exist is turned into e500. The catch
                // below logs it and returns null.
                if (string.IsNullOrEmpty(pictureFile) || !File.Exists(pictureFile))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.e500, "User Picture is invalid.");
                }

                var base64String = string.Empty;
                using (var fileStream = File.OpenRead(pictureFile))
                {
                    pictureHash = IpPbxUtilities.GetMD5Hash(fileStream);
                    // Hashing has read the stream, so the position is reset to zero before the
                    // same stream is converted.
                    fileStream.Position = 0;

                    MemoryStream pictureMemoryStream = IpPbxUtilities.ConvertImage(fileStream, System.Drawing.Imaging.ImageFormat.Png);
                    base64String = IpPbxUtilities.GetBase64String(pictureMemoryStream);

                    pictureMemoryStream.Close();
                }

                return base64String;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("GetUserPictureData failed.");
            }

            return null;
        }

        #endregion

        #region --- Mobile Device Handling ---

        /// <summary>
        /// Note the argument order: the facade takes deviceName before deviceSessionId, and an
        /// empty string fills its fifth slot. Returns false when not connected or on any error.
        /// </summary>
        public bool RegisterMobileDevice(int userId, string deviceSessionId, string deviceName, string ipAddress, string version, string language, string os, string osVersion)
        {
            if (!IsConnected("RegisterMobileDevice"))
                return false;

            try
            {
                _log.TraceVerbose("RegisterMobileDevice", "{0} / {1} / {2} / {3} / {4} / {5} / {6} / {7}", userId, deviceSessionId, deviceName, ipAddress, version, language, os, osVersion);

                _phoneClientFacade.RegisterMobileDevice(userId, deviceName, deviceSessionId, ipAddress, string.Empty, version, language, os, osVersion);

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("RegisterMobileDevice failed.");
            }

            return false;
        }

        /// <summary>
        /// Removes one registration, identified by the user id and device session id, through the
        /// phone client facade.
        /// </summary>
        public bool UnregisterMobileDevice(int userId, string deviceSessionId)
        {
            if (!IsConnected("UnregisterMobileDevice"))
                return false;

            try
            {
                _log.TraceInfo("UnregisterMobileDevice", "UserId {0} / DeviceAppId {1}", userId, deviceSessionId);

                _phoneClientFacade.UnregisterMobileDevice(userId, deviceSessionId);

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("UnregisterMobileDevice failed.");
            }

            return false;
        }

        /// <summary>
        /// Removes the user's mobile device registrations through the phone client facade.
        /// </summary>
        public bool UnregisterAllMobileDevices(int userId)
        {
            if (!IsConnected("UnregisterAllMobileDevices"))
                return false;

            try
            {
                _log.TraceInfo("UnregisterAllMobileDevices", "UserId {0}", userId);

                _phoneClientFacade.UnregisterAllMobileDevices(userId);

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("UnregisterAllMobileDevices failed.");
            }

            return false;
        }

        /// <summary>
        /// Unlike UnregisterAllMobileDevices, this goes through the admin facade and calls
        /// ForceLogoffUser for the user.
        /// </summary>
        public bool UnregisterAllUserDevices(int userId)
        {
            if (!IsConnected("UnregisterAllUserDevices"))
                return false;

            try
            {
                _log.TraceInfo("UnregisterAllUserDevices", "UserId {0}", userId);

                _adminFacade.ForceLogoffUser(userId);

                return true;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex);
                _ipPbxEventLog.LogWarning("UnregisterAllUserDevices failed.");
            }

            return false;
        }
        #endregion
    }
}
