/*
 * Runs a session-based web service through which a mobile client logs in to one of several
 * configured PBX servers and then reads or changes its phonebook, call lists, forwardings,
 * presence, device registrations and pending call destinations. The static Init reads the
 * configuration, starts the shared picture and phonebook workers and creates one DataWorker per
 * configured login row. Request methods first check that startup finished, and most also require
 * the IsAuthenticated flag that Login stores in the ASP.NET session. Login only works after
 * GetNonce has put a nonce into the same session. Login also stores ServerId and UserData there,
 * and MatchingDataWorker later uses ServerId to route per-user calls to the right worker. Errors
 * are reported by setting the HTTP status and description on the outgoing response while the
 * method returns null, false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using IpPbx.WebAccess.Tools;
using IpPbxCDSClientLib;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;


namespace IpPbx.WebAccess.DataCollector
{
    /// <summary>
    /// Required mode makes HttpContext.Current and its Session available inside the service
    /// operations; every session read and write in this class depends on it.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode =
        AspNetCompatibilityRequirementsMode.Required)]
    public class DataCollector : IDataCollector
    {
        /// <summary>
        /// Single static trace object shared by all instances and the static Init and Close; its
        /// TraceSwitch level decides which of the conditional verbose and info blocks below run.
        /// </summary>
        private static STraceInfo log = new STraceInfo(new TraceSwitch("Main", "DataCollector", "2"), typeof(DataCollector), true);

        /// <summary>
        /// Init appends one DataWorker per Logins row in row order, so a list index is the server
        /// id that Login parses from its serverId argument and that MatchingDataWorker reads back
        /// from the session.
        /// </summary>
        private static List<DataWorker> dataWorkerList = new List<DataWorker>();
        public static List<DataWorker> DataWorkerList
        {
            get { return DataCollector.dataWorkerList; }
            set { DataCollector.dataWorkerList = value; }
        }
        /// <summary>
        /// Parses the session's ServerId and indexes DataWorkerList with it; with no ServerId in
        /// the session the ToString call throws, and an id outside the list throws, so it is only
        /// meaningful after a successful Login in the same session.
        /// </summary>
        public static DataWorker MatchingDataWorker
        {
            get { return DataCollector.DataWorkerList[int.Parse(HttpContext.Current.Session["ServerId"].ToString())]; }
        }

        /// <summary>
        /// One phonebook worker serves all sessions; IsDataCollectorStarted refuses every request
        /// with 503 until its IsWorkerReady reports true.
        /// </summary>
        private static PBXPhonebookWorker phonebookWorker = new PBXPhonebookWorker();
        public static PBXPhonebookWorker PhonebookWorker
        {
            get { return phonebookWorker; }
            set { phonebookWorker = value; }
        }

        public const string basePictureDirectory = "userpics";
        public const string ippbxPictureDirectory = "ippbx";
        public const string customPictureDirectory = "custom";
        /// <summary>
        /// Shared picture worker; Init calls its Initialise only when the LoadPictures setting is
        /// on, and GetPhonebookEntry passes each returned entry through it.
        /// </summary>
        private static PictureWorker pictureWorker = new PictureWorker();
        public static PictureWorker UserPictureWorker
        {
            get { return DataCollector.pictureWorker; }
            set { DataCollector.pictureWorker = value; }
        }

        /// <summary>
        /// Moves Stopped -&gt; Starting -&gt; Started, or to Failure if Init throws; Init only
        /// proceeds from Stopped, so once Failure is reached a later Init call does nothing.
        /// </summary>
        private static Common.WorkerState dataCollectorState = Common.WorkerState.Stopped;

        /// <summary>
        /// Pending call destinations keyed by mobile id, shared by all sessions; every read and
        /// write below locks on this list object itself.
        /// </summary>
        private static CallDestinationList callDestinationList = new CallDestinationList();
        
        /// <summary>
        /// Null until Init assigns a new Config, so members that read it before Init throw.
        /// </summary>
        public static Config ConfigData { get; set; }

        /// <summary>
        /// Holds no per-instance state; all shared data lives in static fields and per-user data in
        /// the session.
        /// </summary>
        public DataCollector()
        {
        }

        /// <summary>
        /// Must run once before requests are served; request methods only check the resulting state
        /// and never start initialisation themselves.
        /// </summary>
        public static void Init()
        {
            // Only a Stopped collector starts; calls made while Starting, Started or in Failure
            // return at once without touching any worker.
            if (DataCollector.dataCollectorState != Common.WorkerState.Stopped)
            {
                return;
            }

            // Starting is visible before any work is done, so requests that arrive during startup
            // get 503 "not ready" instead of 500.
            DataCollector.dataCollectorState = Common.WorkerState.Starting;

            DataCollector.log.Trace("Init", "*******************************************");
            DataCollector.log.Trace("Init", "IpPbxDataCollector starting...");
            DataCollector.log.Trace("Init", "*******************************************");

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                DataCollector.ConfigData = new Config();
                // Stays -1 when the configuration yields no phonebook server, which disables the
                // phonebook worker further down.
                int matchedDataWorkerPos = -1;

                DataCollector.log.Trace("Init", assembly.FullName);

                // The config file name is appended by plain concatenation, relying on the trailing
                // directory separator that AppDomainAppPath carries.
                DataCollector.ConfigData.DataCollectorPath = HttpRuntime.AppDomainAppPath;

                // The thrown exception is caught by the general handler below, so a missing file
                // ends in the Failure state with an event log entry instead of propagating out of
                // Init.
                if (!File.Exists(DataCollector.ConfigData.DataCollectorPath + "datacollector.config"))
                {
                    DataCollector.log.TraceError("Init", "IpPbxDataCollector config file is missing!");
                    DCEventLog.Log("IpPbxDataCollector config file is missing!", EventLogEntryType.Error);
                    throw new Exception("IpPbxDataCollector config file is missing! Aborting start process...");
                }

                // A failed Read is only logged; startup continues with whatever values Read left
                // in ConfigData.
                if (!DataCollector.ConfigData.Read(HttpRuntime.AppDomainAppPath))
                {
                    DataCollector.log.TraceError("Init", "IpPbxDataCollector config file is corrupt!");
                    DCEventLog.Log("IpPbxDataCollector config file is corrupt!", EventLogEntryType.Error);
                }

                DataCollector.log.TraceInfo("Init", "Printing configuration data...{0}", DataCollector.ConfigData.GetTraceText());
                DataCollector.log.TraceInfo("Init", "Printing machine infos...{0}", DataCollector.ConfigData.MachineInfo.GetTraceText());

                // Traces go below the machine-wide application data folder, in an OEM-specific
                // subfolder chosen by a lower-cased comparison of OemType.
                DataCollector.ConfigData.TracingPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                if (DataCollector.ConfigData.OemType.ToLower().Equals("milabex") || DataCollector.ConfigData.OemType.ToLower().Equals("milabex"))
                {
                    DataCollector.ConfigData.TracingPath = Path.Combine(DataCollector.ConfigData.TracingPath, @"MilaBex\Traces\");
                }
                else
                {
                    DataCollector.ConfigData.TracingPath = Path.Combine(DataCollector.ConfigData.TracingPath, @"Velvodex\Traces\");
                }

                // A missing trace directory does not stop startup; SendMobileAppLog repeats this
                // check and then returns false.
                if (!Directory.Exists(DataCollector.ConfigData.TracingPath))
                {
                    DataCollector.log.TraceError("Init", "IpPbx Trace directory does not exist ({0}). MobileApp tracing will not work.", DataCollector.ConfigData.TracingPath);
                }

                // The same id is passed to the picture worker and the phonebook worker, tying both
                // to one configured server.
                matchedDataWorkerPos = DataCollector.ConfigData.GetPBXPhonebookServerId();

                // Indexing General[0] needs at least one General row; an exception here falls into
                // the general catch and leaves the collector in Failure.
                if (DataCollector.ConfigData.Settings.General[0].LoadPictures)
                {
                    DataCollector.UserPictureWorker.Initialise(DataCollector.ConfigData.Settings.General[0].WebPath,
                        DataCollector.ConfigData.Settings.General[0].PicturesReloadTime, matchedDataWorkerPos);
                }
                else
                {
                    //user settings
                    DataCollector.log.TraceWarning("Init", "No user pictures will be loaded. Feature is disabled.");
                }

                // With -1 the phonebook worker is never initialised; since IsDataCollectorStarted
                // requires it to be ready, requests keep receiving 503 for as long as it is not
                // ready.
                if (matchedDataWorkerPos > -1)
                {
                    DataCollector.PhonebookWorker.Initialise(matchedDataWorkerPos);
                }
                else
                {
                    DataCollector.log.TraceWarning("Init", "PhonebookWorker cannot be started. The configuration file contains an invalid server id.");
                }

                // Worker i corresponds to Logins row i; the constructor receives only the index.
                for (int i = 0; i < DataCollector.ConfigData.Settings.Logins.Rows.Count; i++)
                {
                    DataCollector.DataWorkerList.Add(new DataWorker(i));
                }

                // Started is set only after every step above succeeded, so a throw anywhere leaves
                // the state at Starting until a catch sets Failure.
                DataCollector.dataCollectorState = Common.WorkerState.Started;

                DataCollector.log.Trace("Init", "Init completed");
                DCEventLog.Log("IpPbxDataCollector started successfully", EventLogEntryType.Information);
            }
            catch (System.FormatException ex)
            {
                DataCollector.dataCollectorState = Common.WorkerState.Failure;

                DataCollector.log.TraceException(ex, true);
                DataCollector.log.TraceError("Init", "Username / Password decryption failed!");
                DCEventLog.Log("IpPbxDataCollector startup failed. Username and Password decryption failed.", EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                // Every other startup exception ends here; the full exception text goes to the
                // event log.
                DataCollector.dataCollectorState = Common.WorkerState.Failure;

                DataCollector.log.TraceException(ex, true);
                DCEventLog.Log("IpPbxDataCollector startup failed. " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Stops and drops the shared workers; it reads ConfigData and both worker timers, so it
        /// assumes Init completed and has not been called before.
        /// </summary>
        public static void Close()
        {
            // The loop bound is the Logins row count, which matches the list length Init created;
            // the slots are set to null, so the list keeps its length.
            for (int i = 0; i < DataCollector.ConfigData.Settings.Logins.Rows.Count; i++)
            {
                DataCollector.DataWorkerList[i] = null;
            }

            // Stopping and then closing the timer before dropping the reference keeps its
            // callbacks from running after the worker is released.
            DataCollector.UserPictureWorker.PictureWorkerTimer.Stop();
            DataCollector.UserPictureWorker.PictureWorkerTimer.Close();
            DataCollector.UserPictureWorker = null;

            DataCollector.PhonebookWorker.PBXPhonebookWorkerTimer.Stop();
            DataCollector.PhonebookWorker.PBXPhonebookWorkerTimer.Close();
            DataCollector.PhonebookWorker = null;

            // The collector state is not changed here, so the static fields keep whatever value
            // Init left.
            DCEventLog.Log("IpPbxDataCollector stopped successfully", EventLogEntryType.Information);
            DataCollector.log.Trace("Close", "DataCollector stopped!");
        }
        
        // WebMethod wrappers

        private void SendResponseCode(HttpStatusCode statusCode, string methodName)
        {
            // Uses the status name as both description and message; for example
            // InternalServerError with "GetServerList" traces "500 InternalServerError -
            // InternalServerError (session id)".
            SendResponseCode(statusCode, statusCode.ToString(), string.Empty, methodName, string.Empty);
        }

        /// <summary>
        /// Description defaults to the status name and the caller's text becomes the traced
        /// message, while the client only sees the status code and its name as description.
        /// </summary>
        private void SendResponseCode(HttpStatusCode statusCode, string message, string methodName)
        {
            SendResponseCode(statusCode, statusCode.ToString(), message, methodName, string.Empty);
        }

        /// <summary>
        /// Lets the caller choose the response description and still logs against the session id
        /// rather than a user name.
        /// </summary>
        private void SendResponseCode(HttpStatusCode statusCode, string description, string message, string methodName)
        {
            SendResponseCode(statusCode, description, message, methodName, string.Empty);
        }

        /// <summary>
        /// Sets only the status code and description on the outgoing WCF response and never writes
        /// a body, so the operation's own return value is still sent. An empty message is replaced
        /// by the status name. The trace line ends with the session id unless a user name is given,
        /// e.g. 503 with message "PhonebookWorker is not ready..." traces "503 ServiceUnavailable -
        /// PhonebookWorker is not ready... (session id)".
        /// </summary>
        private void SendResponseCode(HttpStatusCode statusCode, string description, string message, string methodName, string userName)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            
            ctx.OutgoingResponse.StatusCode = statusCode;
            ctx.OutgoingResponse.StatusDescription = description;

            if (string.IsNullOrEmpty(message))
                message = statusCode.ToString();

            if (string.IsNullOrEmpty(userName))
                DataCollector.log.TraceInfo(methodName, "{0} {1} - {2} ({3})", ((int)statusCode), description, message, HttpContext.Current.Session.SessionID);
            else
                DataCollector.log.TraceInfo(methodName, "{0} {1} - {2} ({3})", ((int)statusCode), description, message, userName);
        }

        /// <summary>
        /// Checks in order: Failure gives 500, any other state that is not Started gives 503, and a
        /// phonebook worker that is not ready gives 503.
        /// </summary>
        private bool IsDataCollectorStarted()
        {
            try
            {
                if (DataCollector.dataCollectorState == Common.WorkerState.Failure)
                {
                    SendResponseCode(HttpStatusCode.InternalServerError, "DataCollector in failure state!", "IsDataCollectorStarted");
                    return false;
                }

                if (DataCollector.dataCollectorState != Common.WorkerState.Started)
                {
                    SendResponseCode(HttpStatusCode.ServiceUnavailable, "DataCollector is not ready. Try again in a few seconds!", "IsDataCollectorStarted");
                    return false;
                }

                if (!DataCollector.PhonebookWorker.IsWorkerReady)
                {
                    SendResponseCode(HttpStatusCode.ServiceUnavailable, "PhonebookWorker is not ready. Try again in a few seconds!", "IsDataCollectorStarted");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // An exception during the checks is only traced; the caller then returns its
                // failure value without any status having been set here.
                DataCollector.log.TraceException(ex, true);
            }

            return false;
        }

        /// <summary>
        /// Builds on IsDataCollectorStarted, so an unauthenticated call during startup gets 503,
        /// not 401; only a started collector can answer 401.
        /// </summary>
        private bool IsAuthenticated()
        {
            if (!IsDataCollectorStarted())
            {
                return false;
            }

            bool authenticated = false;

            try
            {
                // When the key is absent the cast of null to bool throws, and the empty catch
                // leaves authenticated false, so a fresh session is treated like a failed login.
                authenticated = (bool)HttpContext.Current.Session["IsAuthenticated"];
            }
            catch (Exception)
            {
            }

            if (!authenticated)
            {
                // Both a missing flag and a stored false lead to 401 with the same text.
                SendResponseCode(HttpStatusCode.Unauthorized, "Authentication required!", "IsAuthenticated");
            }

            return authenticated;
        }

        /// <summary>
        /// Returns null when no UserData is stored, because casting null to a class type does not
        /// throw; the catch only runs if the stored object is of another type.
        /// </summary>
        public UserData GetSessionUserData()
        {
            try
            {
                return (UserData)HttpContext.Current.Session["UserData"];
            }
            catch (Exception)
            {
                DataCollector.log.TraceError("GetSessionData", "Could not load UserData for Session '{0}'", HttpContext.Current.Session.SessionID);
            }

            return null;
        }

        /// <summary>
        /// Reports failure as false instead of throwing; none of the service operations in this
        /// class call it, as they write the session key directly.
        /// </summary>
        public bool SetSessionUserData(UserData userData)
        {
            try
            {
                HttpContext.Current.Session["UserData"] = userData;
                return true;
            }
            catch (Exception)
            {
                DataCollector.log.TraceError("SetSessionUserData", "Could not save UserData for Session '{0}'", HttpContext.Current.Session.SessionID);
            }

            return false;
        }

        /// <summary>
        /// Null means this session has no snapshot yet, which GetPhonebookStates treats as its
        /// first call and answers with the full state set.
        /// </summary>
        public PBXPhonebookStates GetSessionPhonebookStates()
        {
            try
            {
                return (PBXPhonebookStates)HttpContext.Current.Session["PhonebookStates"];
            }
            catch (Exception)
            {
                DataCollector.log.TraceWarning("GetSessionPhonebookStates", "No PBXPhonebookStates found for Session '{0}'", HttpContext.Current.Session.SessionID);
            }

            return null;
        }

        /// <summary>
        /// Unlike the other session helpers, this one has no try block, so a failing session write
        /// propagates to the caller.
        /// </summary>
        public void SetSessionPhonebookStates(PBXPhonebookStates phonebookStates)
        {
            HttpContext.Current.Session["PhonebookStates"] = phonebookStates;
        }

        /// <summary>
        /// Lower bound checked by IsClientVersionValid; Version compares Major, Minor, Build and
        /// Revision in that order.
        /// </summary>
        private static Version minClientVersion = new Version(8, 1, 0, 0);

        private Version IsClientVersionValid(string appVersion)
        {
            try
            {
                // Version needs two to four numeric parts; a single number such as "8" or any
                // non-numeric text throws and is answered with 400 in the catch.
                Version clientAppVersion = new Version(appVersion);

                DataCollector.log.TraceInfo("Login", "MobileApp Version: {0}", clientAppVersion.ToString());

                // Minimum client version is 8.1.x.x
                if (clientAppVersion < minClientVersion)
                {
                    SendResponseCode(HttpStatusCode.PreconditionFailed, "MobileApp version is too old", "Login");
                    return null;
                }

                return clientAppVersion;
            }
            catch(Exception ex)
            {
                DataCollector.log.TraceError("Login", "Application version cannot be parsed. Login denied.");
                // The full exception is only traced at verbose level, while the short error line
                // is always written.
                if (DataCollector.log.TraceSwitch.TraceVerbose)
                {
                    DataCollector.log.TraceException(ex, true);
                }

                SendResponseCode(HttpStatusCode.BadRequest, "Invalid Application Version.", "Login");
            }

            return null;
        }

        /// <summary>
        /// Retrieves the list of configured servers.
        /// </summary>
        /// <returns></returns>
        public IpPbxServer GetServerList()
        {
            // This is the only operation that needs neither a started collector nor a login, so a
            // client can list servers before choosing one for Login.
            try
            {
                DataCollector.log.TraceVerbose("GetServerList", "()");

                // Before Init has assigned ConfigData this line throws; the catch then traces the
                // exception and answers 500.
                return DataCollector.ConfigData.IpPbxServerList;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            // Reached only when the try block threw, because a successful read returns from inside
            // it.
            SendResponseCode(HttpStatusCode.InternalServerError, "GetServerList");

            return null;
        }

        /// <summary>
        /// Authenticates the user for a session.
        /// </summary>
        /// <param name="username">Username (format DOMAIN\USERNAME)</param>
        /// <param name="hashedPassword">Hash produced by GetNonce</param>
        /// <param name="serverId">Id of server</param>
        /// <param name="appVersion">Client application / version number</param>
        /// <param name="language">ISO639 language code</param>
        /// <returns></returns>
        public string Login(string username, string hashedPassword, string serverId, string appVersion, string language)
        {
            // Checks run in a fixed order: collector started, username and password present,
            // numeric server id, version present, version valid, and only then the worker state
            // and the nonce.
            if (!IsDataCollectorStarted())
            {
                return null;
            }

            try
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(hashedPassword))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "Username or Password parameter is empty.", "Login");
                    return null;
                }

                // Only numeric text passes this check; an id that parses but has no matching
                // DataWorkerList slot throws below and ends with 500 from the catch.
                if (!Common.IsNumeric(serverId))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "ServerId parameter is invalid.", "Login");
                    return null;
                }

                if (string.IsNullOrEmpty(appVersion))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "MobileApp version parameter is empty.", "Login");
                    return null;
                }

                var clientAppVersion = IsClientVersionValid(appVersion);
                if (clientAppVersion == null)
                {
                    return null;
                }

                // A Stopped worker means its login is not ready yet and gets 503, while any other
                // state that is not Started, such as Starting or Failure, is reported as 500
                // below.
                if (DataCollector.DataWorkerList[int.Parse(serverId)].WorkerState == Common.WorkerState.Stopped)
                {
                    SendResponseCode(HttpStatusCode.ServiceUnavailable, "Try again in a few seconds!", "Login");
                    return null;
                }

                if (DataCollector.DataWorkerList[int.Parse(serverId)].WorkerState != Common.WorkerState.Started)
                {
                    SendResponseCode(HttpStatusCode.InternalServerError, "DataCollector cannot start! An internal error occured!", "Login");
                    return null;
                }

                // Convert.ToString turns a missing session value into an empty string, so a
                // session that never called GetNonce reaches the 400 branch below.
                string nonce = Convert.ToString(HttpContext.Current.Session["Nonce"]);

                if (string.IsNullOrEmpty(nonce))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "Nonce missing. Call method GetNonce first.", "Login");
                    return null;
                }

                // The worker checks the hash against the nonce issued to this session and returns
                // null when the credentials do not match.
                UserData userData = DataCollector.DataWorkerList[int.Parse(serverId)].Login(username, hashedPassword, nonce, clientAppVersion);

                // The nonce is cleared after every attempt, whether it succeeded or not, so each
                // GetNonce backs exactly one Login and a retry must request a new nonce.
                HttpContext.Current.Session["Nonce"] = string.Empty;

                if (userData == null)
                {
                    SendResponseCode(HttpStatusCode.Forbidden, "Authentication failed.", "Login");
                    return null;
                }

                // Session keys are only written further down, so a user without a mobile license
                // stays unauthenticated and later calls get 401.
                if (!userData.HasMobileLicense)
                {
                    SendResponseCode(HttpStatusCode.Unauthorized, "Insufficient privileges. Mobile License is missing.", "Login");
                    return null;
                }

                // Resolves the user's own phonebook entry through the shared phonebook worker,
                // first mapping the user's site to a phonebook site id.
                userData.PhonebookSiteId = PhonebookWorker.GetPhonebookSiteId(userData.UniqueSiteId);
                userData.PhonebookEntryRefId = PhonebookWorker.Phonebook.GetRefIdByEntityIdAndSiteId(userData.UserId, userData.PhonebookSiteId, PBXPhonebook.EntityType.User);

                userData.AppDefaultConfig = new WebAppDefaultConfig(DataCollector.ConfigData.Settings.AppDefault[0]);
                userData.HelpLink = DataCollector.ConfigData.Settings.General[0].HelpLink;
                // Starts from the configured default and overrides it only for exact,
                // case-sensitive matches: "de" or "german" give "de-de", "en" or "english" give
                // "en-gb", and anything else such as "DE" keeps the default.
                userData.DeviceData.Language = DataCollector.ConfigData.Settings.General[0].DefaultLanguage;

                if (!string.IsNullOrEmpty(language))
                {
                    if (language.Equals("de") || language.Equals("german"))
                    {
                        userData.DeviceData.Language = "de-de";
                    }
                    else if (language.Equals("en") || language.Equals("english"))
                    {
                        userData.DeviceData.Language = "en-gb";
                    }
                    else
                    {
                        DataCollector.log.TraceWarning("Language parameter is invalid. Using default '{0}'.", DataCollector.ConfigData.Settings.General[0].DefaultLanguage);
                    }
                }

                // Stored on the user data so the worker methods called later can see which client
                // version is in use.
                userData.ApplicationVersion = clientAppVersion;

                // These three keys are what IsAuthenticated, GetSessionUserData and
                // MatchingDataWorker read on every later call; ServerId comes from the returned
                // user data, not from the serverId argument.
                HttpContext.Current.Session["ServerId"] = userData.ServerId;
                HttpContext.Current.Session["IsAuthenticated"] = userData.IsAuthenticated;
                HttpContext.Current.Session["UserData"] = userData;

                if (DataCollector.log.TraceSwitch.TraceInfo)
                {
                    DataCollector.log.TraceInfo("CheckUserCredentials", "'{0}' / '{1}' / '{2}' / '{3}'",
                        userData.Username, userData.UserId, userData.ServerId, HttpContext.Current.Session.SessionID);
                }

                if (DataCollector.log.TraceSwitch.TraceVerbose)
                {
                    DataCollector.log.TraceVerbose("CheckUserCredentials", userData.GetTraceText(HttpContext.Current.Session.SessionID));
                }

                // Sets 200 explicitly so the success text appears as the response description and
                // in the trace.
                SendResponseCode(HttpStatusCode.OK, "Authentication successful!", "Login");

                // Only the local reference is dropped; the session still holds the same user data
                // object.
                userData = null;

                // The session id is the operation's result, which the client can use to identify
                // the authenticated session.
                return HttpContext.Current.Session.SessionID;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            // Reached only after an exception in the try block, because every other path has
            // already returned.
            SendResponseCode(HttpStatusCode.InternalServerError, "Login");

            return null;
        }

        /// <summary>
        /// Gets a nonce message for authentication (SHA1Hash).
        /// </summary>
        /// <returns></returns>
        public string GetNonce()
        {
            // Returns an empty string rather than null on failure, which differs from Login's null
            // result.
            if (!IsDataCollectorStarted())
            {
                return string.Empty;
            }

            try
            {
                // The nonce overwrites any earlier one in this session, so only the most recently
                // issued nonce is accepted by Login.
                string nonce = SecurityHelper.GetNonce();

                HttpContext.Current.Session["Nonce"] = nonce;
                
                DataCollector.log.TraceInfo("GetNonce", "{0} / {1}", HttpContext.Current.Session.SessionID, nonce);
                return nonce;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetNonce");

            return string.Empty;
        }

        /// <summary>
        /// Logs the user out and invalidates the current session.
        /// </summary>
        public void Logout()
        {
            // A logout without a valid login gets 401 like every other protected call.
            if (!IsAuthenticated())
            {
                return;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("Logout", "{0} ({1})", ud.Username, ud.UserId);

                // Clear removes every session key, including IsAuthenticated, UserData and
                // ServerId, so later calls in this session get 401 until the next Login; the
                // session id itself is kept.
                HttpContext.Current.Session.Clear();

                SendResponseCode(HttpStatusCode.OK, "Logout successful!", "Logout");
                return;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
                SendResponseCode(HttpStatusCode.InternalServerError, "Logout");
            }

            return;
        }

        /// <summary>
        /// Retrieves User data information. 
        /// Only available if user is actively logged in.
        /// </summary>
        /// <param name="deviceAppId">MobileApp unique id. May be null at the first call</param>
        /// <param name="timeOffset">Time offset from UTC / GMT</param>
        /// <param name="name">MobileApp currently running on</param>
        /// <param name="os">Operating system, app is running on</param>
        /// <param name="osVersion">Operating system version, app is running on</param>
        /// <returns></returns>
        public UserData GetUserData(string deviceAppId, string timeOffset, string name, string os, string osVersion)
        {
            // Updates the session's user data with the device details sent by the client and
            // returns the whole object; the caller must be logged in.
            if (!IsAuthenticated())
            {
                return null;
            }

            UserData ud = GetSessionUserData();

            DataCollector.log.TraceInfo("SetDeviceData", "{0} ({1})", ud.Username, ud.UserId);

            // The time offset is validated before anything is changed, so an invalid value leaves
            // the stored device data untouched and gets 400.
            if (!Common.IsNumeric(timeOffset))
            {
                SendResponseCode(HttpStatusCode.BadRequest, "The timeOffset parameter is invalid!", "GetUserData");
                return null;
            }

            // A failure inside this block is traced but not reported to the client; the method
            // goes on and returns the user data with whatever fields were set before the failure.
            try
            {
                ud.DeviceData.Name = name;
                ud.DeviceData.OperatingSystem = os;
                ud.DeviceData.OperatingSystemVersion = osVersion;
                
                ud.DeviceData.TimeZoneOffset = int.Parse(timeOffset);

                // A client without an id gets a fresh GUID, which is returned in
                // DeviceData.DeviceAppId.
                if (string.IsNullOrEmpty(deviceAppId))
                {
                    ud.DeviceData.DeviceAppId = Guid.NewGuid().ToString(); //device

                    DataCollector.log.TraceInfo("GetUserData", "New UniqueDeviceAppId generated for device '{0}' / '{1}' ({2}) / Generated Id: {3}",
                            ud.DeviceData.Name, ud.Username, ud.UserId, ud.DeviceData.DeviceAppId);
                }
                else
                {
                    ud.DeviceData.DeviceAppId = deviceAppId;
                }
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
                DataCollector.log.TraceError("GetUserData", "Could save device information. At least one parameter value is invalid.");
            }

            // Host details come from the HTTP request and are only copied when present; a failure
            // here is logged as a warning and ignored.
            try
            {
                if (HttpContext.Current.Request.UserAgent != null)
                {
                    ud.DeviceData.HostAgent = HttpContext.Current.Request.UserAgent;
                }

                if (HttpContext.Current.Request.UserHostAddress != null)
                {
                    ud.DeviceData.HostAddress = HttpContext.Current.Request.UserHostAddress;
                }

                if (HttpContext.Current.Request.UserHostName != null)
                {
                    ud.DeviceData.HostName = HttpContext.Current.Request.UserHostName;
                }
            }
            catch (Exception)
            {
                DataCollector.log.TraceWarning("GetUserData", "Could not get host information.");
                // dont care if we get this information
            }

            // Writes the updated object back under the same key that GetSessionUserData reads.
            HttpContext.Current.Session["UserData"] = ud;

            if (DataCollector.log.TraceSwitch.TraceVerbose)
            {
                DataCollector.log.TraceVerbose("GetUserData", ud.DeviceData.GetTraceText(ud.Username, ud.UserId));
            }

            return ud;
        }


        /*********************************\
        |* Phonebook related methods     *|
        \*********************************/

        /// <summary>
        /// Retrieves a phonebook entry.
        /// </summary>
        /// <param name="refId">Phonebook reference id of entry</param>
        /// <param name="pictureHash">MD5 hash of picture already in client. If hashs are the same, picture will not be transfered.</param>
        /// <returns></returns>
        public PBXPhonebookEntry GetPhonebookEntry(long refId, string pictureHash)
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            // Only negative ids are rejected; zero passes through to the phonebook lookup.
            if (refId < 0)
            {
                SendResponseCode(HttpStatusCode.BadRequest, "RefId parameter is invalid", "GetPhonebookEntry");
                return null;
            }

            UserData ud = GetSessionUserData();

            if (DataCollector.log.TraceSwitch.TraceVerbose)
            {
                DataCollector.log.TraceVerbose("GetPhonebookEntry", "{0} ({1}) / RefId {2} / PicHash '{3}'",
                    ud.Username, ud.UserId, refId, pictureHash);
            }

            // Looks the entry up in the shared phonebook held by the phonebook worker, not in the
            // per-server DataWorker.
            PBXPhonebookEntry pbxPhonebookEntry = DataCollector.PhonebookWorker.GetPhonebookEntry(refId);

            if (pbxPhonebookEntry == null)
            {
                // A missing entry is answered with 204 No Content and a null result instead of an
                // error code.
                SendResponseCode(HttpStatusCode.NoContent, "No entry found", "GetPhonebookEntry");
                return null;
            }

            // The client's picture hash is passed on so the picture worker can decide what picture
            // data to attach to the entry before it is returned.
            DataCollector.UserPictureWorker.AddUserPictureToPhonebookEntry(pbxPhonebookEntry, pictureHash);

            return pbxPhonebookEntry;
        }

        /// <summary>
        /// Retrieves the whole phonebook.
        /// </summary>
        /// <param name="addPersonalPhonebook">If '1' personal phonebook is added to public one</param>
        /// <returns></returns>
        public PBXPhonebook GetPhonebook(string addPersonalPhonebook)
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            UserData ud = GetSessionUserData();

            DataCollector.log.TraceVerbose("GetPhonebook", "{0} ({1})", ud.Username, ud.UserId);
            
            bool includePersonalPhonebook = false;

            // Only the exact string "1" enables merging; "true", "yes" or an empty value all
            // return the shared phonebook only.
            if (!string.IsNullOrEmpty(addPersonalPhonebook) && addPersonalPhonebook == "1")
            {
                includePersonalPhonebook = true;
            }

            // Stores a clone of the current state set as this session's snapshot, taken under the
            // same lock that GetPhonebookStates uses, so later change queries only report changes
            // made after this full download.
            lock (DataCollector.PhonebookWorker.PhonebookStates)
            {
                SetSessionPhonebookStates((PBXPhonebookStates)DataCollector.PhonebookWorker.PhonebookStates.Clone());
            }

            PBXPhonebook pbxPhonebook;
            if (includePersonalPhonebook)
            {
                // The merged phonebook comes from the DataWorker of the server chosen at Login,
                // combining the public phonebook with this user's personal entries.
                pbxPhonebook = DataCollector.MatchingDataWorker.GetMergedPhonebook(ud.UserId);
            }
            else
            {
                // Returns the shared phonebook object itself, not a copy.
                pbxPhonebook = DataCollector.PhonebookWorker.Phonebook;
            }

            if (pbxPhonebook == null)
            {
                SendResponseCode(HttpStatusCode.InternalServerError, "Phonebook is null", "GetPhonebook");
                return null;
            }

            return pbxPhonebook;
        }

        /// <summary>
        /// Retrieves an updated list of Phonebook Entries since last call for this session.
        /// </summary>
        /// <returns></returns>
        public PBXPhonebookStates GetPhonebookStates()
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            // Used in the catch block's trace as well, which is why it is read before the try.
            UserData ud = GetSessionUserData();

            try
            {
                DataCollector.log.TraceInfo("GetPhonebookStates", "{0} ({1})", ud.Username, ud.UserId);

                // Null here means no snapshot exists yet, because neither GetPhonebook nor an
                // earlier GetPhonebookStates ran in this session.
                PBXPhonebookStates sessionPhonebookStates = GetSessionPhonebookStates();
                PBXPhonebookStates currentPhonebookStates = null;

                // Cloning under the lock gives a consistent copy to compare against, even while
                // the shared state set keeps changing.
                lock (DataCollector.PhonebookWorker.PhonebookStates)
                {
                    currentPhonebookStates = (PBXPhonebookStates)DataCollector.PhonebookWorker.PhonebookStates.Clone();
                }

                // On the first call there is nothing to compare against, so the whole current set
                // is both stored and returned.
                if (sessionPhonebookStates == null)
                {
                    SetSessionPhonebookStates(currentPhonebookStates);

                    return currentPhonebookStates;
                }

                // Reports an entry when its ref id is new or its StateId changed. For example, a
                // snapshot {5: state 1, 7: state 2} and current {5: state 1, 7: state 3, 9: state
                // 1} report 7 and 9. Ids that are in the snapshot but no longer current are not
                // reported.
                PBXPhonebookStates changedPhonebookStates = new PBXPhonebookStates();

                foreach (PBXPhonebookStateEntry psc in currentPhonebookStates.Data.Values)
                {
                    if (!sessionPhonebookStates.Data.ContainsKey(psc.PhonebookRefId))
                    {
                        changedPhonebookStates.Data.Add(psc.PhonebookRefId, psc);
                    }
                    else
                    {
                        if (psc.StateId != sessionPhonebookStates.Data[psc.PhonebookRefId].StateId)
                        {
                            changedPhonebookStates.Data.Add(psc.PhonebookRefId, psc);
                        }
                    }
                }

                // The current clone becomes the new snapshot, so each change is reported once per
                // session.
                SetSessionPhonebookStates(currentPhonebookStates);

                if (changedPhonebookStates == null)
                {
                    throw new Exception("ChangedStates collection is null");
                }

                if (DataCollector.log.TraceSwitch.TraceVerbose)
                {
                    DataCollector.log.TraceVerbose("GetPhonebookStates", changedPhonebookStates.GetTraceText());
                }

                return changedPhonebookStates;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
                DataCollector.log.TraceError("GetPhonebookStates", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetPhonebookStates");

            return null;
        }

        /// <summary>
        /// Retrieves the whole personal phonebook.
        /// Personal phonebook is dependent to user.
        /// </summary>
        /// <returns></returns>
        public PersonalPhonebook GetPersonalPhonebook()
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("GetPersonalPhonebook", "{0} ({1})", ud.Username, ud.UserId);

                // Loads the personal phonebook of the logged-in user from the DataWorker of the
                // server selected at Login.
                PersonalPhonebook pbxPersonalPhonebook = DataCollector.MatchingDataWorker.GetPersonalPhonebook(ud.UserId);
                if (pbxPersonalPhonebook != null)
                {
                    return pbxPersonalPhonebook;
                }

                // A null result is traced as an error and answered with 500 after the try block.
                DataCollector.log.TraceError("GetPersonalPhonebook", "Failed for {0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetPersonalPhonebook");

            return null;
        }


        /*********************************\
        |* CallerList related methods    *|
        \*********************************/

        /// <summary>
        /// Retrieves call history of missed calls.
        /// </summary>
        /// <param name="timestamp">ticks of time</param>
        /// <returns></returns>
        public CallJournal GetCallerList(string timestamp)
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            try
            {
                long ts;

                // The timestamp must parse as a long, described as ticks; empty or non-numeric
                // text gets 400 before any user data is read.
                if (!long.TryParse(timestamp, out ts))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "At least one parameter is invalid!", "GetCallerList");
                    return null;
                }

                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("GetCallerList", "{0} ({1}) / TS {2}", ud.Username, ud.UserId, ts);

                // The worker receives the whole user data together with the timestamp and returns
                // null on failure.
                CallJournal cj = DataCollector.MatchingDataWorker.GetCallerList(ud, ts);
                if (cj != null)
                {
                    return cj;
                }

                DataCollector.log.TraceError("GetCallerList", "Failed for {0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetCallerList");
            
            return null;
        }

        /// <summary>
        /// Clears the missed-call list of the logged-in user on the server chosen at Login; a false
        /// result from the worker becomes 500.
        /// </summary>
        public bool ClearCallerList()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("ClearCallerList", "{0} ({1})", ud.Username, ud.UserId);

                if (DataCollector.MatchingDataWorker.ClearCallerList(ud.UserId))
                {
                    return true;
                }

                DataCollector.log.TraceError("ClearCallerList", "Failed for {0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "ClearCallerList");

            return false;
        }


        /*********************************\
        |* RedialList related methods    *|
        \*********************************/

        public CallJournal GetRedialList(string timestamp)
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            try
            {
                long ts;

                // Same timestamp rule as GetCallerList: the value must parse as a long, otherwise
                // 400.
                if (!long.TryParse(timestamp, out ts))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "At least one parameter is invalid!", "GetRedialList");
                    return null;
                }

                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("GetRedialList", "{0} ({1}) / TS {2}", ud.Username, ud.UserId, ts);

                // A null journal from the worker is treated as a failure and answered with 500
                // after the try block.
                CallJournal cj = DataCollector.MatchingDataWorker.GetRedialList(ud, ts);
                if (cj != null)
                {
                    return cj;
                }

                DataCollector.log.TraceError("GetRedialList", "{0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetRedialList");

            return null;
        }

        /// <summary>
        /// Mirrors ClearCallerList for the redial list: true on success, and 500 with false when
        /// the worker fails or throws.
        /// </summary>
        public bool ClearRedialList()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("ClearRedialList", "{0} ({1})", ud.Username, ud.UserId);

                if (DataCollector.MatchingDataWorker.ClearRedialList(ud.UserId))
                {
                    return true;
                }

                DataCollector.log.TraceError("ClearRedialList", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "ClearRedialList");

            return false;
        }


        /*********************************\
        |* CallJournal related methods   *|
        \*********************************/

        /// <summary>
        /// Retrieves call history.
        /// </summary>
        /// <param name="timestamp">ticks of time</param>
        /// <returns>Call history containing call entries</returns>
        public CallJournal GetCallJournal(string timestamp)
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            try
            {
                long ts;

                // Same timestamp parsing as the caller and redial lists; a value that does not
                // parse gets 400.
                if (!long.TryParse(timestamp, out ts))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "At least one parameter is invalid!", "GetCallJournal");
                    return null;
                }

                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("GetCallJournal", "{0} ({1}) / TS {2}", ud.Username, ud.UserId, ts);

                // Fetches the full call history from the worker for this user and timestamp, with
                // the same null-means-failure convention.
                CallJournal cj = DataCollector.MatchingDataWorker.GetCallJournal(ud, ts);
                if (cj != null)
                {
                    return cj;
                }

                DataCollector.log.TraceError("GetCallJournal", "{0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetCallJournal");

            return null;
        }

        /// <summary>
        /// Clears the call history of the logged-in user; a worker result of false and an exception
        /// both end in 500 with false.
        /// </summary>
        public bool ClearCallJournal()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("ClearCallJournal", "{0} ({1})", ud.Username, ud.UserId);

                if (DataCollector.MatchingDataWorker.ClearCallJournal(ud.UserId))
                {
                    return true;
                }

                DataCollector.log.TraceError("ClearCallJournal", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "ClearCallJournal");

            return false;
        }


        /*********************************\
        |* Forwarding related methods    *|
        \*********************************/
        
        /// <summary>
        /// Retrieves a list of all suportet forwardings. 
        /// Currently only four types are supported:
        /// AlwaysForwarding
        /// OutOfOfficeForwarding
        /// BusyForwarding
        /// NoReplyForwarding
        /// </summary>
        /// <returns></returns>
        public Forwardings GetForwardings()
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("GetForwardings", "{0} ({1})", ud.Username, ud.UserId);

                // Reads the user's forwarding settings from the worker of the server chosen at
                // Login; null is treated as a failure.
                Forwardings f = DataCollector.MatchingDataWorker.GetForwardings(ud.UserId);
                if (f != null)
                {
                    return f;
                }

                DataCollector.log.TraceError("GetForwardings", "Failed for {0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetForwardings");

            return null;
        }

        /// <summary>
        /// Checks arguments in order: both flags, then the number, then the type, then the wait
        /// time. Only after that does it build a ForwardingEntry and pass it to the worker; each
        /// failed check answers 400 and returns false.
        /// </summary>
        public bool SetForwarding(string type, string number, string waitTime, string toVoicemail, string isEnabled)
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            bool boolToVoicemail = false;

            if (!Common.TryParseBoolean(toVoicemail, out boolToVoicemail))
            {
                SendResponseCode(HttpStatusCode.BadRequest, "The toVoicemail parameter is invalid", "SetForwarding");
                return false;
            }

            bool boolIsEnabled = false;

            if (!Common.TryParseBoolean(isEnabled, out boolIsEnabled))
            {
                SendResponseCode(HttpStatusCode.BadRequest, "The isEnabled parameter is invalid", "SetForwarding");
                return false;
            }

            // A number that is neither a phone number nor a SIP URI is only rejected when the
            // forwarding is enabled and not to voicemail. For example, disabling a forwarding with
            // an empty number passes this check.
            if (!Common.IsNumberOrSipUri(number) && !boolToVoicemail)
            {
                if (boolIsEnabled)
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "The number parameter is invalid", "SetForwarding");
                    return false;
                }
            }

            ForwardingEntry.Type forwardingType = ForwardingEntry.Type.Undefined;

            try
            {
                // Any integer is accepted and cast to the enum without a range check; only text
                // that is not a valid int reaches the 400 branch.
                int iType = int.Parse(type);

                forwardingType = (ForwardingEntry.Type)iType;
            }
            catch (Exception ex)
            {
                SendResponseCode(HttpStatusCode.BadRequest, "The ForwardingType parameter is invalid!", "SetForwarding");

                DataCollector.log.TraceException(ex, true);

                return false;
            }

            // A numeric wait time is only required for NoReply forwardings; for every other type
            // an invalid value passes.
            if (!Common.IsNumeric(waitTime) && forwardingType == ForwardingEntry.Type.NoReply)
            {
                SendResponseCode(HttpStatusCode.BadRequest, "The waitTime parameter is invalid!", "SetForwarding");
                return false;
            }

            UserData ud = GetSessionUserData();

            DataCollector.log.TraceInfo("SetForwarding", "{0} ({1}) / FwdType {2}", ud.Username, ud.UserId, forwardingType.ToString());

            ForwardingEntry fEntry = null;

            try
            {
                int iWaitTime;
                // A wait time that does not parse leaves iWaitTime at 0, which is what non-NoReply
                // entries receive when no valid value is sent.
                int.TryParse(waitTime, out iWaitTime);

                fEntry = new ForwardingEntry(forwardingType, number, iWaitTime, boolToVoicemail, boolIsEnabled);

                if (DataCollector.MatchingDataWorker.SetForwarding(ud.UserId, fEntry))
                {
                    return true;
                }

                DataCollector.log.TraceError("SetForwarding", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "SetForwarding");

            return false;
        }


        /*********************************\
        |* Call initiation related       *|
        |* methods                       *|
        \*********************************/

        /// <summary>
        /// Retrieves the calling number of client. 
        /// To receive this information call SetDestinationNumber to register
        /// calling number first with MobileId parameter.
        /// </summary>
        /// <param name="mobileId">Unique id of client (= PCAppId)</param>
        /// <returns></returns>
        public string GetDestinationNumber(string mobileId)
        {
            // Needs only a started collector and no login, because the caller is identified by the
            // mobile id alone; it hands out the number that an authenticated session stored with
            // SetDestinationNumber.
            DataCollector.log.TraceInfo("GetDestinationNumber", "'{0}'", mobileId);

            if (!IsDataCollectorStarted())
            {
                return null;
            }

            // Dumps the whole pending destination list to the trace at verbose level before the
            // lookup.
            if (log.TraceSwitch.TraceVerbose)
            {
                callDestinationList.WriteToLog();
            }

            if (string.IsNullOrEmpty(mobileId))
            {
                DataCollector.log.TraceWarning("GetDestinationNumber", "MobileId parameter is invalid");
                SendResponseCode(HttpStatusCode.BadRequest, "MobileId parameter is invalid", "GetDestinationNumber");
                return null;
            }

            // The literal id "test" answers 200 with a null result and never touches the
            // destination list.
            if (mobileId == "test")
            {
                DataCollector.log.TraceVerbose("GetDestinationNumber", "This is a test call.");
                SendResponseCode(HttpStatusCode.OK, "Success", "GetDestinationNumber");
                return null;
            }

            try
            {
                string destinationNumber = string.Empty;

                // Lookup, expiry check and removal happen under one lock, so two concurrent
                // requests cannot both receive the same destination.
                lock (callDestinationList)
                {
                    if (!callDestinationList.ContainsKey(mobileId))
                    {
                        DataCollector.log.TraceWarning("GetDestinationNumber", "No DestinationNumber found for MobileId '{0}'", mobileId);
                        SendResponseCode(HttpStatusCode.BadRequest, "No DestinationNumber found for MobileId '" + mobileId + "'", "GetDestinationNumber");
                        return null;
                    }

                    DataCollector.log.TraceVerbose("GetDestinationNumber", "'{0}' found", mobileId);

                    // Expiry is compared in UTC; an expired entry is removed and reported as 400,
                    // so a second request for that id reports "No DestinationNumber found".
                    if (callDestinationList[mobileId].ExpirationTime < DateTime.UtcNow)
                    {
                        callDestinationList.Remove(mobileId);

                        DataCollector.log.TraceWarning("GetDestinationNumber", "DestinationNumber expired for MobileId '{0}'", mobileId);
                        SendResponseCode(HttpStatusCode.BadRequest, "DestinationNumber expired for MobileId '" + mobileId + "'", "GetDestinationNumber");
                        return null;
                    }

                    DataCollector.log.TraceVerbose("GetDestinationNumber", "'{0}' found and valid", mobileId);

                    destinationNumber = callDestinationList[mobileId].DestinationNumber;

                    // Each destination is handed out once; a repeated request for the same id gets
                    // 400 until SetDestinationNumber is called again.
                    callDestinationList.Remove(mobileId);
                }

                DataCollector.log.TraceInfo("GetDestinationNumber", "{0} > {1}", mobileId, destinationNumber);

                return destinationNumber;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetDestinationNumber");
            
            return null;
        }

        /// <summary>
        /// Registers a calling number for a client with this method. 
        /// To retrieve the calling number from server call GetDestinationNumber with MobileId parameter.
        /// Calling number is deleted after call to GetDestinationNumber.
        /// </summary>
        /// <param name="number">Phonenumber or SIP Uri</param>
        /// <returns></returns>
        public bool SetDestinationNumber(string number)
        {
            // The number is traced before the login check, so even rejected calls leave a trace
            // line.
            DataCollector.log.TraceInfo("SetDestinationNumber", "'{0}'", number);

            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("SetDestinationNumber", "User {0} ({1}) / Destination {2}", ud.Username, ud.UserId, number);

                // A user without any mobile id gets 406 because no client could ever collect the
                // destination.
                if (ud.MobileIds.Count == 0)
                {
                    DataCollector.log.TraceWarning("SetDestinationNumber", "Number cannot be set. User {0} ({1}) does not have a Mobile Id.", ud.Username, ud.UserId);
                    SendResponseCode(HttpStatusCode.NotAcceptable, "User does not have a MobileId", "SetDestinationNumber");
                    return false;
                }

                // Writes the same number for every mobile id of the user, replacing any pending
                // entry for that id. The timeout passed to each entry comes from the
                // DestinationNumberTimeout setting.
                lock (callDestinationList)
                {
                    foreach (string mobId in ud.MobileIds)
                    {
                        if (callDestinationList.ContainsKey(mobId))
                        {
                            callDestinationList.Remove(mobId);

                            DataCollector.log.TraceVerbose("SetDestinationNumber", "Old entry for MobileID '{0}' removed", mobId);
                        }

                        callDestinationList.Add(mobId, new CallDestinationEntry(mobId, number, DataCollector.ConfigData.Settings.General[0].DestinationNumberTimeout));

                        DataCollector.log.TraceVerbose("SetDestinationNumber", "Entry added for MobileID '{0}' / Destination '{1}' / User '{2}' ({3})", mobId, number, ud.Username, ud.UserId);
                    }
                }

                // The number itself is not validated here; it is stored as received.
                return true;
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "SetDestinationNumber");
            return false;

        }


        /*********************************\
        |* User presence related methods *|
        \*********************************/

        public UserPresenceDataEntry GetUserPresenceData(string pictureHash)
        {
            if (!IsAuthenticated())
            {
                return null;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("GetUserPresenceData", "{0} ({1}) / PicHash {2}", ud.Username, ud.UserId, pictureHash);

                // The client's picture hash goes to the worker along with the user data; a null
                // result is treated as a failure.
                UserPresenceDataEntry upde = DataCollector.MatchingDataWorker.GetUserPresenceData(ud, pictureHash);
                if (upde != null)
                {
                    return upde;
                }

                DataCollector.log.TraceError("GetUserPresenceData", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "GetUserPresenceData");

            return null;
        }

        public bool SetUserState(string stateId)
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                // The state id must pass IsNumeric before it is parsed and cast to
                // Common.UserState.
                if (!Common.IsNumeric(stateId))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "The parameter stateId is invalid!", "SetUserState");
                    return false;
                }

                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("SetUserState", "{0} ({1}) / New state: {2}", ud.Username, ud.UserId, stateId);

                // The cast accepts any int; a value that passes IsNumeric but overflows int makes
                // int.Parse throw, which ends in 500.
                Common.UserState us = (Common.UserState)int.Parse(stateId);

                if (DataCollector.MatchingDataWorker.SetUserState(ud, us))
                {
                    return true;
                }

                DataCollector.log.TraceError("SetUserState", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "SetUserState");

            return false;
        }

        public bool SetUserFreeText(string freeText)
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                // Only null is rejected; an empty string is passed on to the worker.
                if (freeText == null)
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "The parameter freeText is invalid!", "SetUserFreeText");
                    return false;
                }

                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("SetUserFreeText", "{0} ({1}) / {2}", ud.Username, ud.UserId, freeText);

                if (DataCollector.MatchingDataWorker.SetUserFreeText(ud.UserId, freeText))
                {
                    return true;
                }

                DataCollector.log.TraceError("SetUserFreeText", "Failed for {0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "SetUserFreeText");

            return false;
        }

        public bool SetUserPicture(string data)
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                // Null or empty picture data gets 400; other content is passed unchecked to the
                // worker.
                if (string.IsNullOrEmpty(data))
                {
                    SendResponseCode(HttpStatusCode.BadRequest, "The parameter Data is invalid!", "SetUserPicture");
                    return false;
                }

                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("SetUserPicture", "{0} ({1})", ud.Username, ud.UserId);

                if (DataCollector.MatchingDataWorker.SetUserPicture(ud, data))
                {
                    return true;
                }

                DataCollector.log.TraceError("SetUserPicture", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "SetUserPicture");

            return false;
        }

        /// <summary>
        /// Unlike the other setters, a false worker result is answered with 400 "no user picture"
        /// instead of 500, and an exception sets 500 inside the catch; both paths return false.
        /// </summary>
        public bool RemoveUserPicture()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("RemoveUserPicture", "{0} ({1})", ud.Username, ud.UserId);

                if (DataCollector.MatchingDataWorker.RemoveUserPicture(ud))
                {
                    return true;
                }

                //user has not a user picture
                DataCollector.log.TraceError("RemoveUserPicture", "User '{0}' ({1}) does not have a user picture", ud.Username, ud.UserId);

                SendResponseCode(HttpStatusCode.BadRequest, "User does not have a user picture", "RemoveUserPicture");
            }
            catch (Exception ex)
            {
                SendResponseCode(HttpStatusCode.InternalServerError, "RemoveUserPicture");
                DataCollector.log.TraceException(ex, true);
            }

            return false;
        }

        /// <summary>
        /// Legacy function! Registers the device. Push services will be invoked for this device.
        /// </summary>
        /// <returns></returns>
        public bool RegisterDevice()
        {
            // Kept for older clients and forwards to RegisterMobileDevice, so both names behave
            // the same.
            return RegisterMobileDevice();
        }

        /// <summary>
        /// Registers the device. Push services will be invoked for this device.
        /// </summary>
        /// <returns></returns>
        public bool RegisterMobileDevice()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("RegisterMobileDevice", "{0} ({1})", ud.Username, ud.UserId);

                // The worker receives the whole user data, including the device data filled in by
                // GetUserData.
                if (DataCollector.MatchingDataWorker.RegisterMobileDevice(ud))
                {
                    return true;
                }

                DataCollector.log.TraceError("RegisterMobileDevice", "Failed for {0} ({1})", ud.Username, ud.UserId);

            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "RegisterMobileDevice");

            return false;
        }

        /// <summary>
        /// Legacy function! Unregisters the device. No push services will invoked for this device.
        /// </summary>
        /// <returns></returns>
        public bool UnregisterDevice()
        {
            // Kept for older clients and forwards to UnregisterMobileDevice.
            return UnregisterMobileDevice();
        }

        /// <summary>
        /// Unregisters the device. No push services will invoked for this device.
        /// </summary>
        /// <returns></returns>
        public bool UnregisterMobileDevice()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("UnregisterMobileDevice", "{0} ({1})", ud.Username, ud.UserId);

                // Removes only the device described by this session's user data; the two methods
                // below cover all of the user's devices.
                if (DataCollector.MatchingDataWorker.UnregisterMobileDevice(ud))
                {
                    return true;
                }

                DataCollector.log.TraceError("UnregisterMobileDevice", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "UnregisterMobileDevice");

            return false;
        }

        /// <summary>
        /// Unregisters all Mobile devices registered for user.
        /// </summary>
        /// <returns></returns>
        public bool UnregisterAllMobileDevices()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("UnregisterAllMobileDevices", "{0} ({1})", ud.Username, ud.UserId);

                // Passes the session's user data to the worker, which unregisters all of the
                // user's mobile devices.
                if (DataCollector.MatchingDataWorker.UnregisterAllMobileDevices(ud))
                {
                    return true;
                }

                DataCollector.log.TraceError("UnregisterAllMobileDevices", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "UnregisterAllMobileDevices");

            return false;
        }

        public bool UnregisterAllUserDevices()
        {
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                DataCollector.log.TraceInfo("UnregisterAllUserDevices", "{0} ({1})", ud.Username, ud.UserId);

                // Same pattern as UnregisterAllMobileDevices, but calls the worker's
                // UnregisterAllUserDevices.
                if (DataCollector.MatchingDataWorker.UnregisterAllUserDevices(ud))
                {
                    return true;
                }

                DataCollector.log.TraceError("UnregisterAllUserDevices", "Failed for {0} ({1})", ud.Username, ud.UserId);
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            SendResponseCode(HttpStatusCode.InternalServerError, "UnregisterAllUserDevices");

            return false;
        }


        /*********************************\
        |* Debug / Support functions     *|
        \*********************************/

        public bool SendMobileAppLog(List<LogEntry> logData)
        {
            // Writes the client's log entries to a file in the trace directory together with the
            // user and device trace text. Failures return false without setting any status code,
            // and no response code is sent on success either.
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                UserData ud = GetSessionUserData();

                // Logged at warning level, so the upload shows up in the trace even when info
                // tracing is off.
                DataCollector.log.TraceWarning("SendMobileAppLog", "Receiving data from '{0}' ({1} / {2})",
                    ud.Username, ud.UserId, ud.ServerAddress);

                if (!Directory.Exists(DataCollector.ConfigData.TracingPath))
                {
                    DataCollector.log.TraceError("SendMobileAppLog", "Trace directory does not exist ({0}). Cannot write log file.", DataCollector.ConfigData.TracingPath);
                    return false;
                }

                // The file name combines a cleaned form of the user name, with the separator
                // character '_' passed to GetCleanName, and the server's local time as
                // yyyyMMdd-HHmmss. Two uploads from the same user within one second produce the
                // same name.
                string traceFile = string.Format("IpPbxMobile_{0}-{1}.log",
                    Common.GetCleanName(ud.Username, '_'), DateTime.Now.ToString("yyyyMMdd-HHmmss"));

                // The user's session trace text and the device trace text are added to the file
                // together with the client's log entries.
                string additionalInfo = ud.GetTraceText(HttpContext.Current.Session.SessionID);
                additionalInfo += ud.DeviceData.GetTraceText(ud.Username, ud.UserId);

                traceFile = Path.Combine(DataCollector.ConfigData.TracingPath, traceFile);

                if (Common.WriteMobileAppLog(logData, additionalInfo, traceFile))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                DataCollector.log.TraceException(ex, true);
            }

            return false;
        }
    }
}
