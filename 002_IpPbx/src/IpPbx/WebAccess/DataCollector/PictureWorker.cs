/*
 * Copies user pictures from the PBX data source into a web folder and indexes custom PNG files
 * from a sibling folder, so that phonebook entries can carry the matching picture as Base64 data.
 * Initialise reads the settings, checks both folders and starts a one-shot timer whose first
 * handler, InitialiseWorker, connects through CDSlib with retries, reads the local site id and
 * then switches the same timer over to LoadPictures. Each LoadPictures pass rebuilds both picture
 * sets in the shared UserPictureStore under a lock and rearms the timer at the reload interval for
 * as long as the worker is not marked dead. AddUserPictureToPhonebookEntry reads that store to
 * fill in or skip the picture data.
 */
using System;
using System.Linq;
using System.Web;

using System.IO;
using System.Diagnostics;
using System.Timers;
using System.Threading;

using SWConfigDataClientLib.Proxies.Files;

using SWConfigDataSharedLib.Tracing;

using IpPbx.WebAccess.DataCollector.Core;
using IpPbx.WebAccess.DataCollector.Store;
using IpPbx.WebAccess.Tools;
using IpPbx.WebAccess.Contract;

using Timer = System.Timers.Timer;

namespace IpPbx.WebAccess.DataCollector
{
    /// <summary>
    /// Loads ippbx user pictures to file system and insert pictures in phonebook entries
    /// </summary>
    public class PictureWorker
    {
        /// <summary>
        /// Both folders sit under the configured WebPath, in userpics/custom and userpics/ippbx;
        /// they stay null when Initialise returns early.
        /// </summary>
        private string _customPicturePath = null;
        private string _ippbxPicturePath = null;
        /// <summary>
        /// Holds milliseconds once Initialise has converted the configured seconds, and becomes the
        /// timer interval after each load pass.
        /// </summary>
        private int _reloadTime = 0;
        private int _serverId = 0;
        /// <summary>
        /// Local site id read after connecting; pictures with local scope are filed under this
        /// site.
        /// </summary>
        private int _siteId = 0;

        /// <summary>
        /// Both load methods lock this object for the whole time they clear and refill their part
        /// of the store.
        /// </summary>
        private UserPictureStore _userPictureStore = new UserPictureStore();

        /// <summary>
        /// CDS library object
        /// </summary>
        private IpPbx.WebAccess.DataCollector.Core.CDSlib _cdsLib;

        /// <summary>
        /// Timer to trig picture updates
        /// </summary>
        private Timer _pictureWorkerTimer;

        /// <summary>
        /// Current state of the worker
        /// </summary>
        private IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState _workerState;

        /// <summary>
        /// Logging
        /// </summary>
        private static STraceInfo _log = new STraceInfo(
            new TraceSwitch("PicWorker", "PictureWorker", "2"), typeof(PictureWorker), true);


        /// <summary>
        /// Worker is started succesfully
        /// </summary>
        public bool IsWorkerStarted
        {
            get
            {
                // Running is set only by LoadPictures after a pass that left the worker alive, so
                // this stays false until the first load completes.
                if (_workerState == IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Running)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Worker is starting
        /// </summary>
        public bool IsWorkerStarting
        {
            get
            {
                // Starting is set in the constructor and holds until the first load pass ends or
                // an init step marks the worker Failed or Dead.
                if (_workerState == IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Starting)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Worker is dead
        /// </summary>
        public bool IsWorkerDead
        {
            get
            {
                // Stopping also counts as dead, and LoadPictures relies on this check to decide
                // whether to rearm the timer.
                if (_workerState == IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Dead
                    || _workerState == IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Failed
                    || _workerState == IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Stopping)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Collection of all UserPictures
        /// </summary>
        public UserPictureStore UserPictures
        {
            get { return _userPictureStore; }
            set { _userPictureStore = value; }
        }

        /// <summary>
        /// Timer to trig picture updates
        /// </summary>
        public Timer PictureWorkerTimer
        {
            // Initialise creates a new timer and overwrites whatever was assigned here.
            set { _pictureWorkerTimer = value; }
            get { return _pictureWorkerTimer; }
        }

        /// <summary>
        /// The delegates are kept in fields so InitialiseWorker can detach the init handler and
        /// attach the load handler on the same timer.
        /// </summary>
        private ElapsedEventHandler _eventHandlerInit = null;
        private ElapsedEventHandler _eventHandlerLoad = null;

        /// <summary>
        /// CTor
        /// </summary>
        public PictureWorker()
        {
            _workerState = 
                IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Starting;
        }

        /// <summary>
        /// DTor
        /// </summary>
        ~PictureWorker()
        {
            // The finalizer only writes a trace line; it stops no timer and releases nothing.
            _log.Trace("dtor", "PictureWorker {0} stopped", _serverId);
        }

        /// <summary>
        /// Initialise the background worker thread
        /// </summary>
        public void Initialise()
        {
            // With the feature disabled the state becomes Failed, which IsWorkerDead reports as
            // dead, and no timer is ever created.
            if (Core.Main.ConfigData.Settings.General[0].LoadPictures == false)
            {
                _log.TraceWarning("Init", "No user pictures will be loaded. " +
                    "Feature is disabled.");

                _workerState =
                    IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Failed;

                return;
            }

            _serverId = Core.Main.ConfigData.GetPBXPhonebookServerId();

            _log.TraceInfo("Init", "PictureWorker {0} starting...", _serverId);

            // The setting is in seconds, and anything below 600 falls back to ten minutes: 300
            // gives 600000 ms, while 900 gives 900000 ms.
            _reloadTime = Core.Main.ConfigData.Settings.General[0].PicturesReloadTime;
            if (_reloadTime < 600)
                _reloadTime = 600000;
            else
                _reloadTime = _reloadTime * 1000; // sec -> ms

            _log.TraceInfo("Init", "ReloadTime: {0}", _reloadTime);

            _ippbxPicturePath = Path.Combine(
                Core.Main.ConfigData.Settings.General[0].WebPath, "userpics", "ippbx");

            _customPicturePath = Path.Combine(
                Core.Main.ConfigData.Settings.General[0].WebPath, "userpics", "custom");

            _log.TraceInfo("Init", "IpPbx Picture Path: '{0}'", _ippbxPicturePath);
            _log.TraceInfo("Init", "Custom Picture Path: '{0}'", _customPicturePath);

            // If either folder is missing, the worker is marked Dead before any timer or
            // connection exists.
            if (Directory.Exists(_ippbxPicturePath) == false 
                || Directory.Exists(_customPicturePath) == false )
            {
                _workerState = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Dead;
                _log.TraceError("Init", "IpPbx and/or Custom Picture Path are not valid. Picture worker stopped.");
                return;
            }
 
            _eventHandlerInit = new ElapsedEventHandler(InitialiseWorker);
            _eventHandlerLoad = new ElapsedEventHandler(LoadPictures);

            // A 5 ms one-shot timer runs the connection work on a timer thread instead of the
            // caller's thread; because AutoReset is false, every handler must call Start itself to
            // run again.
            _pictureWorkerTimer = new Timer(5);
            _pictureWorkerTimer.Elapsed += _eventHandlerInit;
            _pictureWorkerTimer.AutoReset = false;
            _pictureWorkerTimer.Start();
        }

        /// <summary>
        /// Init Worker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InitialiseWorker(object sender, ElapsedEventArgs e)
        {
            try
            {
                bool connected = false;
                // The budget is counted down by 30 per attempt and tested with >= 0, so a value of
                // 60 allows attempts at 60, 30 and 0 (three tries), 0 allows one try and a
                // negative value allows none.
                int timeRetryOut = Core.Main.ConfigData.Settings.General[0].ConnectionRetryTimeout; // seconds
                _cdsLib = new Core.CDSlib(_serverId);

                // Retry all 30 seconds on failure
                while (timeRetryOut >= 0 && connected == false)
                {
                    connected = _cdsLib.Connect();
                    timeRetryOut -= 30;

                    if (connected == false)
                    {
                        _log.TraceWarning("InitialiseWorker", "PictureWorker CDS Connection failed. Retry in 30 seconds...");
                        // The 30 second wait also follows the last failed attempt, just before the
                        // loop gives up.
                        Thread.Sleep(30000);
                    }
                }

                // No reconnect left?
                if (connected == false)
                {
                    // Marking Dead before throwing matters because the catch below only logs and
                    // sets Dead again; nothing restarts the timer after this.
                    _workerState = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Dead;
                    throw new Exception("PictureWorker CDS Connection failed. No retry left. Sorry, I am dead :-(");
                }

                _siteId = _cdsLib.GetLocalSiteId();
                _log.TraceInfo("Init", "SiteId: {0}", _siteId);

                // The timer keeps its 5 ms interval here, so the first LoadPictures pass follows
                // almost at once.
                _pictureWorkerTimer.Elapsed -= _eventHandlerInit;
                _pictureWorkerTimer.Elapsed += _eventHandlerLoad;
                _pictureWorkerTimer.Start();

                _log.TraceInfo("InitialiseWorker", "PictureWorker initalisation completed");
            }
            catch (Exception ex)
            {
                _workerState = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Dead;
                _log.TraceException(ex, true);
                _log.TraceError("InitialiseWorker", "PictureWorker initalisation failed");
            }
        }

        /// <summary>
        /// Load pictures into memory
        /// </summary>
        private void LoadPictures(object sender, ElapsedEventArgs e)
        {
            // Both loads always run, so a database failure still lets the custom pictures refresh;
            // each one marks the worker Dead on its own errors.
            LoadPicturesFromDatabase();
            LoadPicturesFromFileSystem();

            // When the worker is dead the timer is not restarted, and since it does not
            // auto-reset, picture loading stops for good.
            if (IsWorkerDead == false)
            {
                _workerState = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Running;
                _pictureWorkerTimer.Interval = _reloadTime;
                _pictureWorkerTimer.Start();
            }
            else
            {
                _log.TraceError("LoadPictures", "Error occured. PictureWorker {0} is stopping...",
                    _serverId);
            }
        }

        /// <summary>
        /// Load pictures from database and create pictures
        /// in file system
        /// </summary>
        private void LoadPicturesFromDatabase()
        {
            _log.TraceVerbose("LoadPicturesFromDatabase", "()");

            try
            {
                // Load all pictures
                FileListEntrySortableCollection pictures =
                    _cdsLib.GetUserPictureList(0, false);

                _log.TraceInfo("LoadPicturesFromDatabase", "Pictures found: {0}",
                    pictures.Count);

                // The IpPbx pictures are cleared before the refill, so after a failure part way
                // through, the store holds only the entries added before it.
                lock (_userPictureStore)
                {
                    // Clear the current IpPbx Pictures
                    _userPictureStore.ClearIpPbxPictures();

                    foreach (FileListEntry pic in pictures)
                    {
                        string originalFileName = String.Empty;
                        string pictureFileName = String.Empty ;
                        int userId = pic.UserID;
                        // Local-scope pictures keep the user id from the entry and the local site
                        // id; other scopes overwrite both from the file name below.
                        int siteId = _siteId;

                        _log.TraceVerbose("LoadPicturesFromDatabase", "{0}", pic.Name);

                        if (pic.Scope != FileScope.UserPicture_Local)
                        {
                            // Try to extract userId and siteId 
                            // <siteId>AS<userId>.<extension>
                            try
                            {
                                // For example, 12AS345.png splits into 12, 345 and png, giving
                                // site 12 and user 345; any name that does not yield exactly three
                                // parts with two numeric leading parts is skipped.
                                string[] fileParts = pic.Name.Split(
                                    new string[] { "AS", "E", "." },
                                    StringSplitOptions.RemoveEmptyEntries);

                                // These exceptions only reach the inner catch, which logs a
                                // warning and moves on to the next picture without marking the
                                // worker dead.
                                if (fileParts.Length != 3)
                                    throw new Exception(String.Format(
                                        "'{0}' is not a intersite user picture (Length)", pic.Name));

                                if (!Int32.TryParse(fileParts[0], out siteId))
                                    throw new Exception(String.Format(
                                        "'{0}' is not a intersite user picture (SiteId)", pic.Name));

                                if (!Int32.TryParse(fileParts[1], out userId))
                                    throw new Exception(String.Format(
                                        "'{0}' is not a intersite user picture (UserId)", pic.Name));
                            }
                            catch (Exception exp)
                            {
                                _log.TraceWarning("LoadPicturesFromDatabase", exp.Message);
                                continue;
                            }
                        }

                        // No FileName from CDS 
                        pictureFileName = _userPictureStore.GetIpPbxPictureFileName(
                            userId, siteId);

                        originalFileName = _cdsLib.CacheUserPictureFile(
                            pic, _ippbxPicturePath, pictureFileName);

                        if (String.IsNullOrEmpty(originalFileName))
                        {
                            _log.TraceWarning("LoadPicturesFromDatabase", 
                                "Caching failed for '{0}' ({1})", pictureFileName, pic.Name);

                            continue;
                        }

                        // The returned name is what AddUserPictureToPhonebookEntry later joins
                        // with the IpPbx folder to read the file.
                        _userPictureStore.AddIpPbxPicture(userId, siteId, originalFileName);

                        _log.TraceVerbose("LoadPicturesFromDatabase", "'{0}' ({1} / {2})",
                            pictureFileName, pic.Name, originalFileName);
                    }

                    // This logs the number of listed pictures, skipped ones included, not the
                    // number actually added.
                    _log.TraceInfo("LoadPicturesFromDatabase", "Pictures loaded: {0}",
                        pictures.Count);
                }
            }
            catch (Exception ex)
            {
                // Any failure while listing or caching stops the worker, because LoadPictures will
                // not rearm the timer.
                _workerState = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Dead;
                _log.TraceException(ex, true);
                _log.TraceError("LoadPicturesFromDatabase", "Loading user pictures from database failed");
            }
        }

        /// <summary>
        /// Loads custom user pictures from file system
        /// </summary>
        private void LoadPicturesFromFileSystem()
        {
            int picturesLoaded = 0;

            // The folder is checked again on each pass; if it is missing, the worker stays alive
            // and the custom pictures from the previous pass stay in the store.
            if (Directory.Exists(_customPicturePath) == false)
            {
                _log.TraceError("LoadPicturesFromFS", "User Picture Directory does not exist");
                return;
            }

            try
            {
                DirectoryInfo customPicDirectory = new DirectoryInfo(_customPicturePath);
                // Only .png files directly in the custom folder are picked up; subfolders are not
                // searched.
                FileInfo[] picturesInfo = customPicDirectory.GetFiles("*.png");

                // With no *.png files the custom pictures from the last run are cleared from the
                // store before returning.
                if (picturesInfo.Length == 0)
                {
                    // The store is cleared even when no files are found, so custom pictures that
                    // were deleted from the folder also drop out of the store.
                    lock (_userPictureStore)
                    {
                        _userPictureStore.ClearCustomPictures();
                    }

                    _log.TraceInfo("LoadPicturesFromFS", "No custom user pictures found");

                    // No Pictures
                    return;
                }

                lock (_userPictureStore)
                {
                    // Clear Custom Pictures
                    _userPictureStore.ClearCustomPictures();

                    foreach (FileInfo pic in picturesInfo)
                    {
                        // The MD5 hash of the file content is the value later compared with the
                        // client's hash; an empty hash skips the file.
                        string fileHash = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.GetMD5Hash(pic.FullName);

                        if (String.IsNullOrEmpty(fileHash))
                        {
                            _log.TraceWarning("LoadPicturesFromFileSystem", 
                                "Caching failed for '{0}'", pic.Name);
                            continue;
                        }

                        // Custom pictures are stored by file name; how a name is matched to a user
                        // is decided inside UserPictureStore.
                        _userPictureStore.AddCustomPicture(pic.Name, fileHash);
                        picturesLoaded++;
                    }
                }

                _log.TraceInfo("LoadPicturesFromFS", "{0} user pictures loaded from file system", 
                    picturesLoaded);
            }
            catch (Exception ex)
            {
                // A file-system failure marks the worker Dead, so the timer is not rearmed after
                // this pass.
                _workerState = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.WorkerState.Dead;
                _log.TraceException(ex, true);
            }
        }

        /// <summary>
        /// Add Userpicture (if available) to phonebook entry
        /// </summary>
        /// <param name="phonebookEntry">PBX Phonebook Entry</param>
        /// <param name="pictureHash">Client picture hash</param>
        public void AddUserPictureToPhonebookEntry(PBXPhonebookEntry phonebookEntry, string pictureHash)
        {
            // The store decides from user id, site id and name which picture, custom or IpPbx,
            // belongs to the entry.
            UserPicture userPicture = UserPictures.GetUserPictureEntry(
                phonebookEntry.Id, phonebookEntry.SiteId, phonebookEntry.Name);

            // No pictures found
            if (userPicture == null)
            {
                // Clearing both fields tells the client that no picture exists for this entry.
                phonebookEntry.PictureData = String.Empty;
                phonebookEntry.PictureHash = String.Empty;

                _log.TraceInfo("AddUserPictureToPhonebookEntry", "No picture found for '{0}' (UserId {1} / SiteId {2})", 
                    phonebookEntry.Name, phonebookEntry.Id, phonebookEntry.SiteId);

                return;
            }

            // Compare hashed
            if (userPicture.FileHash == pictureHash)
            {
                phonebookEntry.PictureData = String.Empty;
                phonebookEntry.PictureHash = userPicture.FileHash;

                _log.TraceInfo("AddUserPictureToPhonebookEntry", "Picture found. Update not needed. File hash matches ({0} / UserId {1} / SiteId {2})",
                    phonebookEntry.Name, phonebookEntry.Id, phonebookEntry.SiteId);

                return;
            }

            // The folder is chosen by the picture's source, because OriginalFileName is relative
            // to the IpPbx or the custom folder.
            string filePath = _ippbxPicturePath;

            if(userPicture.IsCustomPicture == true)
                filePath = _customPicturePath;

            filePath = Path.Combine(filePath, userPicture.OriginalFileName);

            phonebookEntry.PictureHash = userPicture.FileHash;
            // The file is read and encoded on every call that needs new data; nothing keeps the
            // Base64 result between calls.
            phonebookEntry.PictureData = IpPbx.WebAccess.Tools.Common.IpPbxUtilities.GetBase64String(filePath);

            _log.TraceInfo("AddUserPictureToPhonebookEntry", "New Picture for '{0}' (UserId {1} / SiteId {2})",
                phonebookEntry.Name, phonebookEntry.Id, phonebookEntry.SiteId);
        }
    }
}
