/*
 * Keeps a store of user picture hashes built from two sources and uses it to fill in phonebook
 * entries. One source is pictures the CDS library caches into the ippbx folder, the other is PNG
 * files in the custom folder. Initialise sets the reload interval and paths, then starts a
 * one-shot timer. Its first tick runs InitialiseWorker, which connects and then switches the
 * timer's handler to LoadPictures. LoadPictures reloads both sources under a lock on the store and
 * rearms the timer while workerState is not dead; any load error sets Failure, and no further
 * reload is scheduled after that.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;
using DataCollector._1;
using IpPbxCdsClientLib;
using IpPbxDataCollector.Shared;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataSharedLib.Tracing;

namespace DataCollector
{
    public class PictureWorker
    {
        /// <summary>
        /// Static, so one trace source is shared by every PictureWorker instance.
        /// </summary>
        static SWConfigDataSharedLib.Tracing.STraceInfo log = new STraceInfo(new TraceSwitch("PicWorker", "PictureWorker", "2"), typeof(PictureWorker) ,true );
        private UserPictureStore userPictureStore = new UserPictureStore();
        private string customPicturePath;
        private string ippbxPicturePath;
        private int reloadTime;
        private int serverId;
        private int siteId;
        private CDSlib cdsLib;
        private System.Timers.Timer pictureWorkerTimer;
        /// <summary>
        /// Set to Starting by the constructor, to Failure by path, connection or load errors, and
        /// to Started after a load pass that leaves the worker alive; the three Is* properties only
        /// read it.
        /// </summary>
        private Common.WorkerState workerState;
        /// <summary>
        /// Both delegates are held in fields so InitialiseWorker can detach the init handler and
        /// attach the load handler on the same timer.
        /// </summary>
        private System.Timers.ElapsedEventHandler eventHandlerInit;
        private System.Timers.ElapsedEventHandler eventHandlerLoad;

        public bool IsWorkerStarted
        {
            get
            {
                if (this.workerState == Common.WorkerState.Started)
                    return true;

                return false;
            }
        }

        public bool IsWorkerStarting
        {
            get
            {
                if( this.workerState == Common.WorkerState.Starting )
                    return true;

                return false;
            }
        }

        /// <summary>
        /// LoadPictures checks this after each reload to decide whether to rearm the timer.
        /// </summary>
        public bool IsWorkerDead
        {
            get
            {
                if (this.workerState == Common.WorkerState.Failure ||
                    this.workerState == Common.WorkerState.Stopped ||
                    this.workerState == Common.WorkerState.Stopping)
                    return true;

                return false;
            }
        }

        public UserPictureStore UserPictures
        {
            get { return userPictureStore; }
            set { userPictureStore = value; }
        }

        public System.Timers.Timer PictureWorkerTimer
        {
            get { return pictureWorkerTimer; }
            set { pictureWorkerTimer = value; }
        }

        /// <summary>
        /// Only sets the state; nothing runs until Initialise is called.
        /// </summary>
        public PictureWorker()
        {
            workerState = Common.WorkerState.Starting;
        }

        ~PictureWorker()
        {
            log.Trace("dtor", "PictureWorker {0} stopped", this.serverId);
        }

        /// <summary>
        /// reloadTime arrives in seconds and is stored in milliseconds: 999999 becomes 60000,
        /// anything below 600 becomes 600000, and otherwise it is multiplied by 1000, so 900 gives
        /// 900000.
        /// </summary>
        public void Initialise( string webPath, int reloadTime, int serverId )
        {
            log.TraceInfo("Init", "PictureWorker {0} starting...", serverId);
            this.reloadTime = reloadTime;
            this.serverId = serverId;

            if (this.reloadTime == 999999 )
            {
                this.reloadTime = 60000;
            }
            else if (this.reloadTime < 600)
            {
                this.reloadTime = 600000;
            }
            else
            {
                this.reloadTime = this.reloadTime * 1000;
            }

            log.TraceInfo("Init", "ReloadTime: {0}", this.reloadTime);

            ippbxPicturePath = System.IO.Path.Combine(webPath, "userpics", "ippbx");
            customPicturePath = System.IO.Path.Combine(webPath, "userpics", "custom");
            
            log.TraceInfo("Init", "IpPbx Picture Path: '{0}'", ippbxPicturePath);
            log.TraceInfo("Init", "Custom Picture Path: '{0}'", customPicturePath);
            
            // If either folder is missing, the method returns with Failure before any timer is
            // created, so PictureWorkerTimer stays null.
            if( !Directory.Exists(ippbxPicturePath) || 
                !Directory.Exists(customPicturePath) )
            {
                this.workerState = Common.WorkerState.Failure;
                log.TraceError("Init", "IpPbx and/or Custom Picture Path are not valid. Picture worker stopped.");
                return;
            }

            this.eventHandlerInit = new System.Timers.ElapsedEventHandler(InitialiseWorker);
            this.eventHandlerLoad = new System.Timers.ElapsedEventHandler(LoadPictures);

            // A 5 ms one-shot timer moves the slow CDS connection onto a timer thread; because
            // AutoReset is false, each handler has to call Start again to get another tick.
            this.pictureWorkerTimer = new System.Timers.Timer(5);
            this.pictureWorkerTimer.Elapsed += eventHandlerInit;
            this.pictureWorkerTimer.AutoReset = false;
            this.pictureWorkerTimer.Start();
        }

        /// <summary>
        /// Retries Connect while waitTime stays at or above zero, subtracting 30 per pass and
        /// sleeping 30000 ms after each failure. With a timeout of 90, connections are tried at 90,
        /// 60, 30 and 0, which gives four attempts, and the sleep also follows the last failed one.
        /// A negative timeout means no attempt is made.
        /// </summary>
        private void InitialiseWorker(object sender, ElapsedEventArgs e)
        {           
            try
            {
                bool success = false;
                int waitTime = ConfigData.Settings.General[0].ConnectionRetryTimeout;

                this.cdsLib = new CDSlib(this.serverId, false);

                while (waitTime >= 0 && !success)
                {
                    success = this.cdsLib.Connect();
                    waitTime -= 30;

                    if (!success)
                    {
                        log.TraceWarning("InitialiseWorker", "PictureWorker CDS Connection failed. Retry in 30 seconds...");
                        Thread.Sleep(30000);
                    }
                }

                // The exception is caught by the handler below, which logs it; the state is
                // already Failure, and the timer is never restarted.
                if (!success)
                {
                    this.workerState = Common.WorkerState.Failure;
                    throw new Exception("PictureWorker CDS Connection failed. No retry left. Sorry, I am dead :-(");
                }

                this.siteId = this.cdsLib.GetLocalSiteId();
                log.TraceInfo("Init", "SiteId: {0}", this.siteId );
                
                // The interval is still 5 ms here, so the first LoadPictures runs almost at once;
                // LoadPictures then raises the interval to reloadTime.
                this.pictureWorkerTimer.Elapsed -= eventHandlerInit;
                this.pictureWorkerTimer.Elapsed += eventHandlerLoad;
                this.pictureWorkerTimer.Start();

                log.TraceInfo("InitialiseWorker", "PictureWorker initalisation completed");

            }
            catch (Exception ex)
            {
                this.workerState = Common.WorkerState.Failure;
                log.TraceException(ex, true);
                log.TraceError("InitialiseWorker", "PictureWorker initalisation failed");
            }
        }

        /// <summary>
        /// The database load runs before the file system load, and either can set Failure. The
        /// timer is rearmed only when the worker is not dead, so a single failed pass ends all
        /// later reloads.
        /// </summary>
        private void LoadPictures(object sender, ElapsedEventArgs e)
        {
            LoadPicturesFromDatabase();
            LoadPicturesFromFileSystem();

            if (IsWorkerDead == false)
            {
                this.workerState = Common.WorkerState.Started;
                this.pictureWorkerTimer.Interval = this.reloadTime;
                this.pictureWorkerTimer.Start();
            }
            else
            {
                log.TraceError("LoadPictures", "Error occured. PictureWorker {0} is stopping...", serverId);
            }
        }

        /// <summary>
        /// The IpPbx entries are cleared and rebuilt inside the lock. If GetUserPictureList throws,
        /// the lock is never entered and the old entries remain. An exception inside the loop
        /// leaves the store partly filled and sets Failure.
        /// </summary>
        private void LoadPicturesFromDatabase()
        {
            log.TraceVerbose("LoadPicturesFromDatabase", "()");

            try
            {
                FileListEntrySortableCollection fileList = this.cdsLib.GetUserPictureList(0, false);
                log.TraceInfo("LoadPicturesFromDatabase", "Pictures found: {0}", fileList.Count);
                
                lock (userPictureStore)
                {   
                    userPictureStore.ClearIpPbxPictures();

                    foreach (FileListEntry file in fileList)
                    {
                        string cachedFileName = string.Empty;
                        string cachedFileHash = string.Empty;
                        int userId = file.UserID;
                        // User-scope files keep the file's own UserID and the local site from
                        // InitialiseWorker.
                        int pictureSiteId = this.siteId;

                        log.TraceVerbose("LoadPicturesFromDatabase", "{0}", file.Name);

                        // Any other scope takes site and user from the name. Splitting on "AS",
                        // "E" and "." with empties removed must give exactly three parts, for
                        // example "AS12E345.png" gives site 12 and user 345. Names that do not
                        // parse are logged and skipped.
                        if( file.Scope != FileScope.User )
                        {
                            try
                            {
                                string[] sa = file.Name.Split(new string[] { "AS", "E", "." }, StringSplitOptions.RemoveEmptyEntries);

                                if (sa.Length != 3)
                                    throw new Exception(string.Format("'{0}' is not a intersite user picture (Length)", file.Name));

                                if( !int.TryParse( sa[0], out pictureSiteId ) )
                                    throw new Exception(string.Format("'{0}' is not a intersite user picture (SiteId)", file.Name));

                                if (!int.TryParse(sa[1], out userId))
                                    throw new Exception(string.Format("'{0}' is not a intersite user picture (UserId)", file.Name));
                            }
                            catch (Exception ex)
                            {
                                log.TraceWarning("LoadPicturesFromDatabase", ex.Message);
                                continue;
                            }
                        }
                        
                        // The store supplies the cache file name for this user and site.
                        // CacheUserPictureFile writes the file into the ippbx folder and returns
                        // its hash, and an empty hash means the entry is left out.
                        cachedFileName = userPictureStore.GetIpPbxPictureFileName(userId, pictureSiteId);
                        cachedFileHash = this.cdsLib.CacheUserPictureFile(file, ippbxPicturePath, cachedFileName);

                        if ( String.IsNullOrEmpty(cachedFileHash) )
                        {
                            log.TraceWarning("LoadPicturesFromDatabase", "Caching failed for '{0}' ({1})", cachedFileName, file.Name);
                        }
                        else
                        {
                            userPictureStore.AddIpPbxPicture(userId, pictureSiteId, cachedFileHash);
                            log.TraceVerbose("LoadPicturesFromDatabase", "'{0}' ({1} / {2})", cachedFileName, file.Name, cachedFileHash);
                        }
                    }

                    // fileList.Count includes entries that were skipped or failed to cache, so it
                    // can exceed the number actually added.
                    log.TraceInfo("LoadPicturesFromDatabase", "Pictures loaded: {0}", fileList.Count);
                }
            }
            catch (Exception ex)
            {   
                this.workerState = Common.WorkerState.Failure;
                log.TraceException(ex, true);
                log.TraceError("LoadPicturesFromDatabase", "Loading user pictures from database failed");
            }
        }

        /// <summary>
        /// Only top-level *.png files in the custom folder are read. If the folder is missing, the
        /// method returns without touching the store or the state, so the previous custom entries
        /// remain.
        /// </summary>
        private void LoadPicturesFromFileSystem()
        {

            int fileCount = 0;

            if (!Directory.Exists(customPicturePath))
            {
                log.TraceError("LoadPicturesFromFS", "User Picture Directory does not exist");
                return;
            }
        
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(customPicturePath);
                FileInfo[] fileInfo = directoryInfo.GetFiles("*.png");

                // An empty folder still clears the custom entries, so removed files drop out of
                // the store.
                if (fileInfo.Length == 0)
                {
                     lock (userPictureStore)
                     {
                         userPictureStore.ClearCustomPictures();
                     }
                     log.TraceInfo("LoadPicturesFromFS", "No custom user pictures found");
                     return;
                }

                lock (userPictureStore)
                {   
                    userPictureStore.ClearCustomPictures();

                    foreach (FileInfo info in fileInfo)
                    {
                        // A file whose hash comes back empty is logged and not added, and it is
                        // not counted in fileCount.
                        string md5hash = Common.GetMD5FileHash(info.FullName);

                        if (String.IsNullOrEmpty(md5hash))
                        {
                            log.TraceWarning("LoadPicturesFromFileSystem", "Caching failed for '{0}'", info.Name);
                        }
                        else
                        {
                            // Custom pictures are stored under their file name with no user or
                            // site id.
                            userPictureStore.AddCustomPicture(info.Name, md5hash);
                            fileCount++;
                        }
                    }
                }

                log.TraceInfo("LoadPicturesFromFS", "{0} user pictures loaded from file system", fileCount);
            }
            catch (Exception ex)
            {   
                this.workerState = Common.WorkerState.Failure;
                log.TraceException(ex, true);
            }
        }

        /// <summary>
        /// pictureHash is the hash the caller already holds. With no stored picture, both fields
        /// are set to empty. When the hashes match, only the hash is set and no image is read.
        /// Otherwise the file is read and base64-encoded along with its hash.
        /// </summary>
        public void AddUserPictureToPhonebookEntry(PBXPhonebookEntry phonebookEntry, string pictureHash)
        {
            UserPicture picture = this.UserPictures.GetUserPictureEntry(phonebookEntry.Id, phonebookEntry.SiteId, phonebookEntry.Name);

            if (picture == null)
            {
                phonebookEntry.PictureData = string.Empty;
                phonebookEntry.PictureHash = string.Empty;
                log.TraceInfo("AddUserPictureToPhonebookEntry", "No picture found for '{0}' (UserId {1} / SiteId {2})", phonebookEntry.Name, phonebookEntry.Id, phonebookEntry.SiteId);
                return;
            }

            if (picture.FileHash == pictureHash)
            {
                phonebookEntry.PictureData = String.Empty;
                phonebookEntry.PictureHash = picture.FileHash;
                log.TraceInfo("AddUserPictureToPhonebookEntry", "Picture found. Update not needed. File hash matches ({0} / UserId {1} / SiteId {2})", phonebookEntry.Name, phonebookEntry.Id, phonebookEntry.SiteId);
                return;
            }

            // Picks the custom or ippbx folder according to the picture's origin, then joins
            // OriginalFileName to it.
            string fileName = ippbxPicturePath;
            if (picture.IsCustomPicture)
                fileName = customPicturePath;

            fileName = System.IO.Path.Combine(fileName, picture.OriginalFileName);

            phonebookEntry.PictureHash = picture.FileHash;
            phonebookEntry.PictureData = Common.GetBase64StringFromImage( fileName );
            log.TraceInfo("AddUserPictureToPhonebookEntry", "New Picture for '{0}' (UserId {1} / SiteId {2})",phonebookEntry.Name, phonebookEntry.Id, phonebookEntry.SiteId);
            return;   
        }     
    }
}
