/*
 * Wraps one configured PBX server connection for a web data collector: it logs in through a
 * configuration data library, keeps the admin, phone client, files and phonebook facades, and
 * exposes user, forwarding, presence, picture, site and mobile device operations. The constructor
 * only copies login settings from the shared configuration. The facades come into being lazily:
 * every public operation first calls IsConnected, which in turn calls Connect, so the first real
 * request opens the session. Each operation catches its own exceptions, traces them and returns
 * null or false instead of throwing. A shared isErrorFree flag limits Windows event log writes to
 * one per run of failures, and each success resets it.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Net.Sockets;

using SWConfigDataClientLib;
using SWConfigDataClientLib.Data;
using SWConfigDataClientLib.WCF;
using SWConfigDataClientLib.Proxies;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.ComplexDataTypes;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.Events;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataClientLib.SProxyObject;
using SWConfigDataClientLib.WSPhoneClientFacade;

using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Enums;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

using IpPbx.WebAccess.Tools;

namespace IpPbx.WebAccess.DataCollector
{
    /// <summary>
    /// CDS Lib
    /// </summary>
    public class CDSlib
    {
        #region Declarations

        /// <summary>
        /// Class-wide trace source shared by every instance; each log call passes the method name
        /// as its first argument so entries can be told apart.
        /// </summary>
        private static STraceInfo log = new STraceInfo(new System.Diagnostics.TraceSwitch("CDSlib", "CDSlib", "2"), typeof(CDSlib), true);
        
        /// <summary>
        /// Define error types
        /// </summary>
        public enum EventLogErrorTypes
        {
            /// <summary>
            /// These values pick the event log text in WriteEventLogMessage; only Message uses the
            /// caller's own text, the others build a fixed text around the server address.
            /// </summary>
            SocketException = 0,
            STimeoutException = 1,
            SSecurityAccessException = 2,
            Exception = 3,
            Message = 4
        }

        /// <summary>
        /// Define forwardings
        /// </summary>
        public enum ForwardingsTypes
        {
            Busy = 0,
            NoReply = 1,
            Unconditional = 2
        }

        /// <summary>
        /// Fixed file name used for both picture uploads in SetUserPicture, so every upload for a
        /// user is stored under the same name whatever the source file was called.
        /// </summary>
        private const string ipPbxMobileUserPictureName = "IpPbxMobile_UserPicture.png";

        /// <summary>
        /// Facades and the library manager are created in Connect (the phonebook enumerator in
        /// Connect or lazily in GetPersonalPhonebook) and are released and set to null in
        /// Disconnect.
        /// </summary>
        LibManager libManager;
        AdminFacade adminFacade;
        PhoneClientFacade phoneClientFacade;
        UserPhoneBookEnum userPhonebookEnum;
        FilesFacade filesFacade;

        /// <summary>
        /// isConnected makes Connect return at once once a session exists; isPBXPhonebookThread
        /// decides whether Connect also opens the phonebook enumerator.
        /// </summary>
        bool isConnected;
        bool isPBXPhonebookThread;
        /// <summary>
        /// True until an event log entry is written after the last success; WriteEventLogMessage
        /// checks and clears it, and successful operations set it again.
        /// </summary>
        bool isErrorFree;

        /// <summary>
        /// Index into the configured logins table; it is also copied into each UserData returned by
        /// CheckUserCredentials.
        /// </summary>
        int serverId;
        UserData serverUserData;
        Settings.LoginsRow serverLoginData;
        /// <summary>
        /// Cache of sites returned by the admin facade, refilled by LoadConnectedSites and searched
        /// by GetLocalSiteIdByUniqueSiteId.
        /// </summary>
        ConnectedSiteEntrySortableCollection connectedSites;
        /// <summary>
        /// Stay at Guid.Empty and -1 until LoadConnectedSites finds an entry marked as the local
        /// site.
        /// </summary>
        Guid myUniqueSiteId;
        int mySiteId;

        /// <summary>
        /// Lower-cased copies of the OEM settings; RegisterMobileDevice matches against oemType
        /// using lower-case literals.
        /// </summary>
        string oemType;
        string oemProduct;
        string oemLanguage;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public CDSlib(int serverId, bool isPBXPhonebookThread)
        {
            // If any line inside this block throws, the instance is left partly set up and the
            // catch blocks only trace and log, so the constructor itself never throws.
            try
            {
                this.serverId = serverId;
                this.serverLoginData = DataCollector.ConfigData.Settings.Logins[serverId];
                this.oemType = DataCollector.ConfigData.OemType.ToLower();
                this.oemProduct = DataCollector.ConfigData.OemProduct.ToLower();
                this.oemLanguage = DataCollector.ConfigData.OemLanguage.ToLower();

                // A missing username, password or server address stops setup here: libManager
                // stays null and isErrorFree keeps its default of false, so later failures on this
                // instance are traced but not written to the event log.
                if ((string.IsNullOrEmpty(serverLoginData.Username)) ||
                    (string.IsNullOrEmpty(serverLoginData.Password)) ||
                    (string.IsNullOrEmpty(serverLoginData.ServerAddress)))
                {
                    log.TraceError("ctor", "CDS connection Init failed (ServerId {0}). Some of the config values are invalid.", serverId);
                    return;
                }

                log.TraceInfo("ctor", "Init CDS connection ({0} / {1} / {2})", serverLoginData.Username, serverLoginData.ServerAddress, isPBXPhonebookThread);
                // The manager is only configured here; no network call is made until Connect asks
                // it for a facade.
                libManager = new LibManager();
                this.isPBXPhonebookThread = isPBXPhonebookThread;
                this.serverUserData = new UserData();
                this.serverUserData.Username = serverLoginData.Username;
                this.serverUserData.Password = serverLoginData.Password;
                this.serverUserData.ServerAddress = serverLoginData.ServerAddress;

                // The library login uses the configured username with an "ippbx:" prefix, while
                // serverUserData keeps the name as configured.
                libManager.Username = "ippbx:" + serverLoginData.Username;
                libManager.Password = serverLoginData.Password;
                libManager.WSBaseUrl = serverLoginData.ServerAddress;
            
                libManager.AuthenticationMode = AuthenticationMode.OnForegroundSession;
                libManager.BaseProtocol = BaseProtocol.http;
                                 
                // Site ids start as "unknown" and are replaced only when LoadConnectedSites finds
                // the local site during Connect.
                mySiteId = -1;
                myUniqueSiteId = Guid.Empty;
                isConnected = false;
                isErrorFree = true;

                log.TraceInfo("ctor", "Init complete for '{0}'", serverLoginData.Name);
            }
            catch (SocketException ex)
            {
                // The SocketException path traces without the second flag set, unlike the general
                // handler below, and reports through the SocketException event text.
                log.TraceException(ex, false);
                log.TraceError("ctor", "IpPbx Server '{0}' is not reachable! Connection not possible!", serverLoginData.ServerAddress);
                WriteEventLogMessage(EventLogErrorTypes.SocketException, EventLogEntryType.Error, "");
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                log.TraceError("ctor", "Init failed for '{0}'", serverLoginData.Name);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Error, "");
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~CDSlib()
        {
        }

        #endregion

        #region CDS Methods
        
        #region Connect / Disconnect

        /// <summary>
        /// Establish CDS connection
        /// </summary>
        public bool Connect()
        {
            // Opens the session at most once: facades are requested, the logged-in account is
            // checked for the system admin role, connected sites are cached and, for the phonebook
            // worker, the phonebook enumerator is created.
            try
            {
                // Every public operation reaches this through IsConnected, so once connected this
                // early return keeps repeated calls cheap.
                if (isConnected) return true;

                // Requesting the facades is the step where the library actually contacts the
                // server, so network and timeout errors surface here and in the next calls.
                adminFacade = libManager.GetAdminFacade();
                phoneClientFacade = libManager.GetPhoneClientFacade();
                filesFacade = libManager.GetFilesFacade();

                // The current user id and role are read back from the server to confirm which
                // account the configured credentials map to.
                serverUserData.UserId = phoneClientFacade.GetCurrentUserID();
                serverUserData.IsSystemAdmin = phoneClientFacade.HasRole(BuildInRoles.SystemAdmin);

                // Non-admin accounts are rejected by throwing, which sends control to a catch
                // block, leaves isConnected false and makes Connect return false.
                if (!serverUserData.IsSystemAdmin)
                {
                    if (isPBXPhonebookThread)
                        throw new SSecurityException("The CDS Connection for " + serverLoginData.Name + " (PBXPhonebookWorker) requires administrative rights!");
                    else
                        throw new SSecurityException("The CDS Connection for " + serverLoginData.Name + " requires administrative rights!");
                }

                // The account is marked authenticated only after the admin role check has passed.
                serverUserData.IsAuthenticated = true;
                // The boolean result is not checked, so the connection still succeeds when no
                // sites load or no local site is found; the site ids then stay at -1 and
                // Guid.Empty.
                LoadConnectedSites();

                // Only the phonebook worker instance gets the phonebook enumerator here;
                // LoadPBXPhonebook relies on it being set.
                if (isPBXPhonebookThread)
                {
                    log.TraceInfo("Connect", "PhonebookWorker CDS Connection (" + serverLoginData.ServerAddress + ")");
                    userPhonebookEnum = libManager.GetUserPhoneBookEnum();
                }

                // Set last, after all facades and site data are in place, so a failure at any
                // earlier step leaves the instance unconnected and the next call retries from the
                // start.
                isConnected = true;
                isErrorFree = true;

                log.TraceInfo("Connect", "CDS Connection successfully establised (" + serverLoginData.ServerAddress + ")");
                return true;
            }
            catch (SocketException ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.SocketException, EventLogEntryType.Error, "");
            }
            catch (STimeoutException ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.STimeoutException, EventLogEntryType.Error, "");
            }
            catch (SSecurityAccessException ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.SSecurityAccessException, EventLogEntryType.Error, "");
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Error, "");
            }
            // Reached only after one of the catch blocks; the next call to IsConnected will try
            // the whole connection again.
            isConnected = false;

            log.TraceError("Connect", "CDS Connection failed for server '" + serverLoginData.ServerAddress + "'");
            return false;
        }
        
        /// <summary>
        /// Disconnect from CDS
        /// </summary>
        public bool Disconnect()
        {
            // IsConnected tries to connect, so calling Disconnect on an unconnected instance first
            // attempts a connection and returns false if that fails.
            if (!IsConnected("Disconnect")) return false;

            try
            {
                // Each facade is handed back with FreeForReuse and its field set to null, so a
                // repeated Disconnect skips anything already released.
                if (filesFacade != null)
                {
                    filesFacade.FreeForReuse();
                    filesFacade = null;
                }

                if (adminFacade != null)
                {
                    adminFacade.FreeForReuse();
                    adminFacade = null;
                }

                if (phoneClientFacade != null)
                {
                    phoneClientFacade.FreeForReuse();
                    phoneClientFacade = null;
                }

                if (userPhonebookEnum != null)
                {
                    userPhonebookEnum.FreeForReuse();
                    userPhonebookEnum = null;
                }

                // The manager is released after the facades it created.
                if (libManager != null)
                {
                    libManager.FreeForReuse();
                    libManager = null;
                }

                // isErrorFree is set even when the release steps above threw, since that path
                // skips this line and reports through the catch block instead.
                isConnected = false;
                isErrorFree = true;
                log.TraceInfo("DisconnectFromCDS", "Successfully disconnected from " + serverLoginData.ServerAddress);
            }
            catch (Exception 
                    ex)
            {
                log.TraceException(ex, true);

                log.TraceError("DisconnectFromCDS", "CDS Disconnect failed for server '" + serverLoginData.ServerAddress + "'");
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            
            // Returns true both on a clean release and when releasing threw; false only means no
            // connection could be made first.
            return true;
        }

        /// <summary>
        /// Check if CDS connection is established
        /// </summary>
        public bool IsConnected(string methodName)
        {
            // Despite its name this does not just read a flag: it calls Connect, which returns at
            // once when connected and otherwise tries to connect, so any call can trigger a
            // reconnect.
            if (Connect())
                return true;

            log.TraceError(methodName, "No CDS connection to {0}. Connection lost?", serverLoginData.ServerAddress);
            return false;
        }

        #endregion

        #region User Methods

        /// <summary>
        /// Check user auth username password
        /// </summary>
        public UserData CheckUserCredentials(string username, string hashedPassword, string nonce, Version applicationVersion)
        {
            // Pre-check input values
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(hashedPassword) || string.IsNullOrEmpty(nonce) || applicationVersion == null)
            {
                // Empty username, hash or nonce, or a null version, is rejected before any server
                // call.
                log.TraceWarning("CheckUserCredentials", "One parameter is invalid");
                return null;
            }

            log.TraceInfo("CheckUserCredentials", "{0} is logging on (v{1})", username, applicationVersion);

            // A failed connection yields null, the same result as bad credentials, so callers
            // cannot tell the two apart from the return value.
            if (!IsConnected("CheckUserCredentials"))
                return null;

            // Stays 0 if authentication throws; the server returns a positive user id on success.
            int userId = 0;

            try
            {
                // Check user authentication
                if (applicationVersion.Major < 9)
                {
                    // The client's major version picks the check: for example version 8.5 uses
                    // CheckIpPbxUserAuthentication, while 9.0 or 10.2 use
                    // CheckIpPbxUserAuthenticationEx with the same hash and nonce.
                    log.TraceVerbose("CheckUserCredentials", "Using old auth mechanism for '{0}'", username);
                    userId = phoneClientFacade.CheckIpPbxUserAuthentication(username, hashedPassword, nonce);
                }
                else
                {
                    log.TraceVerbose("CheckUserCredentials", "Using new auth mechanism for '{0}'", username);
                    userId = phoneClientFacade.CheckIpPbxUserAuthenticationEx(username, hashedPassword, nonce);
                }

                // Any user id of 0 or below is treated as a failed login.
                if (userId < 1)
                {
                    log.TraceWarning("CheckUserCredentials", "Login failed for '{0}'", username);
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);

                WriteEventLogMessage(EventLogErrorTypes.Message, EventLogEntryType.Warning, "Login failed for user '" + username + "'");
                return null;
            }

            try
            {
                // Load user user telephony settings
                PhoneClientViewEntry pcv = phoneClientFacade.GetPhoneClientConfigurationView(userId);

                // A user that passed authentication is still refused when the configuration view
                // has IP PBX login disallowed or the account locked.
                if ((!pcv.IpPbxLoginAllowed) || (pcv.bLocked))
                {
                    log.TraceError("CheckUserCredentials", "User '{0}' ({1}) is locked or IpPbxLogin is not allowed", username, userId);
                    pcv = null;
                    return null;
                }

                // Cache user caching data
                UserData userData = new UserData();
                userData.Username = pcv.Name;
                userData.UserId = userId;
                userData.ServerId = serverId;
                userData.ServerAddress = serverLoginData.ServerAddress;

                // The site id comes live from the phone client facade, while the unique site id
                // comes from the cache filled by LoadConnectedSites during Connect.
                userData.SiteId = phoneClientFacade.GetLocalSiteId();
                userData.UniqueSiteId = GetLocalUniqueSiteId();

                // Login specific caching data
                userData.IsAuthenticated = true;
                // Users logged in through this path are never marked system admin and never
                // flagged with an expired password.
                userData.IsSystemAdmin = false;
                userData.IsPasswordExpired = false;

                // Configuration specific caching data
                userData.IsMobilityEnabled = false;
                // Nullable columns are checked with their Is...Null flags before reading; when
                // null, mobility stays false and MailAddress is left as UserData sets it.
                if (!pcv.IsMobileExtensionEnabledNull)
                    userData.IsMobilityEnabled = pcv.MobileExtensionEnabled;

                if (!pcv.IsEMailAddressNull)
                    userData.MailAddress = pcv.EMailAddress;
                
                userData.AreaCode = pcv.AreaCode;
                userData.CountryCode = pcv.CountryCode;
                userData.Plap = pcv.PublicAccessPrefixes;
                userData.IntPrefix = pcv.InternationalCallPrefix;
                userData.LongDistPrefix = pcv.LongDistCallPrefix;
                pcv = null;

                // Phone configuration specific caching data
                UserNumberMappingViewEntrySortableCollection unmv = phoneClientFacade.GetUserAndGroupMappings(userData.UserId).CreateSortableFilterCollection();
                // Adds one number entry for each user and group mapping row; with no rows, no
                // numbers are added.
                if (unmv.Count > 0)
                {
                    foreach (UserNumberMappingViewEntry item in unmv)
                    {
                        userData.AddNumber(item.InternalNumber, item.PublicNumber, item.GroupNumber);
                    }
                }

                // Check IPPBX Mobile license
                FeatureList featureList = new FeatureList();
                // The feature list is sent to the server filled with one entry, and
                // CheckFeatureList fills in its Licensed and Enabled flags.
                Feature feature = new Feature(FeatureListBase.SClFeatureVelvodexMobile);
                featureList.Add(FeatureListBase.SClFeatureVelvodexMobile, feature);
                phoneClientFacade.CheckFeatureList(userData.UserId, featureList);

                // The mobile license counts only when the feature is both licensed and enabled; an
                // unlicensed feature gives false whatever its Enabled value.
                if (featureList[FeatureListBase.SClFeatureVelvodexMobile].Licensed)
                    userData.HasMobileLicense = featureList[FeatureListBase.SClFeatureVelvodexMobile].Enabled;
                else
                    userData.HasMobileLicense = false;

                featureList = null;
                feature = null;

                // Copies each mobile id string returned by the server into the user's MobileIds
                // list.
                SStringList sl = phoneClientFacade.GetUserMINs(userData.UserId);
                for (int i = 0; i < sl.Count; i++)
                {
                    userData.MobileIds.Add(sl[i]);
                }

                // Can change OwnUserPicture ?
                SStringList list = new SStringList();
                list.Add("ChangeOwnUserPictureAllowed");
                list.Add("UploadOwnUserPictureAllowed");

                // Asks only for the two named profile elements; each is treated as allowed only
                // when its integer value is exactly 1.
                SUserProfileElementList upel = phoneClientFacade.GetUserProfileElements(list);

                userData.CanChangeUserPicture = (upel["ChangeOwnUserPictureAllowed"].ValueInt == 1);
                userData.CanUploadUserPicture = (upel["UploadOwnUserPictureAllowed"].ValueInt == 1);

                // Set successful
                isErrorFree = true;
                // A non-null result therefore means authenticated, not locked, login allowed and
                // all user data loaded; an exception anywhere after authentication returns null.
                return userData;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            // Reached only after the catch block, so a partly filled UserData is never returned.
            return null;
        }

        #endregion

        #region PBX Phonebook Methods

        /// <summary>
        /// Public arrays filled by reference from LoadPBXPhonebook and read by
        /// HasPBXPhonebookChanged and GetPBXPhonebookTraceText; they hold the last server result
        /// until ClearPBXPhonebookCollections sets them to null.
        /// </summary>
        public long[] m_PbDeletedEntries;
        /// <summary>
        /// Server timestamp and process reference returned by the last load;
        /// ClearPBXPhonebookCollections does not reset them.
        /// </summary>
        public long m_PbServerTimeStamp;
        public long m_PbServerProcessRef;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookExternalNumberData[] m_PbExternalNumberData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXEditablePhonebookEntryData[] m_PbEditablePhonebookEntryData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookInternalNumberData[] m_PbInternalNumberData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookPublicNumberData[] m_PbPublicNumberData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookUserData[] m_PbUserData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookGroupData[] m_PbGroupData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookSiteData[] m_PbSiteData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookStatusEntry2[] m_PbStatusEntryData;
        public SWConfigDataClientLib.WSUserPhoneBook.TPBXPhonebookRichStatusEntry[] m_PbRichStatusEntryData;

        /// <summary>
        /// Load PBX Phonebook
        /// </summary>
        public bool LoadPBXPhonebook(bool allEntries, long timestamp)
        {
            // With allEntries false the timestamp is passed on to the server along with the
            // request; the arrays are overwritten with whatever the server returns.
            log.TraceVerbose("LoadPBXPhonebook", "{0} / {1}", allEntries, timestamp);

            if (!IsConnected("LoadPBXPhonebook"))
                return false;

            try
            {
                // Needs userPhonebookEnum, which Connect creates only for a phonebook worker
                // instance or which GetPersonalPhonebook creates on first use; the arrays are
                // passed by ref and both out values are always replaced on success.
                userPhonebookEnum.GetPBXPhonebookElements2(0, allEntries, true, true, timestamp,
                            ref m_PbDeletedEntries,
                            ref m_PbExternalNumberData,
                            ref m_PbEditablePhonebookEntryData,
                            ref m_PbInternalNumberData,
                            ref m_PbPublicNumberData,
                            ref m_PbUserData,
                            ref m_PbGroupData,
                            ref m_PbSiteData,
                            ref m_PbStatusEntryData,
                            ref m_PbRichStatusEntryData,
                            out m_PbServerTimeStamp,
                            out m_PbServerProcessRef);

                // On an exception the arrays may hold partial or earlier data, and the method
                // returns false.
                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return false;
        }
        
        /// <summary>
        /// Clear all PBX Phonebook collections
        /// </summary>
        public bool ClearPBXPhonebookCollections()
        {
            try
            {
                // Only the entry arrays are cleared; the timestamp and process reference survive
                // this call.
                m_PbDeletedEntries = null;
                m_PbExternalNumberData = null;
                m_PbEditablePhonebookEntryData = null;
                m_PbInternalNumberData = null;
                m_PbPublicNumberData = null;
                m_PbUserData = null;
                m_PbGroupData = null;
                m_PbSiteData = null;
                m_PbStatusEntryData = null;
                m_PbRichStatusEntryData = null;

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return false;
        }

        /// <summary>
        /// Check if PBX Phonebook has changed
        /// </summary>
        public bool HasPBXPhonebookChanged()
        {
            // Sums the lengths of nine arrays and reports a change when the total is above zero,
            // for example 2 deleted entries and 0 elsewhere gives true; all those arrays must be
            // non-null, so this is meant to run after a successful LoadPBXPhonebook and before
            // ClearPBXPhonebookCollections.
            int totalChanges = 0;
            totalChanges = totalChanges + m_PbDeletedEntries.Length;
            totalChanges = totalChanges + m_PbUserData.Length;
            totalChanges = totalChanges + m_PbGroupData.Length;
            totalChanges = totalChanges + m_PbEditablePhonebookEntryData.Length;
            totalChanges = totalChanges + m_PbInternalNumberData.Length;
            totalChanges = totalChanges + m_PbPublicNumberData.Length;
            totalChanges = totalChanges + m_PbExternalNumberData.Length;
            totalChanges = totalChanges + m_PbStatusEntryData.Length;
            totalChanges = totalChanges + m_PbRichStatusEntryData.Length;

            return (totalChanges > 0);
        }

        /// <summary>
        /// Get PBX Phonebook trace text
        /// </summary>
        public string GetPBXPhonebookTraceText()
        {
            // Builds a multi-line block of array counts plus the process reference and timestamp
            // for tracing; like HasPBXPhonebookChanged it reads Length on each array and so needs
            // them loaded.
            string text = "\r\n" + "----------------------------------------------" + "\r\n";
            text = text + "DeletedEntries: " + m_PbDeletedEntries.Length.ToString() + "\r\n";
            text = text + "UserData: " + m_PbUserData.Length.ToString() + "\r\n";
            text = text + "GroupData: " + m_PbGroupData.Length.ToString() + "\r\n";
            text = text + "EditablePhonebook: " + m_PbEditablePhonebookEntryData.Length.ToString() + "\r\n";
            text = text + "InternalNumber: " + m_PbInternalNumberData.Length.ToString() + "\r\n";
            text = text + "PublicNumber: " + m_PbPublicNumberData.Length.ToString() + "\r\n";
            text = text + "ExternalNumber: " + m_PbExternalNumberData.Length.ToString() + "\r\n";
            text = text + "Status: " + m_PbStatusEntryData.Length.ToString() + "\r\n";
            text = text + "RichStatus: " + m_PbRichStatusEntryData.Length.ToString() + "\r\n";
            text = text + "ServerProcessRef: " + m_PbServerProcessRef.ToString() + "\r\n";
            text = text + "ServerTimeStamp: " + m_PbServerTimeStamp.ToString() + "\r\n";
            text = text + "----------------------------------------------" + "\r\n";

            return text;
        }

        #endregion

        #region Forwarding Methods

        /// <summary>
        /// Get user forwardings
        /// </summary>
        public Forwardings GetForwardings(int userId)
        {
            if (!IsConnected("GetForwardings"))
                return null;

            try
            {
                // Always returns three entries in a fixed order: busy, no reply, then
                // unconditional.
                Forwardings forwardings = new Forwardings();
                PhoneClientViewEntry pcv = phoneClientFacade.GetPhoneClientConfigurationView(userId);

                // Busy forwarding
                bool isActive = false;
                // Each forwarding starts as active and is turned off when its enable flag is null
                // or 0.
                isActive = true;
                if ((pcv.IsbFwdOnBusyNull) || (pcv.bFwdOnBusy == 0))
                    isActive = false;
                // A null destination or the literal "voicemail" becomes an empty number with the
                // voicemail flag set; any other text is used as the number with the flag cleared.
                if ((pcv.IsFwdOnBusyNumberNull) || (pcv.FwdOnBusyNumber == "voicemail"))
                    forwardings.Add(new ForwardingEntry(ForwardingEntry.Type.Busy, string.Empty, true, isActive));
                else
                    forwardings.Add(new ForwardingEntry(ForwardingEntry.Type.Busy, pcv.FwdOnBusyNumber, false, isActive));

                // NoReply forwarding
                isActive = true;
                if ((pcv.IsbFwdOnNoAnswerNull) || (pcv.bFwdOnNoAnswer == 0))
                    isActive = false;
                // The no reply entry also carries the timeout value from the configuration view;
                // the other two constructors take no timeout.
                if ((pcv.IsFwdOnNoAnswerNumberNull) || (pcv.FwdOnNoAnswerNumber == "voicemail"))
                    forwardings.Add(new ForwardingEntry(ForwardingEntry.Type.NoReply, string.Empty, pcv.FwdOnNoAnswerTimeout, true, isActive));
                else
                    forwardings.Add(new ForwardingEntry(ForwardingEntry.Type.NoReply, pcv.FwdOnNoAnswerNumber, pcv.FwdOnNoAnswerTimeout, false, isActive));

                // Default forwarding
                isActive = true;
                // The unconditional entry is read from the Default forwarding columns of the
                // configuration view.
                if ((pcv.IsbDefaultFwdNull) || (pcv.bDefaultFwd == 0))
                    isActive = false;
                if ((pcv.IsDefaultFwdNumberNull) || (pcv.DefaultFwdNumber == "voicemail"))
                    forwardings.Add(new ForwardingEntry(ForwardingEntry.Type.Unconditional, string.Empty, true, isActive));
                else
                    forwardings.Add(new ForwardingEntry(ForwardingEntry.Type.Unconditional, pcv.DefaultFwdNumber, false, isActive));

                isErrorFree = true;
                return forwardings;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Set busy forwarding
        /// </summary>
        public bool SetBusyFwd(int userId, string destinationNumber, bool isEnabled)
        {
            if (!IsConnected("SetBusyFwd"))
                return false;

            try
            {
                log.TraceVerbose("SetBusyFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + isEnabled.ToString());

                // Only the busy number and its enable flag are set on this user entry before
                // UpdateUser sends it; true becomes 1 and false becomes 0.
                UserEntry upe = new UserEntry();
                upe.FwdOnBusyNumber = destinationNumber;
                if (isEnabled)
                    upe.bFwdOnBusy = 1;
                else
                    upe.bFwdOnBusy = 0;

                phoneClientFacade.UpdateUser(userId, upe);
                upe = null;

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        /// <summary>
        /// Set NoReply forwarding
        /// </summary>
        public bool SetNoReplyFwd(int userId, string destinationNumber, int waitTime, bool isEnabled)
        {
            if (!IsConnected("SetNoReplyFwd"))
                return false;

            try
            {
                log.TraceVerbose("SetNoReplyFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + waitTime.ToString() + " / " + isEnabled.ToString());

                UserEntry upe = new UserEntry();
                upe.FwdOnNoAnswerNumber = destinationNumber;
                // The wait time is written as given, with no range check before it goes to the
                // server.
                upe.FwdOnNoAnswerTimeout = waitTime;
                if (isEnabled)
                    upe.bFwdOnNoAnswer = 1;
                else
                    upe.bFwdOnNoAnswer = 0;

                phoneClientFacade.UpdateUser(userId, upe);
                upe = null;

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        /// <summary>
        /// Set Unconditional forwarding
        /// </summary>
        public bool SetUnconditionalFwd(int userId, string destinationNumber, bool isEnabled)
        {
            if (!IsConnected("SetUnconditionalFwd"))
                return false;

            try
            {
                log.TraceVerbose("SetUnconditionalFwd", "UserId " + userId.ToString() + " / " + destinationNumber + " / " + isEnabled.ToString());

                // Unconditional forwarding is stored in the Default forwarding fields, the same
                // fields GetForwardings reads for its Unconditional entry.
                UserEntry upe = new UserEntry();
                upe.DefaultFwdNumber = destinationNumber;
                if (isEnabled)
                    upe.bDefaultFwd = 1;
                else
                    upe.bDefaultFwd = 0;

                phoneClientFacade.UpdateUser(userId, upe);
                upe = null;

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        #endregion

        #region PBX Methods

        /// <summary>
        /// Get user personal phonebook
        /// </summary>
        public UserPhoneBookEntrySortableCollection GetPersonalPhonebook(int userId)
        {
            if (!IsConnected("GetPersonalPhonebook"))
                return null;

            try
            {
                // Created here on first use so a non-phonebook instance can still read personal
                // phonebooks.
                if (userPhonebookEnum == null)
                    userPhonebookEnum = libManager.GetUserPhoneBookEnum();

                // Runs an unfiltered query for the user with an empty ordering list, then returns
                // a sortable collection built from the enumerator's primary collection.
                userPhonebookEnum.ExecuteFilterAll(userId, new OrderByList(), true);
                isErrorFree = true;
                return userPhonebookEnum.PrimaryCollection.CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Get user call list
        /// </summary>
        public UserPhoneCallListEntrySortableCollection GetCallerList(int userId)
        {
            if (!IsConnected("GetCallerList"))
                return null;

            try
            {
                // The flag is set before the server call; if the call throws, the catch block
                // writes the event log entry and clears it again.
                isErrorFree = true;
                return phoneClientFacade.GetUserPhoneCallList(userId, false).CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Clear user caller list
        /// </summary>
        public bool ClearCallerList(int userId)
        {
            if (!IsConnected("ClearCallerList"))
                return false;

            try
            {
                log.TraceVerbose("ClearCallerList", "UserId " + userId.ToString());
                // Deletes all call list entries for the user on the server in one call.
                phoneClientFacade.DeleteUserPhoneCalls(userId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        /// <summary>
        /// Get user redial list
        /// </summary>
        public RedialItemEntrySortableCollection GetRedialList(int userId)
        {
            if (!IsConnected("GetRedialList"))
                return null;

            try
            {
                isErrorFree = true;
                // As in GetCallerList, the success flag is set before the call and cleared again
                // by the catch block if it fails.
                return phoneClientFacade.GetRedialItems(userId).CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Clear user redial list
        /// </summary>
        public bool ClearRedialList(int userId)
        {
            if (!IsConnected("ClearRedialList"))
                return false;

            try
            {
                log.TraceVerbose("ClearRedialList", "UserId " + userId.ToString());
                phoneClientFacade.DeleteRedialItems(userId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        #endregion

        #region Presence Methods

        /// <summary>
        /// Get user presence data
        /// </summary>
        public UserPresenceDataEntry GetUserPresenceData(int userId)
        {
            if (!IsConnected("GetUserPresenceData"))
                return null;

            try
            {
                log.TraceInfo("GetUserPresenceData", "UserId {0}", userId);

                bool isLocked = false;
                bool stateAway = false;
                string presenceNote = "";
                SDateTime expiration = new SDateTime();

                // The note is the return value while lock and away states come back as out values;
                // the expiration is read but not put into the returned entry.
                presenceNote = phoneClientFacade.GetUserPresenceDataEx(userId, out isLocked, out stateAway, out expiration);
                UserPresenceDataEntry upde = new UserPresenceDataEntry(userId, isLocked, stateAway, presenceNote);

                isErrorFree = true;
                return upde;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Set user rich presence state
        /// </summary>
        public bool SetUserRichPresenceState(int userId, bool isAway, bool isDND)
        {
            // No expiration given means DateTime.MaxValue, so the state stays until changed again.
            return SetUserRichPresenceState(userId, isAway, isDND, DateTime.MaxValue);
        }

        /// <summary>
        /// Set user rich presence state
        /// </summary>
        public bool SetUserRichPresenceState(int userId, bool isAway, bool isDND, DateTime stateExpiration)
        {
            if (!IsConnected("SetUserRichPresenceState"))
                return false;

            try
            {
                log.TraceInfo("SetUserRichPresenceState", "UserId {0} / Away {1} / DND {2} / Exp {3}", userId, isAway, isDND, stateExpiration);
                // The DateTime is wrapped in the library's SDateTime type before sending.
                phoneClientFacade.SetUserPresenceData(userId, isAway, isDND, new SDateTime(stateExpiration));

                // When both away and do-not-disturb are false, the device away state is also
                // reset, so clearing presence clears it on devices too.
                if ((!isAway) && (!isDND))
                    phoneClientFacade.ResetDeviceAwayState(userId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        /// <summary>
        /// Set user free text
        /// </summary>
        public bool SetUserFreeText(int userId, string freeText)
        {
            if (!IsConnected("SetUserFreeText"))
                return false;

            try
            {
                log.TraceInfo("SetUserFreeText", "UserId {0} / Text: {1}", userId, freeText);
                // The free text is written first, then the appointment text step below runs.
                phoneClientFacade.SetUserFreeText(userId, freeText);

                // Strange cds user free text behavior: it is necessary to write a appointment text to receive portable free text
                SDateTime aptTextExp;
                // The current appointment text is read and written straight back with
                // SDateTime.MinValue as its expiration; the expiration read here is discarded.
                string apptText = phoneClientFacade.GetUserAppointmentText(userId, out aptTextExp);
                phoneClientFacade.SetUserAppointmentText(userId, apptText, SDateTime.MinValue());

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        #endregion

        #region Site Methods

        /// <summary>
        /// Get local site id
        /// </summary>
        public int GetLocalSiteId()
        {
            // Returns the value cached by LoadConnectedSites, or -1 if no local site has been
            // found.
            return mySiteId;
        }

        /// <summary>
        /// Get local unique site id (Guid)
        /// </summary>
        public Guid GetLocalUniqueSiteId()
        {
            return myUniqueSiteId;
        }

        /// <summary>
        /// Load all connected sites (entry contains local and remote site)
        /// </summary>
        private bool LoadConnectedSites()
        {
            try
            {
                // If this call throws, connectedSites keeps its earlier contents, so the checks
                // below may work on the previous list.
                connectedSites = adminFacade.GetConnectedSites().CreateSortableFilterCollection();
                isErrorFree = true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            // An empty or missing list fails before the local site search, leaving the cached site
            // ids untouched.
            if (connectedSites == null || connectedSites.Count == 0)
            {
                log.TraceError("LoadConnectedSites", "Connected Sites could not be loaded for server '{0}'", serverLoginData.ServerAddress);
                return false;
            }

            log.TraceInfo("LoadConnectedSites", "Connected Sites loaded for server '{0}' (Count: {1})", serverLoginData.ServerAddress, connectedSites.Count);
            // Takes the first entry marked as local; if several are marked, later ones are
            // ignored.
            foreach (ConnectedSiteEntry item in connectedSites)
            {
                if (item.IsLocalSite)
                {
                    this.myUniqueSiteId = item.SiteGUID;
                    this.mySiteId = item.ConnectedIpPbxID;
                    log.TraceInfo("LoadConnectedSites", "Found Unique SiteId for server '{0}' ({1})", serverLoginData.ServerAddress, this.myUniqueSiteId);
                    return true;
                }
            }
            
            // Sites loaded but none is local: the method returns false and the site ids keep their
            // earlier values.
            log.TraceError("LoadConnectedSites", "Unique SiteId could not be found for server '{0}'", serverLoginData.ServerAddress);
            return false;
        }

        /// <summary>
        /// Get a local site id by unique site id
        /// </summary>
        public int GetLocalSiteIdByUniqueSiteId(Guid uniqueSiteId)
        {
            // With no cached sites this returns -1 at once and does not try a reload.
            if (connectedSites == null || connectedSites.Count == 0)
                return -1;

            // Searches the cache first and reloads from the server only on a miss, so a site added
            // after Connect can still be found; for example an unknown GUID leads to one reload
            // and a second search before -1 is returned.
            foreach (ConnectedSiteEntry item in connectedSites)
            {
                if (item.SiteGUID == uniqueSiteId)
                    return item.ConnectedIpPbxID;
            }
            
            // Load connected sites again (maybe cds has been changed)
            if (LoadConnectedSites())
            {
                // Search again
                foreach (ConnectedSiteEntry item in connectedSites)
                {
                    if (item.SiteGUID == uniqueSiteId)
                        return item.ConnectedIpPbxID;
                }
            }

            // -1 means the GUID matched no site even after a reload, or the reload failed.
            return -1;
        }

        #endregion

        #region Picture Methods

        /// <summary>
        /// Set user picture
        /// </summary>
        public bool SetUserPicture(UserData userData, string filePath, string fileName)
        {
            if (!IsConnected("SetUserPicture"))
                return false;

            try
            {
                // The local file must exist before any upload; a missing file returns false
                // without touching the server.
                string pictureFile = Path.Combine(filePath, fileName);

                log.TraceInfo("SetUserPicture", "{0} / UserId {1} / '{2}'", userData.Username, userData.UserId, pictureFile);
                if (!File.Exists(pictureFile))
                {
                    log.TraceError("SetUserPicture", "File does not exist ({0}).", pictureFile);
                    return false;
                }

                string uploadedInfo = string.Empty;
                // The info text includes the client version when its string form is not empty;
                // this same text goes with both uploads below, which send the same local file
                // under the fixed picture name, first as the personal picture and then for manual
                // selection.
                if (!string.IsNullOrEmpty(userData.ApplicationVersion.ToString()))
                    uploadedInfo = string.Format("Uploaded via IpPbxMobile v{0}", userData.ApplicationVersion);
                else
                    uploadedInfo = "Uploaded via IpPbxMobile";

                // Add the picture as personal picture
                filesFacade.AddIpPbxFile(
                    ipPbxMobileUserPictureName,
                    FileScope.File_Scope_User,
                    PreDefinedFileCategory.File_Category_PersonalPicture,
                    userData.UserId,
                    false,
                    true,
                    uploadedInfo,
                    false,
                    false,
                    "",
                    pictureFile,
                    true);

                // The second upload differs from the first only in its category and in the sixth
                // argument, which is false here and true above.
                log.TraceVerbose("SetUserPicture", "Avatar '{0}' uploaded for manual selection", fileName);

                // Add the picture for manual selection
                filesFacade.AddIpPbxFile(
                    ipPbxMobileUserPictureName,
                    FileScope.File_Scope_User,
                    PreDefinedFileCategory.File_Category_PersonalPictureForManualSelection,
                    userData.UserId,
                    false,
                    false,
                    uploadedInfo,
                    false,
                    false,
                    "",
                    pictureFile,
                    true);

                log.TraceVerbose("SetUserPicture", "Completed for {0} ({1})", userData.Username, userData.UserId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        /// <summary>
        /// Remove user picture
        /// </summary>
        public bool RemoveUserPicture(UserData userData)
        {
            if (!IsConnected("RemoveUserPicture"))
                return false;

            try
            {
                // Lists the user-scope manual selection pictures for this user; these are the
                // entries the second upload in SetUserPicture creates.
                FileListPrimaryCollection fileList = filesFacade.GetFileList("%", FileScope.File_Scope_User, PreDefinedFileCategory.File_Category_PersonalPictureForManualSelection, userData.UserId, true);

                if (fileList.Count == 0)
                {
                    log.TraceError("RemoveUserPicture", "No user picture found for user {0} ({1}).", userData.Username, userData.UserId);
                    return false;
                }

                // Several matches only add a warning; all of them are still deleted by the loop
                // below.
                if (fileList.Count > 1)
                {
                    log.TraceWarning("RemoveUserPicture", "More then one user picture found for user {0} ({1}).", userData.Username, userData.UserId);
                }

                // Deletes each listed entry by file id; if a delete throws, the remaining entries
                // are left and the method returns false.
                foreach (FileListEntry file in fileList)
                {
                    filesFacade.DeleteIpPbxFile(file.FileID);
                }

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return false;
        }

        /// <summary>
        /// Get user picture list
        /// </summary>
        /// <param name="useOnlyUserScope">true ... FileScope.File_Scope_User / false ... FileScope.File_Scope_PublicForAllUsers | FileScope.File_Scope_User </param>
        public FileListEntrySortableCollection GetUserPictureList(int userId, bool useOnlyUserScope)
        {
            if (!IsConnected("GetUserPictureList"))
                return null;

            try
            {
                // The two scope flags are combined with a bitwise OR so user and public pictures
                // are listed together; useOnlyUserScope narrows it to the user scope.
                FileScope fileScope = FileScope.File_Scope_PublicForAllUsers | FileScope.File_Scope_User;
                if (useOnlyUserScope)
                    fileScope = FileScope.File_Scope_User;

                isErrorFree = true;
                return filesFacade.GetFileList("%", fileScope, PreDefinedFileCategory.File_Category_PersonalPictureForManualSelection, userId, true).CreateSortableFilterCollection();
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Cache user picture file
        /// </summary>
        public string CacheUserPictureFile(FileListEntry fileEntry, string newFilePath, string newFileName)
        {
            if (!IsConnected("CacheUserPictureFile")) return null;

            log.TraceVerbose("CacheUserPictureFile", "{0} > {1}", fileEntry.Name, newFileName);

            try
            {
                // Any existing file at the target path is deleted first so the copy or conversion
                // writes a fresh file.
                string filename = Path.Combine(newFilePath, newFileName);

                // Delete file if it already exists
                if (File.Exists(filename))
                    File.Delete(filename);

                // Calculate md5 hash of system tmp user picture
                string newPictureHash = Common.GetMD5FileHash(filesFacade.GetIpPbxFile(fileEntry));

                // The check is case-insensitive and tests for ".png" anywhere in the name, so
                // "Photo.PNG" is copied as is while "photo.jpg" goes through the temporary copy
                // and PNG conversion below.
                if (fileEntry.Name.ToLower().Contains(".png"))
                {
                    // Copy IPPBX file to desired location
                    filesFacade.GetIpPbxFileCopy(fileEntry, filename, true, true);
                }
                else
                {
                    // The temporary copy is written into the target folder under the server file's
                    // own name, so the folder then holds both that copy and the converted file.
                    string tmpFile = Path.Combine(newFilePath, fileEntry.Name);

                    // Copy to system tmp
                    filesFacade.GetIpPbxFileCopy(fileEntry, tmpFile, true, true);

                    // Convert to PNG format
                    Common.ConvertImage(tmpFile, filename, ImageFormat.Png, true);
                }

                isErrorFree = true;
                return newPictureHash;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }
            return null;
        }

        /// <summary>
        /// Get user picture data
        /// </summary>
        public string GetUserPictureData(FileListEntry fileEntry, out string pictureHash)
        {
            // Set to null first so the out value is assigned even when the connection check
            // returns early.
            pictureHash = null;

            if (!IsConnected("GetUserPictureData"))
                return null;

            try
            {
                // Calculate md5 hash of system tmp user picture
                string filename = filesFacade.GetIpPbxFile(fileEntry);
                // The hash is taken from the file that GetIpPbxFile returns, the same way
                // CacheUserPictureFile computes its hash.
                pictureHash = Common.GetMD5FileHash(filename);

                isErrorFree = true;
                // The image is returned as a Base64 string in PNG format; on failure both the
                // result and pictureHash stay null.
                return Common.GetBase64StringFromImage(filename, ImageFormat.Png);
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return null;
        }

        #endregion

        #region MobileDevice Methods

        /// <summary>
        /// Register mobile device
        /// </summary>
        public bool RegisterMobileDevice(int userId, string deviceSessionId, string deviceName, string ipAddress, string version, string language, string os, string osVersion)
        {
            if (!IsConnected("RegisterMobileDevice"))
                return false;
            
            try
            {
                // Every argument is traced as given, before the device name is changed by the OEM
                // check below.
                log.TraceVerbose("RegisterMobileDevice", "{0} / {1} / {2} / {3} / {4} / {5} / {6} / {7}", userId, deviceSessionId, deviceName, ipAddress, version, language, os, osVersion);

                // Both operands are the same, so only "milabex" is matched. The OEM type is
                // lower-cased in the constructor, so these checks are case-insensitive. The device
                // name is wrapped with a product prefix, for example "Pixel" becomes "IpPbx Mobile
                // (Pixel)" when no OEM matches.
                if (oemType.Contains("milabex") || oemType.Contains("milabex"))
                    deviceName = string.Format("NetPhone Mobile ({0})", deviceName);
                else if (oemType.Contains("velvodex"))
                    deviceName = string.Format("VelvodexIt! Mobile ({0})", deviceName);
                else
                    deviceName = string.Format("IpPbx Mobile ({0})", deviceName);

                // The device name built above is passed in the second position and the session id
                // in the third, which is the reverse of this method's own parameter order; an
                // empty string fills the fifth argument.
                phoneClientFacade.RegisterMobileDevice(userId, deviceName, deviceSessionId, ipAddress, string.Empty, version, language, os, osVersion);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return false;
        }

        /// <summary>
        /// Unregister mobile device
        /// </summary>
        public bool UnregisterMobileDevice(int userId, string deviceSessionId)
        {
            if (!IsConnected("UnregisterMobileDevice"))
                return false;

            try
            {
                log.TraceInfo("UnregisterMobileDevice", "UserId {0} / DeviceAppId {1}", userId, deviceSessionId);
                // Removes only the device registered under this session id.
                phoneClientFacade.UnregisterMobileDevice(userId, deviceSessionId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return false;
        }

        /// <summary>
        /// Unregister all mobile devices
        /// </summary>
        public bool UnregisterAllMobileDevices(int userId)
        {
            if (!IsConnected("UnregisterAllMobileDevices"))
                return false;

            try
            {
                log.TraceInfo("UnregisterAllMobileDevices", "UserId {0}", userId);
                // Removes every mobile device registered for the user through the phone client
                // facade.
                phoneClientFacade.UnregisterAllMobileDevices(userId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return false;
        }

        /// <summary>
        /// Unregister all user devices
        /// </summary>
        public bool UnregisterAllUserDevices(int userId)
        {
            if (!IsConnected("UnregisterAllUserDevices"))
                return false;

            try
            {
                log.TraceInfo("UnregisterAllUserDevices", "UserId {0}", userId);
                // Goes through the admin facade rather than the phone client facade, forcing a log
                // off of the user.
                adminFacade.ForceLogoffUser(userId);

                isErrorFree = true;
                return true;
            }
            catch (Exception ex)
            {
                log.TraceException(ex, true);
                WriteEventLogMessage(EventLogErrorTypes.Exception, EventLogEntryType.Warning, "");
            }

            return false;
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Write error-free event log messages
        /// </summary>
        public void WriteEventLogMessage(EventLogErrorTypes errorType, EventLogEntryType messageType, string messageText)
        {
            // Only the first failure after a success reaches the event log; for example three
            // failed calls in a row produce one entry, and one success in between would allow a
            // second.
            if (!isErrorFree)
                return;

            // Cleared before the switch, so even a Message with empty text uses up the single
            // entry until the next success.
            isErrorFree = false;

            // Every text except Message is built around the server address from the login
            // settings, which therefore must be set.
            switch (errorType)
            {
                case EventLogErrorTypes.Exception:
                    DCEventLog.Log("An exception occurred for server " + serverLoginData.ServerAddress + "! Please check the IpPbxDataCollector log files.", messageType);
                    break;

                case EventLogErrorTypes.SocketException:
                    DCEventLog.Log("Server '" + serverLoginData.ServerAddress + "' is not reachable (SocketException)! Connection not possible! Maybe the server is not available at the moment!", messageType);
                    break;

                case EventLogErrorTypes.STimeoutException:
                    DCEventLog.Log("Server '" + serverLoginData.ServerAddress + "' is not reachable (STimeoutException)! Connection not possible! Maybe the server is not available at the moment!", messageType);
                    break;

                case EventLogErrorTypes.SSecurityAccessException:
                    DCEventLog.Log("Server connection failed for " + serverLoginData.ServerAddress + "! Authentication failed (invalid username and/or password)!", messageType);
                    break;

                // A Message with empty text writes nothing but still clears the flag above.
                case EventLogErrorTypes.Message:
                    if (!string.IsNullOrEmpty(messageText))
                        DCEventLog.Log(messageText, messageType);
                    break;
            }
        }

        #endregion

    }
}
