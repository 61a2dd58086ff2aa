/*
 * Serves the mobile app's WCF requests using ASP.NET session state. Static Init reads
 * datacollector.config, starts the shared picture and phonebook workers and builds one DataWorker
 * per login row; Close stops them again. Request methods first pass the guards
 * IsDataCollectorStarted, IsAuthenticated and, for phonebook calls, IsPhonebookOutdated, and a
 * failing guard has already written the response, so the method just returns null or nothing.
 * Clients call GetNonce, then Login, which stores ServerId, IsAuthenticated and UserData in the
 * session for later calls. Errors travel as WABaseException into SendResponse, which writes
 * X-IpPbx headers and the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using IpPbx.WebAccess.Contract;
using IpPbx.WebAccess.DataCollector.Interface;
using IpPbx.WebAccess.DataCollector.Store;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.DataCollector.Core
{
    /// <summary>
    /// ASP.NET compatibility mode is required because nearly every method reads HttpContext.Current
    /// and its Session; without this mode HttpContext.Current is null inside a WCF operation, and
    /// the session keys this class relies on could not be read or written.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class Main : IDataCollector
    {

        /// <summary>
        /// Static trace writer shared by all requests; its TraceSwitch decides which of the Trace,
        /// TraceInfo, TraceVerbose and TraceError calls are written, and several methods test the
        /// switch level first so that costly trace text is only built when it will be written.
        /// </summary>
        private static STraceInfo _log = new STraceInfo(new TraceSwitch("Main", "DataCollector", "2"), typeof(Main), true);

        public const string BasePictureDirectory = "userpics";
        public const string IpPbxPictureDirectory = "ippbx";
        public const string CustomPictureDirectory = "custom";
        public const string IpPbxMobileUserPictureName = "IpPbxMobile_UserPicture.png";

        /// <summary>
        /// Holds one DataWorker per row of Settings.Logins, in row order. The list index is the
        /// ServerId carried in LoginData, in UserData and in the session, so entries must keep
        /// their positions while sessions refer to them.
        /// </summary>
        private static List<DataWorker> _dataWorkerList = new List<DataWorker>();
        /// <summary>
        /// Shared by all sessions; Init calls Initialise on it and Close stops its timer and drops
        /// the reference. IsDataCollectorStarted also waits for its IsWorkerReady flag before
        /// admitting requests.
        /// </summary>
        private static PBXPhonebookWorker _phonebookWorker = new PBXPhonebookWorker();
        /// <summary>
        /// Shared by all sessions; Init calls Initialise on it before the phonebook worker, and
        /// Close stops and closes its timer before dropping the reference.
        /// </summary>
        private static PictureWorker _pictureWorker = new PictureWorker();
        /// <summary>
        /// Lifecycle of the collector: WaitingForStart until Init runs, Busy while Init works, then
        /// OK or Failure. IsDataCollectorStarted turns every state except OK into an error
        /// response, and nothing in this class sets it back to WaitingForStart, so Init never runs
        /// its startup sequence a second time.
        /// </summary>
        private static IpPbxUtilities.WorkerState _dataCollectorState = IpPbxUtilities.WorkerState.WaitingForStart;

        /// <summary>
        /// Maps a mobile id to the destination number a user set. SetDestinationNumber writes it
        /// and GetDestinationNumber consumes it; both lock on this object, because concurrent
        /// requests share the one static store.
        /// </summary>
        private static CallDestinationStore _callDestinationList = new CallDestinationStore();

        /// <summary>
        /// Lowest app version Login accepts; IsClientVersionValid compares the parsed client
        /// version against it.
        /// </summary>
        private static Version _minClientVersion = new Version(9, 20, 0, 0);

        /// <summary>
        /// Receives the start, stop and startup-failure messages of the collector and the
        /// expired-password warnings from Login, in addition to the trace output.
        /// </summary>
        private static IpPbxEventLog _ipPbxEventLog = new IpPbxEventLog(IpPbxEventLog.IpPbxService.DataCollector);

        /// <summary>
        /// Static access to the worker list. Init appends to whatever list is set here, so
        /// replacing it before Init changes which list receives the workers.
        /// </summary>
        public static List<DataWorker> DataWorkerList
        {
            get
            {
                return _dataWorkerList;
            }
            set
            {
                _dataWorkerList = value;
            }
        }

        /// <summary>
        /// Picks the worker for the current request from the session's ServerId, which only Login
        /// writes (as UserData.ServerId). The value is stored as an object and parsed back from its
        /// string form: a stored 1 selects index 1, the worker for the second login row. Callers
        /// use it only after IsAuthenticated, so Login has run for the session.
        /// </summary>
        public static DataWorker MatchingDataWorker
        {
            get
            {
                int Index = int.Parse(System.Web.HttpContext.Current.Session["ServerId"].ToString());
                return DataWorkerList[Index];
            }
        }

        public static PBXPhonebookWorker PhonebookWorker
        {
            get
            {
                return _phonebookWorker;
            }
            set
            {
                _phonebookWorker = value;
            }
        }

        public static PictureWorker UserPictureWorker
        {
            get
            {
                return _pictureWorker;
            }
            set
            {
                _pictureWorker = value;
            }
        }

        /// <summary>
        /// Created and filled by Init; holds the application path, the trace path, the settings
        /// tables and the server list that the request methods read.
        /// </summary>
        public static Config ConfigData { get; set; }

        /// <summary>
        /// Starts the collector once per application domain; the state check at the top makes every
        /// later call return at once, whether the first one succeeded or failed. The steps run in
        /// order: read the config from the application root, set the trace path, initialise the
        /// picture and phonebook workers, then create the DataWorkers. Any exception stops the
        /// sequence and leaves the state at Failure, so requests then get InternalServerError from
        /// IsDataCollectorStarted.
        /// </summary>
        public static void Init()
        {
            if (_dataCollectorState != IpPbxUtilities.WorkerState.WaitingForStart)
                return;

            // Busy is set before any work, so requests arriving during startup get
            // ServiceUnavailable instead of reaching workers that are not built yet.
            _dataCollectorState = IpPbxUtilities.WorkerState.Busy;

            _log.Trace("Init", "*******************************************");
            _log.Trace("Init", "IpPbxDataCollector starting...");
            _log.Trace("Init", "*******************************************");

            try
            {
                Assembly AssemblyTemp = Assembly.GetExecutingAssembly();

                // A new Config replaces any previous one; Read below fills it from the file in the
                // application root.
                ConfigData = new Config();

                // write assembly infos to the log file
                _log.Trace("Init", AssemblyTemp.FullName);

                ConfigData.DataCollectorPath = System.Web.HttpRuntime.AppDomainAppPath;

                string ConfigFilePath = Path.Combine(ConfigData.DataCollectorPath, "datacollector.config");

                // A missing file is fatal: the exception lands in the general catch and the state
                // becomes Failure. A false result from Read, by contrast, only logs an error and
                // startup goes on.
                if (!File.Exists(ConfigFilePath))
                {
                    throw new Exception("IpPbxDataCollector config file is missing. Aborting start process...");
                }
                
                // On false the file is reported as corrupt in the trace and the event log, but
                // startup continues with whatever ConfigData holds after Read.
                if (!ConfigData.Read(System.Web.HttpRuntime.AppDomainAppPath))
                {
                    string LogMessageTemp = "IpPbxDataCollector config file is corrupt. " +
                                            "A new config file with default values has been created.";
                    _log.TraceError("Init", LogMessageTemp);
                    _ipPbxEventLog.LogError(LogMessageTemp);
                }


                _log.TraceInfo("Init", "Printing configuration data...{0}", ConfigData.GetConfigTraceText());
                _log.TraceInfo("Init", "Printing machine infos...{0}", ConfigData.MachineInfo.GetTraceText());

                //The trace directory is located/shared in the CommonApplicationData directory
                ConfigData.TracingPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                // Append OEM depent path server
                if (ConfigData.OemType.ToLower().Equals("milabex") || ConfigData.OemType.ToLower().Equals("milabex"))
                {
                    // ToLower makes the OemType comparison case-insensitive, so differently cased
                    // spellings of the tested value pick this OEM subfolder of
                    // CommonApplicationData; OemType must not be null, or ToLower throws and
                    // startup ends in Failure.
                    ConfigData.TracingPath = Path.Combine(ConfigData.TracingPath, "MilaBex", "Traces");
                }
                else
                {
                    // Any OemType other than the tested one falls through to this default
                    // subfolder under CommonApplicationData.
                    ConfigData.TracingPath = Path.Combine(ConfigData.TracingPath, "Velvodex", "Traces");
                }

                //Check if our directory exists...
                if (!Directory.Exists(ConfigData.TracingPath))
                {
                    // A missing trace directory is only logged here and startup continues.
                    // SendMobileAppLog checks the directory again on each request, so a folder
                    // created later is used without a restart.
                    _log.TraceError("Init", "IpPbx Trace directory does not exist ({0}). MobileApp tracing will not work.",
                                    ConfigData.TracingPath);
                }

                //Start worker for user pictures
                UserPictureWorker.Initialise();

                //Start worker for system phonebook
                PhonebookWorker.Initialise();

                // One worker per login row, each constructed with its row index; with three rows
                // the workers get 0, 1 and 2, and that index is the ServerId a client sends to
                // Login.
                for (int i = 0; i < ConfigData.Settings.Logins.Rows.Count; i++)
                {
                    DataWorkerList.Add(new DataWorker(i));
                }

                // OK is set only after every worker has been constructed, so
                // IsDataCollectorStarted never admits requests against a partly filled worker
                // list.
                _dataCollectorState = IpPbxUtilities.WorkerState.OK;

                _log.Trace("Init", "Init completed");
                _ipPbxEventLog.LogInfo("IpPbxDataCollector started successfully");
            }
            catch (FormatException e)
            {
                // A FormatException from any step of the sequence is reported as a username or
                // password decryption failure, the one case with its own event log text; the state
                // still ends at Failure like any other exception.
                _log.TraceExceptionVerbose(e);
                _log.TraceError("Init", "Username/Password decryption failed");
                _ipPbxEventLog.LogError("IpPbxDataCollector startup failed. Username/Password decryption failed.");
                _dataCollectorState = IpPbxUtilities.WorkerState.Failure;
            }
            catch (Exception e)
            {
                // Every other exception is traced in full, while the event log only points to the
                // log file; the state ends at Failure and requests are answered
                // InternalServerError from then on.
                _log.TraceException(e);
                _ipPbxEventLog.LogError("IpPbxDataCollector startup failed. Please read the log file to get more information.");
                _dataCollectorState = IpPbxUtilities.WorkerState.Failure;
            }
        }

        /// <summary>
        /// Stops the collector. List slots are set to null rather than removed, so the list keeps
        /// one slot per login row; each timer is stopped before it is closed, then the worker
        /// reference is dropped. Close reads ConfigData and both workers, so it depends on Init
        /// having run.
        /// </summary>
        public static void Close()
        {
            for (int i = 0; i < ConfigData.Settings.Logins.Rows.Count; i++)
            {
                DataWorkerList[i] = null;
            }

            UserPictureWorker.PictureWorkerTimer.Stop();
            UserPictureWorker.PictureWorkerTimer.Close();
            UserPictureWorker = null;

            PhonebookWorker.PBXPhonebookWorkerTimer.Stop();
            PhonebookWorker.PBXPhonebookWorkerTimer.Close();
            PhonebookWorker = null;

            _ipPbxEventLog.LogInfo("IpPbxDataCollector stopped successfully");
            _log.Trace("Close", "DataCollector stopped!");
        }

        #region Internal method

        /// <summary>
        /// Shorthand for an InternalServerError response when there is no exception to trace.
        /// </summary>
        private void SendFailureResponse(String methodName)
        {
            SendResponse(methodName, IpPbxWeb.IpPbxResponseCode.InternalServerError);
        }

        /// <summary>
        /// Traces the exception when one is given, then answers InternalServerError; the general
        /// catch blocks use this, so an unexpected exception ends as that response code instead of
        /// leaving the service method.
        /// </summary>
        private void SendFailureResponse(String methodName, Exception exception)
        {
            if (exception != null)
            {
                _log.TraceException(exception);
            }

            SendResponse(methodName, IpPbxWeb.IpPbxResponseCode.InternalServerError);
        }

        /// <summary>
        /// Writes the OK code; whatever the calling method returns afterwards becomes the response
        /// body.
        /// </summary>
        private void SendSuccessResponse(string methodName)
        {
            SendResponse(methodName, IpPbxWeb.IpPbxResponseCode.OK);
        }

        /// <summary>
        /// Turns a WA exception into a response code and an optional internal message.
        /// WASecurityException is tested before WABaseException; any other exception type is traced
        /// as incompatible and answered InternalServerError with no internal message.
        /// </summary>
        private void SendResponse(string methodName, Exception exception)
        {
            IpPbxWeb.IpPbxResponseCode ResponseCode = IpPbxWeb.IpPbxResponseCode.InternalServerError;
            string InternalMessage = String.Empty;

            if (exception is WASecurityException)
            {
                WASecurityException WASecurityException = (WASecurityException)exception;
                ResponseCode = WASecurityException.IpPbxResponseCode;
                InternalMessage = WASecurityException.IpPbxInternalMessage;
            }
            else if (exception is WABaseException)
            {
                WABaseException WABaseException = (WABaseException)exception;
                ResponseCode = WABaseException.IpPbxResponseCode;
                InternalMessage = WABaseException.IpPbxInternalMessage;
            }
            else
            {
                _log.TraceError("SendResponse", "Method called with incompatible exception type");
            }

            // The internal message is traced at a level chosen by the numeric code: 200 to 299
            // verbose, 300 to 499 warning, everything else error. A code with the number 404 would
            // therefore trace a warning and one with 503 an error. A blank message is not traced
            // at all.
            if (!String.IsNullOrWhiteSpace(InternalMessage))
            {
                int ResponseCodeNumber = (int)ResponseCode;
                if (ResponseCodeNumber >= 200 && ResponseCodeNumber < 300)
                {
                    _log.TraceVerbose(methodName, InternalMessage);
                }
                else if (ResponseCodeNumber >= 300 && ResponseCodeNumber < 500)
                {
                    _log.TraceWarning(methodName, InternalMessage);
                }
                else
                {
                    _log.TraceError(methodName, InternalMessage);
                }
            }

            SendResponse(methodName, ResponseCode);
        }

        /// <summary>
        /// Writes the outcome into the current WCF response: three custom headers carry the code
        /// name, its number and its text, and the HTTP status comes from
        /// GetCompliantHttpStatusCode, so the IpPbx code and the HTTP status reach the client
        /// separately. Needs both WebOperationContext.Current and an ASP.NET session, because the
        /// trace line reads the session id.
        /// </summary>
        private void SendResponse(string methodName, IpPbxWeb.IpPbxResponseCode responseCode)
        {
            // An empty or null method name is replaced so the trace line still names a source.
            if (String.IsNullOrEmpty(methodName))
            {
                _log.TraceError("SendResponse", "Method name parameter is empty");
                methodName = "Unknown";
            }

            string IpPbxResponseMessage = IpPbxWeb.GetIpPbxResponseMessage(responseCode);

            WebOperationContext context = WebOperationContext.Current;
            int IpPbxResponseCodeId = (int)responseCode;
            // Headers.Add appends, so the headers written here are the ones the client reads only
            // as long as a request writes one response code; the guard methods return false right
            // after writing theirs for that reason.
            context.OutgoingResponse.Headers.Add("X-IpPbxResponseCode", responseCode.ToString());
            context.OutgoingResponse.Headers.Add("X-IpPbxResponseCodeId", IpPbxResponseCodeId.ToString());
            context.OutgoingResponse.Headers.Add("X-IpPbxResponseMessage", IpPbxResponseMessage);

            // The IpPbx code is mapped to an HTTP status that clients and proxies understand;
            // several IpPbx codes may map to the same status, which is why the exact code also
            // travels in the headers.
            HttpStatusCode HttpStatusCode = IpPbxWeb.GetCompliantHttpStatusCode(responseCode);
            context.OutgoingResponse.StatusCode = HttpStatusCode;

            _log.TraceVerbose(methodName, "{0} - {1} / {2} / {3} / SID {4}", IpPbxResponseCodeId, responseCode,
                                          IpPbxResponseMessage, HttpStatusCode, HttpContext.Current.Session.SessionID);
        }

        /// <summary>
        /// First guard for every request that needs the collector. Failure maps to
        /// InternalServerError; WaitingForStart or Busy, and a phonebook worker that is not ready
        /// yet, map to ServiceUnavailable. On false the response has already been written, so the
        /// caller only returns.
        /// </summary>
        private bool IsDataCollectorStarted()
        {
            try
            {
                if (_dataCollectorState == IpPbxUtilities.WorkerState.Failure)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "DataCollector is in failure state.");
                }

                if (_dataCollectorState != IpPbxUtilities.WorkerState.OK)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.ServiceUnavailable,
                                              "DataCollector is not yet ready.");
                }

                // The phonebook worker can still be loading after Init has set OK, so the
                // collector state alone does not admit requests.
                if (!PhonebookWorker.IsWorkerReady)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.ServiceUnavailable,
                                              "PhonebookWorker is not yet ready.");
                }
                
                return true;
            }
            catch (WABaseException e)
            {
                // The guard's own method name is traced, not the service method that called it.
                SendResponse("IsDataCollectorStarted", e);
            }

            return false;
        }

        /// <summary>
        /// Checks the worker for the ServerId sent in LoginData: Busy gives ServiceUnavailable, any
        /// other state except OK gives InternalServerError. An index outside the list throws
        /// ArgumentOutOfRangeException, which is not a WABaseException and so leaves this method;
        /// Login's general catch then answers InternalServerError.
        /// </summary>
        private bool IsDataWorkerStarted(int serverId)
        {
            try
            {
                if (DataWorkerList[serverId].WorkerState == IpPbxUtilities.WorkerState.Busy)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.ServiceUnavailable,
                                              string.Format("DataWorker for Server {0} is starting", serverId));
                }
                else if (DataWorkerList[serverId].WorkerState != IpPbxUtilities.WorkerState.OK)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              string.Format("DataWorker for Server {0} cannot start", serverId));
                }

                return true;
            }
            catch (WABaseException e)
            {
                SendResponse("IsDataWorkerStarted", e);
            }

            return false;
        }

        /// <summary>
        /// Guard used by most service methods: on true, userData holds the session's UserData. When
        /// GetSessionUserData throws, false is returned without a response of its own being
        /// written; GetSessionUserData has only traced the failure.
        /// </summary>
        private bool IsAuthenticated(out UserData userData)
        {
            userData = null;
            if (!IsAuthenticated())
            {
                return false;
            }

            try
            {
                userData = GetSessionUserData();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the session flag that Login sets and Logout clears; a missing flag, false, or a
        /// value that is not a bool all give Unauthorized. The collector check runs first, so a
        /// collector that is not started answers with its own code instead of Unauthorized.
        /// </summary>
        private bool IsAuthenticated()
        {
            if (!IsDataCollectorStarted())
            {
                return false;
            }

            bool Result = false;

            try
            {
                object IsAuthenticated = HttpContext.Current.Session["IsAuthenticated"];
                if (IsAuthenticated != null)
                {
                    Result = (bool)IsAuthenticated;
                }
            }
            catch (Exception e)
            {
                // A flag of the wrong type makes the cast throw; that is traced at verbose level
                // only and treated as not authenticated.
                _log.TraceExceptionVerbose(e);
            }

            if(!Result)
            {
                SendResponse("IsAuthenticated", IpPbxWeb.IpPbxResponseCode.Unauthorized);
            }

            return Result;
        }

        /// <summary>
        /// Returns the UserData Login stored. A missing key yields null; a value of another type
        /// makes the cast throw, which is traced and rethrown as InternalServerError.
        /// </summary>
        public UserData GetSessionUserData()
        {
            try
            {
                return (UserData)HttpContext.Current.Session["UserData"];
            }
            catch (Exception e)
            {
                _log.TraceExceptionVerbose(e);
                _log.TraceError("GetSessionData", "Could not load UserData for Session '{0}'", HttpContext.Current.Session.SessionID);
                throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError);
            }
        }

        /// <summary>
        /// Returns the state baseline stored by GetPhonebook or GetPhonebookStates, or null when
        /// the session has none; a value of another type is traced as a warning and also gives
        /// null.
        /// </summary>
        public PBXPhonebookStates GetSessionPhonebookStates()
        {
            try
            {
                return (PBXPhonebookStates)HttpContext.Current.Session["PhonebookStates"];
            }
            catch (Exception)
            {
                _log.TraceWarning("GetSessionPhonebookStates", "No PBXPhonebookStates found for Session '{0}'", HttpContext.Current.Session.SessionID);
            }

            return null;
        }

        /// <summary>
        /// Replaces the session's baseline; both callers pass a clone, so later changes to the
        /// worker's own states do not alter what the session compares against.
        /// </summary>
        public void SetSessionPhonebookStates(PBXPhonebookStates phonebookStates)
        {
            HttpContext.Current.Session["PhonebookStates"] = phonebookStates;
        }

        private bool IsClientVersionValid(Version applicationVersion)
        {
            _log.TraceVerbose("IsClientVersionValid", "In: {0}", applicationVersion);
            
            //Check if the version of the client is valid"
            if (applicationVersion >= _minClientVersion)
            {
                _log.TraceVerbose("IsClientVersionValid", "True");
                return true;
            }

            _log.TraceError("IsClientVersionValid", "False");
            return false;
        }

        /// <summary>
        /// Returns true when the session's phonebook is outdated. abortWebRequestOnFailure decides
        /// whether the RetrieveFullPhonebook code is also written to the response:
        /// GetPhonebookEntry and GetPhonebookStates pass true and return null, while GetPhonebook
        /// and GetUserPresenceData pass false and bring the session up to date themselves.
        /// </summary>
        private bool IsPhonebookOutdated(string methodName, bool abortWebRequestOnFailure)
        {
            try
            {
                // The session timestamp is written only by GetPhonebook. When it differs from the
                // worker's last full retrieval, or the session holds none (Logout clears it), the
                // session's RefIds and state baseline belong to an older phonebook, and the client
                // is told to fetch the full phonebook again.
                if (PhonebookWorker.LastFullPhonebookRetrieval != (DateTime?)HttpContext.Current.Session["LastFullPhonebookRetrieval"])
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.RetrieveFullPhonebook);
                }
            }
            catch (WABaseException e)
            {
                if (abortWebRequestOnFailure)
                {
                    SendResponse(methodName, e);
                }
                return true;
            }

            return false;
        }

        #endregion

        #region WCF Service Implementation

        /// <summary>
        /// Returns the configured server list. Only a started collector is required, no login, so a
        /// client can read the list before it calls Login.
        /// </summary>
        public IpPbxServer GetServerList()
        {
            if (!IsDataCollectorStarted())
                return null;

            try
            {
                _log.TraceVerbose("GetServerList", "()");

                return ConfigData.IpPbxServerList;
            }
            catch (Exception e)
            {
                SendFailureResponse("GetServerList", e);
            }

            return null;
        }

        /// <summary>
        /// Authenticates a user on one server. Checks run in this order: non-empty credentials, a
        /// parsable app version at or above the minimum, a ready worker for the ServerId, and a
        /// nonce from GetNonce. The worker's Login then builds the UserData, which is enriched with
        /// phonebook ids and app defaults, stored in the session and answered with a success or
        /// password code; the UserData itself is not returned in the body.
        /// </summary>
        public void Login(LoginData loginData)
        {
            if (!IsDataCollectorStarted())
                return;

            try
            {
                if (string.IsNullOrEmpty(loginData.Username) || string.IsNullOrEmpty(loginData.HashedPassword))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, "Username/Password parameter is empty");
                }

                //Check app version...if it's too old...just reject it right here at this point
                Version AppVersion;
                // A version string that cannot be parsed becomes null and is rejected below
                // together with versions under the minimum, both as UnsupportedAppVersion.
                if (!Version.TryParse(loginData.AppVersion, out AppVersion))
                {
                    AppVersion = null;
                }

                if (AppVersion == null || !IsClientVersionValid(AppVersion))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.UnsupportedAppVersion,
                                              "MobileApp version is too old or invalid");
                }

                // IsDataWorkerStarted has already written its response when it returns false,
                // hence the bare return.
                if (!IsDataWorkerStarted(loginData.ServerId))
                    return;

                // The nonce GetNonce stored; it is passed with the hashed password to the worker's
                // Login, and an empty one is rejected as BadRequest.
                string AppNonce = HttpContext.Current.Session["Nonce"].ToString();

                if (String.IsNullOrEmpty(AppNonce))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, "Nonce missing. Call method GetNonce first");
                }

                UserData UserData = DataWorkerList[loginData.ServerId].Login(loginData.Username, loginData.HashedPassword,
                                                                             AppNonce, AppVersion);
                // Clearing the nonce after the worker call makes it single use: a second Login
                // needs a new GetNonce, since an empty nonce is rejected above. If the worker's
                // Login throws, this line is skipped and the nonce stays in the session.
                HttpContext.Current.Session["Nonce"] = string.Empty;

                // Finds where the user appears in the shared phonebook: first the phonebook site
                // for the user's site, then the user's entry RefId at that site.
                // GetUserPresenceData recomputes the RefId once the phonebook has been reloaded
                // since the session's last full download.
                UserData.PhonebookSiteId = PhonebookWorker.GetPhonebookSiteId(UserData.UniqueSiteId);
                UserData.PhonebookEntryRefId = PhonebookWorker.Phonebook.GetRefIdByEntityIdAndSiteId(UserData.UserId,
                                                                                                     UserData.PhonebookSiteId,
                                                                                                     PBXPhonebook.EntityType.User);


                // App defaults come from the first AppDefault row of the config and are copied
                // field by field into the UserData, so the client gets the server's settings with
                // the login data.
                Settings.AppDefaultRow AppDefaultRow = ConfigData.Settings.AppDefault[0];
                UserData.AppDefaultConfig = new WebAppDefaultConfig();
                UserData.AppDefaultConfig.AddUsers = AppDefaultRow.AddUsers;
                UserData.AppDefaultConfig.AddGroups = AppDefaultRow.AddGroups;
                UserData.AppDefaultConfig.AddPersonalPhonebook = AppDefaultRow.AddPersonalPhonebook;
                UserData.AppDefaultConfig.AddGlobalPhonebook = AppDefaultRow.AddGlobalPhonebook;
                UserData.AppDefaultConfig.LoadCallJournal = AppDefaultRow.LoadCallJournal;
                UserData.AppDefaultConfig.LoadOfficePhonebook = AppDefaultRow.LoadOfficePhonebook;
                UserData.AppDefaultConfig.LoadDevicePhonebook = AppDefaultRow.LoadDevicePhonebook;
                UserData.AppDefaultConfig.PostDialableDigits = AppDefaultRow.PostDialableDigits;
                UserData.AppDefaultConfig.UseFastDialup = AppDefaultRow.UseFastDialup;
                UserData.AppDefaultConfig.ContactsTimeout = AppDefaultRow.ContactsTimeout;
                UserData.AppDefaultConfig.ContactsLimit = AppDefaultRow.ContactsLimit;

                // The help link also comes from the first row of the General table, the same row
                // GetUserData and SetDestinationNumber read.
                UserData.HelpLink = ConfigData.Settings.General[0].HelpLink;
                UserData.ApplicationVersion = AppVersion.ToString();

                // These three keys are what later requests read: ServerId for MatchingDataWorker,
                // IsAuthenticated for the guard, UserData for the user's details. All three are
                // written before the response code is chosen, so even an expired password leaves a
                // usable session.
                HttpContext.Current.Session["ServerId"] = UserData.ServerId;
                HttpContext.Current.Session["IsAuthenticated"] = UserData.IsAuthenticated;
                HttpContext.Current.Session["UserData"] = UserData;

                // The level checks avoid building the UserData trace text when the switch would
                // discard it.
                if(_log.TraceSwitch.TraceInfo)
                    _log.TraceInfo("CheckUserCredentials", "'{0}' / '{1}' / '{2}' / '{3}'",
                               UserData.Username, UserData.UserId, UserData.ServerId,
                               HttpContext.Current.Session.SessionID);
                if(_log.TraceSwitch.TraceVerbose)
                    _log.TraceVerbose("CheckUserCredentials", UserData.GetTraceText(HttpContext.Current.Session.SessionID));

                // An expired password still leaves the session authenticated. Only the response
                // code differs: PasswordExpiredAndPolicyEnabled when the strong password policy is enabled,
                // PasswordWarning otherwise.
                if (UserData.IsPasswordExpired)
                {
                    string UserInfo = string.Format("The password of user '{0}' is expired.", UserData.Username, UserData.UserId);
                    if (UserData.IsPasswordPolicyEnabled)
                    {
                        UserInfo += " The strong password policy is enabled.";
                        SendResponse("Login", IpPbxWeb.IpPbxResponseCode.PasswordExpiredAndPolicyEnabled);
                    }
                    else
                    {
                        SendResponse("Login", IpPbxWeb.IpPbxResponseCode.PasswordWarning);
                    }
                    _log.TraceWarning("Login", UserInfo);
                    _ipPbxEventLog.LogWarning(UserInfo);
                }
                else
                {
                    SendSuccessResponse("Login");
                }

                // Only the local variable is cleared; the session still holds its reference to the
                // same UserData.
                UserData = null;
            }
            catch (WASecurityException e)
            {
                // Both specific catches hand the exception to SendResponse, which reads the code
                // and internal message each type carries; anything else becomes
                // InternalServerError.
                SendResponse("Login", e);
            }
            catch (WABaseException e)
            {
                SendResponse("Login", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("Login", e);
            }
        }

        /// <summary>
        /// Creates a nonce, stores it in the session for the next Login and returns it in the body.
        /// A second call overwrites the stored nonce, so only the latest one is accepted by Login.
        /// </summary>
        public string GetNonce()
        {
            if (!IsDataCollectorStarted())
                return String.Empty;

            try
            {
                string Nonce = SecurityHelper.GetNonce();
                HttpContext.Current.Session["Nonce"] = Nonce;

                _log.TraceInfo("GetNonce", "{0} / SID {1}", Nonce, HttpContext.Current.Session.SessionID);

                return Nonce;
            }
            catch (Exception e)
            {
                SendFailureResponse("GetNonce", e);
            }

            return String.Empty;
        }

        /// <summary>
        /// Clears the whole session, so every later call on it gets Unauthorized until the client
        /// runs GetNonce and Login again.
        /// </summary>
        public void Logout()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("Logout", "{0} ({1})", UserData.Username, UserData.UserId);
                // Session.Clear also drops the phonebook baseline and the phonebook retrieval
                // time, so after a new Login the first phonebook call starts from a full
                // phonebook.
                HttpContext.Current.Session.Clear();
                SendSuccessResponse("Logout");
            }
            catch (Exception e)
            {
                SendFailureResponse("Logout", e);
            }
        }

        /// <summary>
        /// Attaches the device description sent by the app to the session's UserData, fills in a
        /// DeviceAppId and a language, adds host details from the request, stores the result in the
        /// session and returns it. Exceptions other than WABaseException in the first block are
        /// only traced: the method still stores and returns the UserData with whatever was set up
        /// to that point.
        /// </summary>
        public UserData GetUserData(UserDeviceData userDeviceData)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }
            _log.TraceInfo("SetDeviceData", "{0} ({1})", UserData.Username, UserData.UserId);

            Guid DeviceAppId;

            try
            {
                // The client's object is stored as it is; the id and language fixes below are made
                // on it directly.
                UserData.DeviceData = userDeviceData;

                DeviceAppId = Guid.Empty;
                // when a new app id is generated and set on client side, mind to adjust this code too!
                if (string.IsNullOrWhiteSpace(UserData.DeviceData.DeviceAppId) 
                    || !Guid.TryParse(UserData.DeviceData.DeviceAppId, out DeviceAppId))
                {
                    // A missing, blank or non-GUID id, such as "abc", is replaced by a new GUID
                    // string, which the client receives in the returned UserData.
                    UserData.DeviceData.DeviceAppId = Guid.NewGuid().ToString();
                    _log.TraceInfo("GetUserData", "New unique DeviceAppId generated for device '{0}' / '{1}' ({2}) / Generated Id: {3}",
                        UserData.DeviceData.Name, UserData.Username, UserData.UserId,
                        UserData.DeviceData.DeviceAppId);
                }

                // Language is matched case-insensitively: "DE" or "German" become de-de, "en" or
                // "English" become en-gb, and anything else, e.g. "fr", takes DefaultLanguage from
                // the first General row. A null Language makes ToLower throw, which ends in the
                // general catch below.
                switch (UserData.DeviceData.Language.ToLower())
                {
                    case "de":
                    case "german":
                        UserData.DeviceData.Language = "de-de";
                        break;
                    case "en":
                    case "english":
                        UserData.DeviceData.Language = "en-gb";
                        break;
                    default:
                        _log.TraceWarning("GetUserData", "Language parameter is invalid. Using default '{0}'", ConfigData.Settings.General[0].DefaultLanguage);
                        UserData.DeviceData.Language = ConfigData.Settings.General[0].DefaultLanguage;
                        break;
                }
            }
            catch (WABaseException e)
            {
                SendResponse("GetUserData", e);
                return null;
            }
            catch (Exception e)
            {
                // This catch does not write a response; execution continues with the host details,
                // so the client still receives UserData.
                _log.TraceException(e);
                _log.TraceError("GetUserData", "Could save device information. At least one parameter value is invalid.");
            }

            try
            {
                // Host details come from the HTTP request, not from the app's payload, and
                // overwrite any values the app sent in those fields.
                if (HttpContext.Current.Request.UserAgent != null)
                {
                    UserData.DeviceData.HostAgent = HttpContext.Current.Request.UserAgent;
                }
                if (HttpContext.Current.Request.UserHostAddress != null)
                {
                    UserData.DeviceData.HostAddress = HttpContext.Current.Request.UserHostAddress;
                }
                if (HttpContext.Current.Request.UserHostName != null)
                {
                    UserData.DeviceData.HostName = HttpContext.Current.Request.UserHostName;
                }
            }
            catch (Exception e)
            {
                // A failure here only costs the host details; the UserData is stored and returned
                // all the same.
                _log.TraceExceptionVerbose(e);
                _log.TraceWarning("GetUserData", "Could not get host information.");
            }

            // Written back so the device data and any new DeviceAppId stay in the session for
            // later requests such as SendMobileAppLog.
            HttpContext.Current.Session["UserData"] = UserData;

            if(_log.TraceSwitch.TraceVerbose)
                _log.TraceVerbose("GetUserData", UserData.DeviceData.GetTraceText(UserData.Username, UserData.UserId));

            return UserData;
        }

        /// <summary>
        /// Passes a new password and the session user to the worker of the user's server; the
        /// result is only a response code, OK or the code of a WABaseException.
        /// </summary>
        public void SetUserData(string password)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("SetUserData", "{0} ({1})", UserData.Username, UserData.UserId);
                // Uses UserData.ServerId directly; Login writes the same value to the session key
                // MatchingDataWorker reads, so both ways pick the same worker.
                DataWorkerList[UserData.ServerId].SetUserData(password, UserData);
                
                SendSuccessResponse("SetUserData");
            }
            catch (WABaseException e)
            {
                SendResponse("SetUserData", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SetUserData", e);
            }
        }

        /// <summary>
        /// Fetches one shared-phonebook entry by RefId. RefIds only mean something against the
        /// phonebook the session last downloaded, so an outdated session gets RetrieveFullPhonebook
        /// before the RefId is looked at.
        /// </summary>
        public PBXPhonebookEntry GetPhonebookEntry(long refId, string pictureHash)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData) || IsPhonebookOutdated("GetPhonebookEntry", true))
            {
                return null;
            }

            try
            {
                // Negative RefIds are rejected as BadRequest; 0 and above go to the worker, and a
                // RefId it does not know gives EntryNotFound.
                if (refId < 0)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, "RefId parameter is invalid");
                }
                if (_log.TraceSwitch.TraceVerbose)
                    _log.TraceVerbose("GetPhonebookEntry", "{0} ({1}) / RefId {2} / PicHash '{3}'", 
                        UserData.Username, UserData.UserId, refId, pictureHash);

                // Get PhonebookEntry from Worker
                PBXPhonebookEntry PhonebookEntry = PhonebookWorker.GetPhonebookEntry(refId);

                if (PhonebookEntry == null)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.EntryNotFound, "Entry could not be found");
                }
                // Add UserPicture for log user
                UserPictureWorker.AddUserPictureToPhonebookEntry(PhonebookEntry, pictureHash);

                // The same entry object the worker returned is sent, with the user picture data
                // added by the picture worker according to the client's picture hash.
                return PhonebookEntry;
            }
            catch (WABaseException e)
            {
                SendResponse("GetPhonebookEntry", e);
            }
            catch (Exception e)
            {
                _log.TraceException(e);
                // Unexpected exceptions are traced here and answered InternalServerError directly,
                // with the same result as SendFailureResponse.
                SendResponse("GetPhonebookEntry", IpPbxWeb.IpPbxResponseCode.InternalServerError);
            }

            return null;
        }

        /// <summary>
        /// Returns the phonebook built by the session's worker for the chosen sections, passing on
        /// the client's checksum and limit. It is the only method that accepts an outdated session
        /// and brings it up to date, and its state snapshot is the baseline for GetPhonebookStates.
        /// </summary>
        public PBXPhonebook GetPhonebook(bool addUsers, bool addGroups, bool addGlobalPhonebook, bool addPersonalPhonebook,
                                         long checksum, int limit)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }
            _log.TraceVerbose("GetPhonebook", "{0} / {1} / {2} / {3}", UserData.Username, UserData.UserId, checksum, limit);

            try
            {
                if (IsPhonebookOutdated("GetPhonebook", false))
                {
                    // An outdated session is brought up to date here rather than rejected: the
                    // checksum sent to the worker is reset to 0 and the worker's retrieval time is
                    // stored in the session, so IsPhonebookOutdated passes for later calls until
                    // the worker makes another full retrieval.
                    checksum = 0;
                    HttpContext.Current.Session["LastFullPhonebookRetrieval"] = PhonebookWorker.LastFullPhonebookRetrieval;
                }

                PBXPhonebook PBXPhonebook = MatchingDataWorker.GetPhonebook(UserData, addUsers, addGroups,
                                                                           addGlobalPhonebook,
                                                                           addPersonalPhonebook, checksum, limit);
                // The state snapshot is taken only when a phonebook was returned. The lock on the
                // worker's states object keeps the clone from running at the same time as any
                // other code that locks that object, including GetPhonebookStates.
                if (PBXPhonebook != null)
                {
                    lock (PhonebookWorker.PhonebookStates)
                    {
                        SetSessionPhonebookStates((PBXPhonebookStates)PhonebookWorker.PhonebookStates.Clone());
                    }
                }

                return PBXPhonebook;
            }
            catch (WABaseException e)
            {
                SendResponse("GetPhonebook", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("GetPhonebook", e);
            }

            return null;
        }

        /// <summary>
        /// Returns only the phonebook entries whose state changed since the session's baseline and
        /// then moves the baseline to the current states. An outdated session gets
        /// RetrieveFullPhonebook and must call GetPhonebook first.
        /// </summary>
        public PBXPhonebookStates GetPhonebookStates()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData) || IsPhonebookOutdated("GetPhonebookStates", true))
            {
                return null;
            }

            _log.TraceInfo("GetPhonebookStates", "{0} ({1})", UserData.Username, UserData.UserId);

            try
            {
                PBXPhonebookStates phonebookStates = GetSessionPhonebookStates();
                PBXPhonebookStates currentPhonebookStates;
                // The current states are cloned under the lock, and the comparison below works on
                // that copy, so it runs outside the lock.
                lock (PhonebookWorker.PhonebookStates)
                {
                    currentPhonebookStates = (PBXPhonebookStates)PhonebookWorker.PhonebookStates.Clone();
                }

                // phonebook status list still exists?
                if (phonebookStates == null)
                {
                    // Without a baseline, e.g. when GetPhonebook returned null earlier, the full
                    // current list is returned and becomes the baseline.
                    SetSessionPhonebookStates(currentPhonebookStates);
                    return currentPhonebookStates;
                }

                // delta detection
                PBXPhonebookStates changes = new PBXPhonebookStates();
                // Worked example: baseline {RefId 5: state 1, RefId 7: state 2} and current {5: 1,
                // 7: 3, 9: 1} give changes {7: 3, 9: 1}. An entry in the baseline but missing from
                // current is not reported. Each current entry scans the baseline, so the cost
                // grows with the product of both list sizes.
                foreach (PBXPhonebookStateEntry entry in currentPhonebookStates.Data)
                {
                    if (!phonebookStates.Data.Any(s=>s.PhonebookRefId == entry.PhonebookRefId))
                    {
                        changes.Data.Add(entry);
                    }
                    else
                    {
                        if (entry.StateId != phonebookStates.Data.First(s => s.PhonebookRefId == entry.PhonebookRefId).StateId)
                        {
                            changes.Data.Add(entry);
                        }
                    }
                }

                // The baseline moves forward before the empty check, so each change is reported
                // once; a client that loses this response does not see those changes again.
                SetSessionPhonebookStates(currentPhonebookStates);

                // No changes is signalled with the NoContent code and a null body, not with an
                // empty list.
                if(changes.Data.Count == 0)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.NoContent, "No status changes available");
                }

                if(_log.TraceSwitch.TraceVerbose)
                    _log.TraceVerbose("GetPhonebookStates", changes.GetTraceText());
                return changes;
            }
            catch (WABaseException e)
            {
                SendResponse("GetPhonebookStates", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("GetPhonebookStates", e);
            }

            return null;
        }

        /// <summary>
        /// Returns the personal phonebook of the session user from its server's worker. Only the
        /// general catch is present, so any exception, WABaseException included, is answered
        /// InternalServerError. A null phonebook is traced as a warning and returned without a
        /// response code being set.
        /// </summary>
        public PersonalPhonebook GetPersonalPhonebook()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }

            try
            {
                _log.TraceInfo("GetPersonalPhonebook", "{0} ({1})", UserData.Username, UserData.UserId);
                PersonalPhonebook PersonalPhonebook = MatchingDataWorker.GetPersonalPhonebook(UserData.UserId);

                if (PersonalPhonebook == null)
                {
                    _log.TraceWarning("GetPersonalPhonebook", "Phonebook is empty");
                }

                return PersonalPhonebook;
            }
            catch (Exception e)
            {
                SendFailureResponse("GetPersonalPhonebook", e);
            }

            return null;
        }

        /// <summary>
        /// Passes the session user and the client's timestamp to the worker and returns its caller
        /// list. A null list is traced as a warning and returned without a response code being set;
        /// a WABaseException from the worker keeps its own code.
        /// </summary>
        public CallJournal GetCallerList(long timestamp)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }

            try
            {
                _log.TraceInfo("GetCallerList", "{0} ({1}) / TS {2}", UserData.Username, UserData.UserId, timestamp);

                CallJournal CallerList = MatchingDataWorker.GetCallerList(UserData, timestamp);

                if (CallerList == null)
                {
                    _log.TraceWarning("GetCallerList", "Caller List is empty");
                }

                return CallerList;
            }
            catch (WABaseException e)
            {
                SendResponse("GetCallerList", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("GetCallerList", e);
            }

            return null;

        }

        /// <summary>
        /// The worker reports success as a bool; false becomes InternalServerError with the message
        /// "Process failed", the same handling the other Clear and Set methods use.
        /// </summary>
        public void ClearCallerList()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("ClearCallerList", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.ClearCallerList(UserData.UserId))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("ClearCallerList");
            }
            catch (WABaseException e)
            {
                SendResponse("ClearCallerList", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("ClearCallerList", e);
            }
        }

        /// <summary>
        /// Same pattern as GetCallerList, for the redial list: timestamp passed through, null
        /// traced as a warning, WABaseException codes kept.
        /// </summary>
        public CallJournal GetRedialList(long timestamp)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }

            try
            {
                _log.TraceInfo("GetRedialList", "{0} ({1}) / TS {2}", UserData.Username, UserData.UserId, timestamp);

                CallJournal RedialList = MatchingDataWorker.GetRedialList(UserData, timestamp);

                if (RedialList == null)
                {
                    _log.TraceWarning("GetRedialList", "Redial List is empty");
                }

                return RedialList;
            }
            catch (WABaseException e)
            {
                SendResponse("GetRedialList", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("GetRedialList", e);
            }

            return null;
        }

        /// <summary>
        /// Clears the session user's redial list through the worker; false from the worker becomes
        /// InternalServerError.
        /// </summary>
        public void ClearRedialList()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("ClearRedialList", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.ClearRedialList(UserData.UserId))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("ClearRedialList");
            }
            catch (WABaseException e)
            {
                SendResponse("ClearRedialList", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("ClearRedialList", e);
            }
        }

        /// <summary>
        /// Same pattern as GetCallerList, for the full call journal.
        /// </summary>
        public CallJournal GetCallJournal(long timestamp)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }

            try
            {
                _log.TraceInfo("GetCallJournal", "{0} ({1}) / TS {2}", UserData.Username, UserData.UserId, timestamp);

                CallJournal Journal = MatchingDataWorker.GetCallJournal(UserData, timestamp);

                if (Journal == null)
                {
                    _log.TraceWarning("GetCallJournal", "Call Journal is empty");
                }

                return Journal;
            }
            catch (WABaseException e)
            {
                SendResponse("GetCallJournal", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("GetCallJournal", e);
            }

            return null;
        }

        /// <summary>
        /// Clears the session user's call journal through the worker; false from the worker becomes
        /// InternalServerError.
        /// </summary>
        public void ClearCallJournal()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("ClearCallJournal", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.ClearCallJournal(UserData.UserId))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("ClearCallJournal");
            }
            catch (WABaseException e)
            {
                SendResponse("ClearCallJournal", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("ClearCallJournal", e);
            }
        }

        /// <summary>
        /// Returns the forwardings of the session user. As in GetPersonalPhonebook, only the
        /// general catch is present, so a WABaseException from the worker also becomes
        /// InternalServerError, and a null result is returned without a response code being set.
        /// </summary>
        public Forwardings GetForwardings()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }

            try
            {
                _log.TraceInfo("GetForwardings", "{0} ({1})", UserData.Username, UserData.UserId);

                Forwardings Forwardings = MatchingDataWorker.GetForwardings(UserData.UserId);

                if (Forwardings == null)
                {
                    _log.TraceWarning("GetForwardings", "Forwarding Data is empty");
                }

                return Forwardings;
            }
            catch (Exception e)
            {
                SendFailureResponse("GetForwardings", e);
            }

            return null;
        }

        public void SetForwarding(ForwardingEntry forwardingEntry)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                // The number is validated only for an enabled forwarding that does not go to
                // voicemail; a disabled forwarding, or one to voicemail, is passed on whatever its
                // number holds.
                if (forwardingEntry.Enabled && !forwardingEntry.ToVoicemail &&
                    !IpPbxUtilities.IsNumberOrSipUri(forwardingEntry.Number))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest,
                                              "The number parameter is invalid");
                }

                // A false result from the worker becomes InternalServerError; success is answered
                // with OK and no body.
                if (!MatchingDataWorker.SetForwarding(UserData.UserId, forwardingEntry))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("SetForwarding");
            }
            catch (WABaseException e)
            {
                SendResponse("SetForwarding", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SetForwarding", e);
            }
        }

        /// <summary>
        /// Resolves a mobile id to the number a user stored with SetDestinationNumber. No login is
        /// needed, only a started collector. The entry is removed once read, so each stored number
        /// is handed out once.
        /// </summary>
        public string GetDestinationNumber(string mobileId)
        {
            _log.TraceInfo("GetDestinationNumber", "'{0}'", mobileId);

            if (!IsDataCollectorStarted())
                return null;

            if(_log.TraceSwitch.TraceVerbose)
                _callDestinationList.GetTraceText();

            string DestinationNumber;

            try
            {
                // An empty or null mobile id is BadRequest before the store is touched.
                if (string.IsNullOrEmpty(mobileId))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, "MobileId parameter is invalid");
                }
                // The mobile id "test" is answered with the OK code and a null body without
                // touching the store.
                if (mobileId == "test")
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.OK, "This is a test call.");
                }

                DestinationNumber = string.Empty;

                // The lock keeps the check, the expiry test, the read and the remove together
                // against SetDestinationNumber and other lookups for the same id.
                lock (_callDestinationList)
                {
                    if (!_callDestinationList.ContainsKey(mobileId))
                    {
                        throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, string.Format("No DestinationNumber found for MobileId '{0}'", mobileId));
                    }
                    _log.TraceVerbose("GetDestinationNumber", "'{0}' found", mobileId);

                    // Expiry is compared in UTC. An expired entry is removed and reported as
                    // BadRequest, so a later call with that id gets the not-found message instead.
                    if (_callDestinationList[mobileId].ExpirationTime < DateTime.UtcNow)
                    {
                        _callDestinationList.Remove(mobileId);
                        throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest,
                                                  string.Format("DestinationNumber expired for MobileId '{0}'", mobileId));
                    }
                    _log.TraceVerbose("GetDestinationNumber", "'{0}' found and valid", mobileId);

                    // The number is read and the entry removed inside the lock, so two concurrent
                    // lookups for the same id cannot both receive it.
                    DestinationNumber = _callDestinationList[mobileId].DestinationNumber;
                    _callDestinationList.Remove(mobileId);
                }

                _log.TraceInfo("GetDestinationNumber", "{0} > {1}", mobileId, DestinationNumber);

                return DestinationNumber;
            }
            catch (WABaseException e)
            {
                SendResponse("GetDestinationNumber", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("GetDestinationNumber", e);
            }

            return null;
        }

        /// <summary>
        /// Stores a number for every mobile id of the session user: MobileIds {"a", "b"} with
        /// number "123" give two entries that both resolve to 123 until each is fetched or expires.
        /// An existing entry for the same id is replaced. A user without mobile ids gets
        /// NumberSetupDenied.
        /// </summary>
        public void SetDestinationNumber(string number)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                // Blank or whitespace-only numbers are BadRequest; the number is not checked
                // further here.
                if (string.IsNullOrWhiteSpace(number))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, "DestinationNumber parameter is invalid");
                }

                _log.TraceInfo("SetDestinationNumber", "User {0} ({1}) / Destination {2}", UserData.Username, UserData.UserId, number);

                if (UserData.MobileIds.Count == 0)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.NumberSetupDenied,
                                              string.Format("Number cannot be set. User {0} ({1}) does not have a Mobile Id.", UserData.Username, UserData.UserId));
                }

                lock (_callDestinationList)
                {
                    foreach (string mobileId in UserData.MobileIds)
                    {
                        if (_callDestinationList.ContainsKey(mobileId))
                        {
                            _callDestinationList.Remove(mobileId);
                            _log.TraceVerbose("SetDestinationNumber", "Old entry for MobileID '{0}' removed", mobileId);
                        }
                        
                        // The expiry comes from DestinationNumberTimeout in the first General row,
                        // handed to CallDestinationEntry with the id and number.
                        _callDestinationList.Add(mobileId, new CallDestinationEntry(mobileId, number, ConfigData.Settings.General[0].DestinationNumberTimeout));
                        _log.TraceVerbose("SetDestinationNumber", "Entry added for MobileID '{0}' / Destination '{1}' / User '{2}' ({3})", mobileId, number, UserData.Username, UserData.UserId);
                    }
                }

                SendSuccessResponse("SetDestinationNumber");
            }
            catch (WABaseException e)
            {
                SendResponse("SetDestinationNumber", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SetDestinationNumber", e);
            }

        }

        /// <summary>
        /// Returns the session user's presence data from the worker, sending the client's picture
        /// hash along. A null result is traced as an error and returned without a response code;
        /// any exception becomes InternalServerError.
        /// </summary>
        public UserPresenceDataEntry GetUserPresenceData(string pictureHash)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return null;
            }

            // if phonebook is outdated, RefId of logged user might not match...
            if (IsPhonebookOutdated("GetUserPresenceData", false))
            {
                // Only the session's UserData is corrected here; the session's retrieval time
                // stays as it is, so this lookup repeats on each call until the client runs
                // GetPhonebook.
                long RefId = PhonebookWorker.Phonebook.GetRefIdByEntityIdAndSiteId(UserData.UserId,
                                                                                    UserData.PhonebookSiteId,
                                                                                    PBXPhonebook.EntityType.User);
                // if so, we have to step in...
                if (UserData.PhonebookEntryRefId != RefId)
                {
                    UserData.PhonebookEntryRefId = RefId;
                    // The corrected UserData is written back so later requests use the new RefId.
                    HttpContext.Current.Session["UserData"] = UserData;
                    _log.TraceVerbose("GetUserPresenceData", "User '{0}' has a new PhonebookRefId: {1}",
                        UserData.Username, UserData.PhonebookEntryRefId);
                }
            }

            try
            {
                _log.TraceInfo("GetUserPresenceData", "{0} ({1}) / PicHash {2}",
                    UserData.Username, UserData.UserId, pictureHash);

                UserPresenceDataEntry UserPresenceData = MatchingDataWorker.GetUserPresenceData(UserData, pictureHash);
                
                if (UserPresenceData == null)
                {
                    _log.TraceError("GetUserPresenceData", "Failed for '{0}' ({1})", UserData.Username, UserData.UserId);
                }

                return UserPresenceData;
            }
            catch (Exception e)
            {
                SendFailureResponse("GetUserPresenceData", e);
            }

            return null;
        }

        /// <summary>
        /// Sets the session user's presence state on its server.
        /// </summary>
        public void SetUserState(int stateId)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("SetUserState", "{0} ({1}) / New state: {2}", UserData.Username, UserData.UserId, stateId);

                // The int is cast to the enum without a range check; only Undefined, NumberBlocked
                // and Ringing are refused below, and any other int, defined in the enum or not, is
                // passed on to the worker.
                IpPbxUtilities.UserState NewState = (IpPbxUtilities.UserState) stateId;

                if (NewState == IpPbxUtilities.UserState.Undefined ||
                    NewState == IpPbxUtilities.UserState.NumberBlocked ||
                    NewState == IpPbxUtilities.UserState.Ringing)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest,
                                              string.Format("The provided UserState '{0}' cannot be set manually.",
                                                            NewState));
                }

                if (!MatchingDataWorker.SetUserState(UserData, NewState))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("SetUserState");
            }
            catch (WABaseException e)
            {
                SendResponse("SetUserState", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SetUserState", e);
            }
        }

        /// <summary>
        /// Only null is rejected; an empty string passes and goes to the worker like any other
        /// text.
        /// </summary>
        public void SetUserFreeText(string freeText)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                if (freeText == null)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest,
                                              "The parameter freeText is null");
                }

                _log.TraceInfo("SetUserFreeText", "{0} ({1}) / {2}", UserData.Username, UserData.UserId, freeText);

                if (!MatchingDataWorker.SetUserFreeText(UserData.UserId, freeText))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("SetUserFreeText");
            }
            catch (WABaseException e)
            {
                SendResponse("SetUserFreeText", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SetUserFreeText", e);
            }
        }

        /// <summary>
        /// The picture arrives as a string and is passed unchanged to the worker with the session
        /// user; null, empty or whitespace-only input is BadRequest.
        /// </summary>
        public void SetUserPicture(string data)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(data))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest,
                                              "The parameter Data is invalid");
                }

                _log.TraceInfo("SetUserPicture", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.SetUserPicture(UserData, data))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("SetUserPicture");
            }
            catch (WABaseException e)
            {
                SendResponse("SetUserPicture", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SetUserPicture", e);
            }
        }

        /// <summary>
        /// Only WABaseException is caught here, so other exceptions from the worker leave the
        /// method instead of becoming an InternalServerError response.
        /// </summary>
        public void RemoveUserPicture()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("RemoveUserPicture", "{0} ({1})", UserData.Username, UserData.UserId);
                MatchingDataWorker.RemoveUserPicture(UserData);

                SendSuccessResponse("RemoveUserPicture");
            }
            catch (WABaseException e)
            {
                SendResponse("RemoveUserPicture", e);
            }
        }

        /// <summary>
        /// Registers the session's device through the worker; false becomes InternalServerError.
        /// </summary>
        public void RegisterMobileDevice()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("RegisterMobileDevice", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.RegisterMobileDevice(UserData))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("RegisterMobileDevice");
            }
            catch (WABaseException e)
            {
                SendResponse("RegisterMobileDevice", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("RegisterMobileDevice", e);
            }
        }

        /// <summary>
        /// Unregisters the session's device through the worker; false becomes InternalServerError.
        /// </summary>
        public void UnregisterMobileDevice()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("UnregisterMobileDevice", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.UnregisterMobileDevice(UserData))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("UnregisterMobileDevice");
            }
            catch (WABaseException e)
            {
                SendResponse("UnregisterMobileDevice", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("UnregisterMobileDevice", e);
            }
        }

        /// <summary>
        /// Same pattern as UnregisterMobileDevice, calling the worker's UnregisterAllMobileDevices
        /// with the session user.
        /// </summary>
        public void UnregisterAllMobileDevices()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("UnregisterAllMobileDevices", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.UnregisterAllMobileDevices(UserData))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("UnregisterAllMobileDevices");
            }
            catch (WABaseException e)
            {
                SendResponse("UnregisterAllMobileDevices", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("UnregisterAllMobileDevices", e);
            }
        }

        /// <summary>
        /// Same pattern as UnregisterMobileDevice, calling the worker's UnregisterAllUserDevices
        /// with the session user.
        /// </summary>
        public void UnregisterAllUserDevices()
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                _log.TraceInfo("UnregisterAllUserDevices", "{0} ({1})", UserData.Username, UserData.UserId);

                if (!MatchingDataWorker.UnregisterAllUserDevices(UserData))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              "Process failed");
                }

                SendSuccessResponse("UnregisterAllUserDevices");
            }
            catch (WABaseException e)
            {
                SendResponse("UnregisterAllUserDevices", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("UnregisterAllUserDevices", e);
            }
        }

        /// <summary>
        /// Writes the app's log lines into a new file in the trace directory. A null list is
        /// BadRequest, an empty one NoContent and a missing trace directory InternalServerError; in
        /// those cases no file is written.
        /// </summary>
        public void SendMobileAppLog(List<LogEntry> logData)
        {
            UserData UserData;
            if (!IsAuthenticated(out UserData))
            {
                return;
            }

            try
            {
                // check available data
                if (logData == null)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.BadRequest, "Log data is null");
                }
                if (logData.Count == 0)
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.NoContent, "Log data is empty");
                }

                // Traced at warning level, so the upload is recorded whenever warnings are traced,
                // even if info messages are switched off.
                _log.TraceWarning("SendMobileAppLog", "Receiving data from '{0}' ({1} / {2})",
                               UserData.Username, UserData.UserId, UserData.ServerAddress);

                if (!Directory.Exists(ConfigData.TracingPath))
                {
                    throw new WABaseException(IpPbxWeb.IpPbxResponseCode.InternalServerError,
                                              string.Format("Trace directory does not exist ({0}). Cannot write log file.",
                                                            ConfigData.TracingPath));
                }

                // build file name and file
                string FileName = string.Format("IpPbxMobile_{0}-{1}.log", IpPbxUtilities.GetCleanName(UserData.Username, '_'),
                                                DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                // The name joins the cleaned user name and the local time to the second, so two
                // uploads by one user in the same second map to the same path; the older file is
                // deleted below.
                FileName = Path.Combine(ConfigData.TracingPath, FileName);

                if (File.Exists(FileName))
                {
                    File.Delete(FileName);

                    _log.TraceWarning("WriteMobileAppLog", "File '{0}' already exists. Deleting old file...",
                                   FileName);
                }

                // build trace entries
                string Text = UserData.GetTraceText(HttpContext.Current.Session.SessionID);
                // The file starts with the session user's trace text and the device trace text,
                // followed by one line per log entry in the order received.
                Text += UserData.DeviceData.GetTraceText(UserData.Username, UserData.UserId);

                // Write trace file
                StreamWriter StreamWriter = new StreamWriter(FileName);
                // The finally disposes the writer even when a write fails, which flushes it and
                // releases the file; the exception then reaches the catch blocks below and becomes
                // InternalServerError.
                try
                {
                    StreamWriter.WriteLine(Text);

                    foreach (LogEntry LogItem in logData)
                    {
                        StreamWriter.WriteLine(LogItem.Text);
                    }
                }
                finally
                {
                    StreamWriter?.Dispose();
                }

                SendSuccessResponse("SendMobileAppLog");
            }
            catch (WABaseException e)
            {
                SendResponse("SendMobileAppLog", e);
            }
            catch (Exception e)
            {
                SendFailureResponse("SendMobileAppLog", e);
            }
        }
        #endregion

    }
}
