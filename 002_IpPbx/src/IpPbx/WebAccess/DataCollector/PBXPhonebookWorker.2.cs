/*
 * Keeps an in-memory PBX phonebook for one configured server login in step with data fetched
 * through CDSlib, and derives from it a per-entry state list and a checksum. Initialise reads the
 * settings and arms a one-shot timer. The first tick connects with retries, switches the timer to
 * the load handler and runs the first load. Each load either builds the phonebook from scratch
 * (Starting or Retrying) or applies a change set (Started), then rebuilds the state list and
 * checksum when anything changed, and re-arms the timer. The workerState field picks the branch.
 * The excluded and deleted ref-id lists persist across loads so that later change sets can be
 * filtered against earlier decisions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using SWConfigDataSharedLib.Tracing;
using IpPbx.WebAccess.Tools;
using SWConfigDataClientLib.WSUserPhoneBook;

namespace IpPbx.WebAccess.DataCollector
{
  /// <summary>
  /// Moves through Starting, Started, Retrying and Failure states. A Failure stops further polling
  /// because the timer is not restarted on that path.
  /// </summary>
  public class PBXPhonebookWorker
  {
    /// <summary>
    /// Upper bound for shown descriptions; longer text is cut to 67 characters plus "...", which is
    /// exactly this length.
    /// </summary>
    private const int maxDescriptionLength = 70;

    /// <summary>
    /// Static, so every worker instance writes through the same trace switch.
    /// </summary>
    private static STraceInfo log = new STraceInfo(new TraceSwitch("PbWorker", "PbWorker", "2"), typeof(PBXPhonebookWorker), true);
    /// <summary>
    /// Created in InitialiseWorker, not in the constructor or Initialise, so members that use it
    /// (loads, GetPhonebookSiteId) throw a NullReferenceException if reached before the first timer
    /// tick has run.
    /// </summary>
    private CDSlib cdsLib;
    /// <summary>
    /// Snapshots of the shared configuration taken in Initialise; later edits to the same rows are
    /// seen through these references, but a replaced table is not.
    /// </summary>
    private Settings.LoginsRow loginData;
    private Settings.GeneralRow generalData;
    private Settings.FiltersDataTable filterData;
    private Settings.ExclusionsDataTable exclusionsData;

    /// <summary>
    /// Ref ids already handled as deletions; a change set that repeats one of them is ignored, so
    /// an entry or number is not removed twice.
    /// </summary>
    private List<long> deletedEntries;
    /// <summary>
    /// Ref ids of entries dropped by the exclusion filter and numbers whose owner was not found;
    /// update passes skip these so they are never attached later.
    /// </summary>
    private List<long> excludedEntries;

    /// <summary>
    /// Scratch reference reused by the build and update loops; a fresh object is created before
    /// each add, so entries already stored are not shared.
    /// </summary>
    private PBXPhonebookEntry pbxPhonebookEntry;

    /// <summary>
    /// Both handlers are kept so InitialiseWorker can detach the connect step and attach the reload
    /// step on the same timer.
    /// </summary>
    private ElapsedEventHandler eventHandlerInit;
    private ElapsedEventHandler eventHandlerLoad;

    /// <summary>
    /// Row index into the Logins table and the id handed to CDSlib.
    /// </summary>
    private int serverId;
    /// <summary>
    /// Holds the configured reload value in seconds until Initialise converts it to milliseconds.
    /// </summary>
    private int phonebookReloadTime;

    /// <summary>
    /// Drives LoadPBXPhonebook: Starting and Retrying cause a full build, Started an incremental
    /// update, Failure is terminal.
    /// </summary>
    private Common.WorkerState workerState;

    #region Properties

    /// <summary>
    /// Replaced by Initialise; writers lock on the current instance while changing it.
    /// </summary>
    public PBXPhonebook Phonebook { get; set; }

    /// <summary>
    /// Rebuilt from Phonebook after each build or successful update, under its own lock nested
    /// inside the Phonebook lock.
    /// </summary>
    public PBXPhonebookStates PhonebookStates { get; set; }

    /// <summary>
    /// One-shot timer (AutoReset off) that each handler re-arms, so two loads never run at the same
    /// time.
    /// </summary>
    public System.Timers.Timer PBXPhonebookWorkerTimer { get; set; }

    /// <summary>
    /// Retrying counts as ready, so callers may read the data left from the last build, or an empty
    /// phonebook if no build has succeeded yet.
    /// </summary>
    public bool IsWorkerReady
    {
      get
      {
        if (workerState == Common.WorkerState.Started || workerState == Common.WorkerState.Retrying)
          return true;
        else
          return false;
      }
    }

    #endregion

    /// <summary>
    /// Starting here makes the first load do a full build. The phonebook objects created here are
    /// replaced again by Initialise.
    /// </summary>
    public PBXPhonebookWorker()
    {
      workerState = Common.WorkerState.Starting;

      Phonebook = new PBXPhonebook();
      PhonebookStates = new PBXPhonebookStates();
    }

    /// <summary>
    /// Runs on the finalizer thread at garbage collection. loginData may still be null if
    /// Initialise never got that far, hence the empty-name fallback in the trace.
    /// </summary>
    ~PBXPhonebookWorker()
    {
      workerState = Common.WorkerState.Stopping;
      deletedEntries = null;
      excludedEntries = null;
      log.Trace("dtor", "PBXPhonebookWorker '{0}' stopped", new object[] { loginData != null ? loginData.Name : string.Empty });
    }

    /// <summary>
    /// Returns as soon as the timer is armed; connecting and loading happen later on a timer
    /// thread. Any exception, such as a serverId outside the Logins table, leaves the worker in
    /// Failure with no timer running.
    /// </summary>
    public void Initialise(int serverId)
    {
      try
      {
        // Blocks the caller, checking once a second, until the picture worker leaves its starting
        // phase; there is no upper bound on the wait.
        while (DataCollector.UserPictureWorker.IsWorkerStarting)
        {
          log.TraceVerbose("Initialise", "PBXPhonebookWorker waiting for PictureWorker...");
          System.Threading.Thread.Sleep(1000);
        }

        // A dead picture worker is only logged; phonebook loading continues without pictures.
        if (DataCollector.UserPictureWorker.IsWorkerDead)
        {
          log.TraceError("Initialise", "PictureWorker not started. User pictures will not be available!");
        }
        
        this.serverId = serverId;

        phonebookReloadTime = DataCollector.ConfigData.Settings.General[0].PBXPhonebookReloadTime;
        generalData = DataCollector.ConfigData.Settings.General[0];
        filterData = DataCollector.ConfigData.Settings.Filters;
        exclusionsData = DataCollector.ConfigData.Settings.Exclusions;
        // serverId is used directly as the row index, so it must lie inside the Logins table.
        loginData = DataCollector.ConfigData.Settings.Logins[this.serverId];
        
        // Fresh containers and empty filter lists, so a repeated Initialise does not keep entries
        // or exclusions from a previous run.
        Phonebook = new PBXPhonebook();
        PhonebookStates = new PBXPhonebookStates();
        excludedEntries = new List<long>();
        deletedEntries = new List<long>();

        // Treats the setting as seconds with a floor of five: 10 becomes 10000 ms, while 3 (or any
        // value below 5, including negatives) becomes 5000 ms.
        if (phonebookReloadTime >= 5)
          phonebookReloadTime *= 1000;
        else
          phonebookReloadTime = 5000;

        log.TraceInfo("Initialise", "ReloadTime: {0}", new object[] { phonebookReloadTime });

        // The init handler handles only the first tick; the load handler is attached later by
        // InitialiseWorker.
        eventHandlerInit = new ElapsedEventHandler(InitialiseWorker);
        eventHandlerLoad = new ElapsedEventHandler(LoadPBXPhonebook);

        // A 2 ms first interval lets the connect step start almost at once, on a thread-pool
        // thread, without blocking the caller.
        PBXPhonebookWorkerTimer = new Timer(2);
        PBXPhonebookWorkerTimer.Elapsed += eventHandlerInit;
        // With AutoReset off the timer fires once per Start; every path that should keep polling
        // has to call Start again.
        PBXPhonebookWorkerTimer.AutoReset = false;
        PBXPhonebookWorkerTimer.Start();

        log.TraceInfo("Initialise", "First step completed ({0})", new object[] { loginData.Name });
      }
      catch (Exception e)
      {
        workerState = Common.WorkerState.Failure;
        log.TraceException(e, true);
      }
    }

    /// <summary>
    /// Runs on the first tick only. It connects to CDS with a bounded retry loop, then turns the
    /// timer into the periodic reload timer and performs the first load on this same thread.
    /// </summary>
    private void InitialiseWorker(object sender, ElapsedEventArgs e)
    {
      try
      {
        bool result = false;
        // The retry budget is in seconds and spent 30 at a time. A budget of 90 allows attempts at
        // 90, 60, 30 and 0, so four tries. A budget of 0 allows one try, and a negative budget
        // allows none, which ends in Failure.
        int iRetryTimeout = DataCollector.ConfigData.Settings.General[0].ConnectionRetryTimeout;

        cdsLib = new CDSlib(serverId, true);

        // Each failed attempt sleeps 30 seconds on the timer thread, so this handler can run for
        // minutes before it returns.
        while (iRetryTimeout >= 0 && !result)
        {
          result = cdsLib.Connect();
          iRetryTimeout -= 30;
          if (!result)
          {
            log.TraceWarning("InitialiseWorker", "PhonebookWorker CDS Connection failed ({0}). Retry in 30 seconds...", new object[] { loginData.Name });
            System.Threading.Thread.Sleep(30000);
          }
        }

        // Throwing here sends control to the catch below, which logs the failure; the timer is
        // never re-armed, so the worker stays dead.
        if (!result)
        {
          workerState = Common.WorkerState.Failure;
          throw new Exception("PhonebookWorker CDS Connection failed (" + loginData.Name + "). No retry left. Sorry, I am dead :-(");
        }

        // From here on every tick waits the converted reload time.
        PBXPhonebookWorkerTimer.Interval = phonebookReloadTime;
        // The connect handler is removed before the load handler is added, so later ticks run only
        // LoadPBXPhonebook and never reconnect.
        PBXPhonebookWorkerTimer.Elapsed -= eventHandlerInit;
        PBXPhonebookWorkerTimer.Elapsed += eventHandlerLoad;
        log.TraceInfo("InitialiseWorker", "PhonebookWorker initalisation completed ({0})", new object[] { loginData.Name });
        // The first load runs directly instead of waiting a reload interval. Its Start call at the
        // end arms the timer for the following reloads.
        LoadPBXPhonebook(null, null);
      }
      catch (Exception ex)
      {
        // Covers failures from the connect loop and from CDSlib construction. LoadPBXPhonebook
        // catches its own errors, so they do not arrive here.
        workerState = Common.WorkerState.Failure;
        log.TraceException(ex, true);
        log.TraceError("InitialiseWorker", "PhonebookWorker initalisation failed ({0})", new object[] { loginData.Name });
      }
    }

    /// <summary>
    /// Returns null for negative ids and when the lookup throws, so callers must handle null rather
    /// than exceptions. It does not take the Phonebook lock.
    /// </summary>
    public PBXPhonebookEntry GetPhonebookEntry(long refId)
    {
      if (refId < 0)
        return null;

      try
      {
        return Phonebook.GetPhonebookEntryByRefId(refId);
      }
      catch (Exception e)
      {
        log.TraceException(e, true);
      }
      return null;
    }

    /// <summary>
    /// One poll cycle: fetch from CDS, build or update under the Phonebook lock, rebuild states and
    /// checksum when needed, then re-arm the timer. A failed fetch moves to Retrying and tries
    /// again; any other exception moves to Failure and stops polling.
    /// </summary>
    private void LoadPBXPhonebook(object sender, ElapsedEventArgs e)
    {

      long lChecksum = 0;
      bool bRebuild = false;
      bool bBuild = false;

      // A full fetch starts from timestamp zero. Afterwards the timestamp stored by the last build
      // or update is passed, so CDS is asked for changes since then.
      if (workerState == Common.WorkerState.Starting || workerState == Common.WorkerState.Retrying)
      {
        Phonebook.ServerTimeStamp = 0;
        bBuild = true;
      }

      try
      {
        // A false result is turned into OperationCanceledException purely to reach the retry catch
        // below, which re-arms the timer.
        if (!cdsLib.LoadPBXPhonebook(bBuild, Phonebook.ServerTimeStamp))
        {
          // Stop processing LoadBXPhonebook
          throw new OperationCanceledException();
        }

        // The Phonebook lock is held for the whole build or update and the state rebuild, so code
        // that locks the same object never sees a half-applied change set.
        lock (Phonebook)
        {
          // Starting builds into the phonebook created by Initialise, which is still empty.
          if (workerState == Common.WorkerState.Starting)
          {
            if (!BuildPBXPhonebook())
              throw new Exception("PBXPhonebook building failed!");
          }
          else if (workerState == Common.WorkerState.Retrying)
          {
            // Retrying discards whatever is left from earlier loads before rebuilding. The
            // excluded and deleted ref-id lists are kept.
            Phonebook.Clear();
            PhonebookStates.Data.Clear();
            if (!BuildPBXPhonebook())
              throw new Exception("PBXPhonebook building failed!");
          }
          else if (workerState == Common.WorkerState.Started)
          {
            // The result is true only when CDS reported changes and the update ran without an
            // exception. False keeps the current states and checksum, and the worker stays
            // Started.
            bRebuild = this.UpdatePBXPhonebook();
          }

          // Gracefully rebuild all phonebook states...
          if (workerState == Common.WorkerState.Starting || workerState == Common.WorkerState.Retrying || bRebuild)
          {
            // States and the checksum are recomputed from scratch while both locks are held, so
            // they always describe the current Phonebook contents.
            lock (PhonebookStates)
            {
              PhonebookStates.Data.Clear();
              // The checksum is seeded with the entry count before empty entries are dropped, then
              // summed over string lengths, counts and number ref ids. Example: one entry named
              // "Ann" with mail "a@b", no free text or forwarding, no phonebook number, one
              // internal number "12" with ref id 500 and one public number "+4411" gives
              // 1+3+3+0+0+1+0+2+500+5 = 515.
              lChecksum = Phonebook.Data.Count;
              // Removals are collected here and applied after the loop, so Data is not changed
              // while its values are being enumerated.
              List<long> removeEntries = new List<long>();
              
              foreach (PBXPhonebookEntry pbe in Phonebook.Data.Values)
              {
                // Add number or phonebook entry
                if (pbe.Numbers.Count > 0 || pbe.PhonebookNumber.Length > 0 || pbe.UnassignedExternalPublicNumbers.Count > 0)
                {
                  // CHECKSUM generation
                  lChecksum += pbe.Name.Length;
                  lChecksum += pbe.MailAddress.Length;
                  lChecksum += pbe.FreeText.Length;
                  lChecksum += pbe.ForwardingNumber.Length;
                  lChecksum += pbe.Numbers.Count;
                  lChecksum += pbe.PhonebookNumber.Length;
                  // Ref ids of internal numbers are added as values too, so re-keying a number
                  // changes the checksum even when no text changes.
                  foreach (PBXNumberEntry pnr in pbe.Numbers.Values)
                  {
                    lChecksum += pnr.InternalNumber.Length;
                    lChecksum += pnr.RefId;
                    foreach (string pnp in pnr.PublicNumbers.Values)
                      lChecksum += pnp.Length;
                  }
                  // CHECKSUM generation end

                  PhonebookStates.Data.Add(pbe.RefId, new PBXPhonebookStateEntry(pbe.Id, pbe.SiteId, pbe.RefId, pbe.StateId));
                }
                else
                {
                  // Entries with no internal, public-unassigned or phonebook number are dropped
                  // from Phonebook itself, not just from the state list. They are not added to
                  // excludedEntries.
                  removeEntries.Add(pbe.RefId);
                  log.TraceVerbose("LoadPBXPhonebook", pbe.Name + " removed >> No internal, public or external numbers found");
                  continue;
                }
              }
              
              foreach (long rp in removeEntries)
              {
                Phonebook.Data.Remove(rp);
              }

              removeEntries = null;
              log.TraceInfo("LoadPBXPhonebook", "Checksum generated >> " + lChecksum.ToString());
              Phonebook.Checksum = lChecksum;
              // The state list carries the same server reference and timestamp as the phonebook it
              // was derived from.
              PhonebookStates.ServerProcessRef = Phonebook.ServerProcessRef;
              PhonebookStates.ServerTimeStamp = Phonebook.ServerTimeStamp;
            }

            // Runs only after a build or a successful update, once the fetched collections have
            // been consumed.
            cdsLib.ClearPBXPhonebookCollections();
            // Both full builds and successful updates end in Started, so the next tick takes the
            // incremental path.
            workerState = Common.WorkerState.Started;
          }
        }
        // Re-armed only when no exception occurred, so the next tick waits a full reload interval
        // after this one finished.
        PBXPhonebookWorkerTimer.Start();
      }
      catch (OperationCanceledException)
      {
        log.TraceError("LoadPBXPhonebook", "PBXPhonebook could not be loaded. Trying again later.");
        // Retrying makes the next tick refetch from timestamp zero and clear the phonebook before
        // rebuilding.
        workerState = Common.WorkerState.Retrying;
        PBXPhonebookWorkerTimer.Start();
      }
      catch (Exception ex)
      {
        // Neither catch path here restarts the timer, so polling stops until Initialise is called
        // again.
        workerState = Common.WorkerState.Failure;
        log.TraceException(ex, true);
        log.TraceError("LoadPBXPhonebook", "Exception occured. Aborting...");
      }
    }

    /// <summary>
    /// Fills Phonebook from the fetched CDS collections in a fixed order. Owners (users, groups,
    /// global entries) come first, because states and numbers are attached by looking up their
    /// owner through entity id, site id and entity type. Any exception is logged and reported as
    /// false, which the caller turns into Failure.
    /// </summary>
    private bool BuildPBXPhonebook()
    {
      long retRefId = -1;
      
      // Reads m_PbUserData before the try block, so a null collection here throws straight to the
      // caller's catch.
      log.TraceInfo("BuildPBXPhonebook", "Getting all entries >> " + cdsLib.m_PbUserData.Length.ToString() + " / ServerTS " + cdsLib.m_PbServerTimeStamp.ToString());

      try
      {
        log.TraceVerbose("BuildPBXPhonebook", cdsLib.GetPBXPhonebookTraceText());

        foreach (TPBXPhonebookUserData item in cdsLib.m_PbUserData)
        {
          // The exclusion test uses the raw CDS name, before the name filter is applied.
          if (isExclusion(item.m_strName) == false)
          {
            // Processing properties...
            pbxPhonebookEntry = new PBXPhonebookEntry();
            pbxPhonebookEntry.Id = item.m_EntityID.m_iEntityID;
            // With UseFiltersForPBXPhonebook on, the stored name is the output of
            // Common.applyNameFilter; exclusion matching still used the unfiltered name.
            if (generalData.UseFiltersForPBXPhonebook)
              pbxPhonebookEntry.Name = Common.applyNameFilter(item.m_strName);
            else
              pbxPhonebookEntry.Name = item.m_strName;
            
            pbxPhonebookEntry.Name = pbxPhonebookEntry.Name;
            pbxPhonebookEntry.MailAddress = item.m_strEmail;
            pbxPhonebookEntry.SiteId = item.m_EntityID.m_iSiteID;
            pbxPhonebookEntry.RefId = item.m_lRefID;
            pbxPhonebookEntry.EntityID = item.m_EntityID.m_iEntityID;
            // Type codes 1 (user), 2 (group) and 0 (global entry) match the names returned by
            // GetEntityTypeName.
            pbxPhonebookEntry.Type = 1; // User
            pbxPhonebookEntry.Timestamp = item.m_lTimeStamp;

            if (generalData.ShowDescriptions)
            {
              // A description of exactly 70 characters is kept unchanged; one of 71 becomes its
              // first 67 characters plus "...", 70 in total.
              if (item.m_strDescription.Length > maxDescriptionLength)
                pbxPhonebookEntry.Description = item.m_strDescription.Substring(0, 67) + "...";
              else
                pbxPhonebookEntry.Description = item.m_strDescription;

              pbxPhonebookEntry.Description = pbxPhonebookEntry.Description;
            }
            else
              pbxPhonebookEntry.Description = string.Empty;

            // Add phonebook entry
            Phonebook.Data.Add(item.m_lRefID, pbxPhonebookEntry);
          }
          else
          {
            // Recording the ref id makes later update passes skip changes for this user and for
            // any number whose ref id was also excluded.
            excludedEntries.Add(item.m_lRefID);
            log.TraceVerbose("BuildPBXPhonebook", "User excluded -> " + item.m_strName + " (Ref Id " + item.m_lRefID.ToString() + " / Entity ID " + item.m_EntityID.m_iEntityID.ToString() + " / Site " + item.m_EntityID.m_iSiteID.ToString() + ")");
          }
        }

        // Groups are handled like users but carry no mail address.
        foreach (TPBXPhonebookGroupData item in cdsLib.m_PbGroupData)
        {
          if (isExclusion(item.m_strName) == false)
          {
            // Processing properties...
            pbxPhonebookEntry = new PBXPhonebookEntry();
            pbxPhonebookEntry.Id = item.m_EntityID.m_iEntityID;
            if (generalData.UseFiltersForPBXPhonebook)
              pbxPhonebookEntry.Name = Common.applyNameFilter(item.m_strName);
            else
              pbxPhonebookEntry.Name = item.m_strName;
            pbxPhonebookEntry.Name = pbxPhonebookEntry.Name;
            pbxPhonebookEntry.SiteId = item.m_EntityID.m_iSiteID;
            pbxPhonebookEntry.RefId = item.m_lRefID;
            pbxPhonebookEntry.EntityID = item.m_EntityID.m_iEntityID;
            pbxPhonebookEntry.Type = 2; // Group
            pbxPhonebookEntry.Timestamp = item.m_lTimeStamp;

            if (generalData.ShowDescriptions)
            {
              if (item.m_strDescription.Length > maxDescriptionLength)
                pbxPhonebookEntry.Description = item.m_strDescription.Substring(0, 67) + "...";
              else
                pbxPhonebookEntry.Description = item.m_strDescription;

              pbxPhonebookEntry.Description = pbxPhonebookEntry.Description;
            }
            else
              pbxPhonebookEntry.Description = string.Empty;

            // Add phonebook entry
            Phonebook.Data.Add(item.m_lRefID, pbxPhonebookEntry);
          }
          else
          {
            excludedEntries.Add(item.m_lRefID);
            log.TraceVerbose("BuildPBXPhonebook", "Group excluded -> " + item.m_strName + " (Ref Id " + item.m_lRefID.ToString() + " / Entity ID " + item.m_EntityID.m_iEntityID.ToString() + " / Site " + item.m_EntityID.m_iSiteID.ToString() + ")");
          }
        }

        foreach (TPBXEditablePhonebookEntryData item in cdsLib.m_PbEditablePhonebookEntryData)
        {
          // Hidden global entries are neither added nor recorded as excluded, so a later change
          // set that unhides them can still add them.
          if (item.m_bHide == false && isExclusion(item.m_strName) == false)
          {
            // Processing properties...
            pbxPhonebookEntry = new PBXPhonebookEntry();
            if (generalData.UseFiltersForPBXPhonebook)
              pbxPhonebookEntry.Name = Common.applyNameFilter(item.m_strName);
            else
              pbxPhonebookEntry.Name = item.m_strName;
            pbxPhonebookEntry.Name = pbxPhonebookEntry.Name;
            pbxPhonebookEntry.SiteId = item.m_EntityID.m_iSiteID;
            pbxPhonebookEntry.RefId = item.m_lRefID;
            pbxPhonebookEntry.EntityID = item.m_EntityID.m_iEntityID;
            pbxPhonebookEntry.Type = 0; // Global phonebook entry
            pbxPhonebookEntry.Timestamp = item.m_lTimeStamp;
            // The dial number lets a global entry pass the has-number check in LoadPBXPhonebook
            // even without internal numbers.
            pbxPhonebookEntry.PhonebookNumber = item.m_strDialNumber;

            if (generalData.ShowDescriptions)
            {
              if (item.m_strDescription.Length > maxDescriptionLength)
                pbxPhonebookEntry.Description = item.m_strDescription.Substring(0, 67) + "...";
              else
                pbxPhonebookEntry.Description = item.m_strDescription;

              pbxPhonebookEntry.Description = pbxPhonebookEntry.Description;
            }
            else
              pbxPhonebookEntry.Description = string.Empty;

            // Add phonebook entry
            Phonebook.Data.Add(item.m_lRefID, pbxPhonebookEntry);
          }
          else if (item.m_bHide == false)
          {
            excludedEntries.Add(item.m_lRefID);
            log.TraceVerbose("BuildPBXPhonebook", "Phonebook entry excluded -> " + item.m_strName + " (Ref Id " + item.m_lRefID.ToString() + " / Entity ID " + item.m_EntityID.m_iEntityID.ToString() + " / Site " + item.m_EntityID.m_iSiteID.ToString() + ")");
          }
          else
          {
            log.TraceVerbose("BuildPBXPhonebook", "Phonebook entry hidden -> " + item.m_strName + " (Ref Id " + item.m_lRefID.ToString() + " / Entity ID " + item.m_EntityID.m_iEntityID.ToString() + " / Site " + item.m_EntityID.m_iSiteID.ToString() + ")");
          }
        }

        // Get state
        foreach (TPBXPhonebookStatusEntry2 pse in cdsLib.m_PbStatusEntryData)
        {
          // Presence state applies only to user entries; a status for an unknown or excluded user
          // is skipped.
          retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pse.m_EntityID.m_iEntityID, pse.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
          if (retRefId < 0)
          {
            log.TraceVerbose("BuildPBXPhonebook", "State skipped (Entity ID " + pse.m_EntityID.m_iEntityID.ToString() + " / Site " + pse.m_EntityID.m_iSiteID.ToString() + ")");
          }
          else
          {
            Phonebook.Data[retRefId].StateId = ResolveState(pse.m_eStatus);
          }
        }

        // Process internal number
        foreach (TPBXPhonebookInternalNumberData pin in cdsLib.m_PbInternalNumberData)
        {
          // The owner is looked up with the number's own qualified entity type, mapped by
          // GetConvertedEntityType; unmapped types fall back to GlobalPhonebookEntry.
          retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pin.m_EntityID.m_iEntityID, pin.m_EntityID.m_iSiteID, GetConvertedEntityType(pin.m_EntityID.m_eQualifiedEntityType));
          if (retRefId > -1)
          {
            // Hidden numbers are only traced and not recorded as excluded, so an update that
            // unhides them goes down the add path.
            if (pin.m_bHide == false)
            {
              Phonebook.Data[retRefId].AddInternalNumber(pin.m_lRefID, pin.m_iInternalNumberId, pin.m_strNumber);
            }
            else
            {
              log.TraceVerbose("BuildPBXPhonebook", "Internal Number hidden -> " + pin.m_strNumber + " (Ref Id " + pin.m_lRefID.ToString() + " / Entity ID " + pin.m_EntityID.m_iEntityID.ToString() + " / Site " + pin.m_EntityID.m_iSiteID.ToString() + ")");
            }
          }
          else
          {
            // A number without a known owner is excluded for good, so later updates to it are
            // ignored.
            excludedEntries.Add(pin.m_lRefID);
            log.TraceVerbose("BuildPBXPhonebook", "Internal Number skipped -> " + pin.m_strNumber + " (Ref Id " + pin.m_lRefID.ToString() + " / Entity ID " + pin.m_EntityID.m_iEntityID.ToString() + " / Site " + pin.m_EntityID.m_iSiteID.ToString() + ")");
          }
        }

        // Process public number
        foreach (TPBXPhonebookPublicNumberData ppn in cdsLib.m_PbPublicNumberData)
        {
          // Public numbers are processed after internal numbers; AddPublicNumber is given the
          // internal number id alongside the public number's ref id.
          retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(ppn.m_EntityID.m_iEntityID, ppn.m_EntityID.m_iSiteID, GetConvertedEntityType(ppn.m_EntityID.m_eQualifiedEntityType));
          if (retRefId > -1)
          {
            if (ppn.m_bHide == false)
            {
              Phonebook.Data[retRefId].AddPublicNumber(ppn.m_lRefID, ppn.m_iInternalNumberId, ppn.m_strNumber);
            }
            else
            {
              log.TraceVerbose("BuildPBXPhonebook", "Public Number hidden -> " + ppn.m_strNumber + " (Ref Id " + ppn.m_lRefID.ToString() + " / Entity ID " + ppn.m_EntityID.m_iEntityID.ToString() + " / Site " + ppn.m_EntityID.m_iSiteID.ToString() + ")");
            }
          }
          else
          {
            excludedEntries.Add(ppn.m_lRefID);
            log.TraceVerbose("BuildPBXPhonebook", "Public Number skipped -> " + ppn.m_strNumber + " (Ref Id " + ppn.m_lRefID.ToString() + " / Entity ID " + ppn.m_EntityID.m_iEntityID.ToString() + " / Site " + ppn.m_EntityID.m_iSiteID.ToString() + ")");
          }
        }

        // Process external number
        foreach (TPBXPhonebookExternalNumberData pen in cdsLib.m_PbExternalNumberData)
        {
          // Numbers that neither start with "+" nor contain "@" are ExternalInternal. For example
          // "0123" is handled here, while "+4412" and "name@host" are left for the next pass.
          if (pen.m_strNumber.StartsWith("+") == false && pen.m_strNumber.Contains("@") == false) // <- ExternalInternal Numbers
          {
            retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID, GetConvertedEntityType(pen.m_EntityID.m_eQualifiedEntityType));
            if (retRefId < 0)
            {
              excludedEntries.Add(pen.m_lRefID);
              log.TraceVerbose("BuildPBXPhonebook", "ExternalInternal Number skipped '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
            }
            else if (pen.m_bHide == true)
            {
              log.TraceVerbose("BuildPBXPhonebook", "ExternalInternal Number hidden '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
            }
            else
            {
              // The entity id, not the ref id of an internal number, is passed as the second
              // argument for external numbers.
              Phonebook.Data[retRefId].AddExternalNumber(pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_strNumber, PBXPhonebook.NumberType.ExternalInternal);
            }
          }
        }

        // Process external public number
        foreach (TPBXPhonebookExternalNumberData pen in cdsLib.m_PbExternalNumberData)
        {
          // This second pass over the same collection runs after every ExternalInternal number has
          // been attached, so the owner already holds them when a public number is placed.
          if (pen.m_strNumber.StartsWith("+") || pen.m_strNumber.Contains("@")) // <- ExternalPublic (+44xxx) or UnassignedExternalPublic (name@domain)
          {
            retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID, GetConvertedEntityType(pen.m_EntityID.m_eQualifiedEntityType));
            if (retRefId < 0)
            {
              excludedEntries.Add(pen.m_lRefID);
              log.TraceVerbose("BuildPBXPhonebook", "ExternalPublic Number skipped '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
            }
            else if (pen.m_bHide == true)
            {
              log.TraceVerbose("BuildPBXPhonebook", "ExternalPublic Number hidden '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
            }
            else
            {
              // When AddExternalNumber reports false, the number is not dropped but kept in the
              // owner's unassigned list, which also counts toward the has-number check.
              if (Phonebook.Data[retRefId].AddExternalNumber(pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_strNumber, PBXPhonebook.NumberType.ExternalPublic) == true)
              {
                log.TraceVerbose("BuildPBXPhonebook", "ExternalPublic Number added '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
              }
              else
              {
                Phonebook.Data[retRefId].AddUnassignedExternalPublicNumber(pen.m_lRefID, pen.m_strNumber);
                log.TraceVerbose("BuildPBXPhonebook", "UnassignedExternalPublicNumber Number added '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
              }
            }
          }
        }

        // Get rich state
        foreach (TPBXPhonebookRichStatusEntry rse in cdsLib.m_PbRichStatusEntryData)
        {
          // Rich status, like plain state, is applied only to user entries.
          retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(rse.m_EntityID.m_iEntityID, rse.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
          if (retRefId < 0)
            log.TraceVerbose("BuildPBXPhonebook", "RichStatus skipped (Entity ID {0} / Site {1}", rse.m_EntityID.m_iEntityID, rse.m_EntityID.m_iSiteID);
          else
          { 
            // Process properties
            Phonebook.Data[retRefId].FreeText = rse.m_sAwayText;
            // Forwarding flags are always copied; only the forwarding number depends on
            // ShowUserFwdNumber and is blanked when that setting is off.
            Phonebook.Data[retRefId].IsForwardingEnabled = rse.m_bUnconditionalForwarding;
            Phonebook.Data[retRefId].IsForwardingToVoicemail = rse.m_bUnconditionalForwardingToVoiceMail;

            if (generalData.ShowUserFwdNumber)
              Phonebook.Data[retRefId].ForwardingNumber = rse.m_sForwardingNumber;
            else
              Phonebook.Data[retRefId].ForwardingNumber = string.Empty;
          }
        }

        // Sorting runs after all entries and numbers are in place.
        Phonebook.Data.Sort();
        // Storing the server timestamp here is what lets the next load ask only for changes since
        // this build.
        Phonebook.ServerProcessRef = cdsLib.m_PbServerProcessRef;
        Phonebook.ServerTimeStamp = cdsLib.m_PbServerTimeStamp;

        log.TraceVerbose("BuildPBXPhonebook", Phonebook.GetPBXPhonebookTraceText());
        log.TraceInfo("BuildPBXPhonebook", "Process complete!");

        return true;
      }
      catch (Exception e)
      {
        log.TraceException(e, true);
      }
      return false;
    }

    /// <summary>
    /// Applies one change set to the existing phonebook: deletions first, then owners (users,
    /// groups, global entries), then internal, public and external numbers, then state and rich
    /// state. It returns false when CDS reports no change or when an exception occurs. A true
    /// result makes LoadPBXPhonebook rebuild states and the checksum.
    /// </summary>
    private bool UpdatePBXPhonebook()
    {
      long retRefId = -1;
      bool bSorting = false;
      long retRefIdNumber = -1;
      PBXPhonebook.NumberType retNumberType = PBXPhonebook.NumberType.Unknown;

      log.TraceInfo("UpdatePBXPhonebook", "Checking for updates...");

      try
      {
        // With no change reported, nothing is touched, including the stored server timestamp.
        if (cdsLib.HasPBXPhonebookChanged() == false)
        {
          log.TraceInfo("UpdatePBXPhonebook", "No Updates found!");
          return false;
        }

        log.TraceVerbose("UpdatePBXPhonebook", cdsLib.GetPBXPhonebookTraceText());

        #region deleted entries
        // Deletions run before additions, so a ref id that is deleted and re-sent in the same
        // change set ends up present.
        foreach (long delEntryRefId in cdsLib.m_PbDeletedEntries)
        {
          // Ref ids already deleted or excluded are ignored; the check also keeps excluded numbers
          // from being looked up.
          if (deletedEntries.Contains(delEntryRefId) == false && excludedEntries.Contains(delEntryRefId) == false)
          {
            // deleted main phonebook entries (user, group, ...)
            if (Phonebook.Data.ContainsKey(delEntryRefId))
            {
              log.TraceInfo("UpdatePBXPhonebook", "{0} removed '{1}' (E{2} / S{3})", GetEntityTypeName(Phonebook.Data[delEntryRefId].Type), Phonebook.Data[delEntryRefId].Name, Phonebook.Data[delEntryRefId].EntityID, Phonebook.Data[delEntryRefId].SiteId);
              Phonebook.Data.Remove(delEntryRefId);
            }
            // deleted numbers...
            else if (Phonebook.GetKeysByNumberRefId(delEntryRefId, out retRefId, out retRefIdNumber, out retNumberType))
            {
              // Returning here skips deletedEntries.Add, so the same unidentified ref id is looked
              // up again if a later change set repeats it.
              if (retRefId == -1 || retNumberType == PBXPhonebook.NumberType.Unknown)
              {
                log.TraceWarning("UpdatePBXPhonebook", "Unidentified entry cannot be deleted (RefId {0})", delEntryRefId);
                continue;
              }
              else if (retNumberType == PBXPhonebook.NumberType.Internal)
              {
                // Internal and ExternalInternal numbers are keyed by their own ref id in the
                // owner's Numbers.
                log.TraceInfo("UpdatePBXPhonebook", "Internal Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[retRefId].Numbers[delEntryRefId].InternalNumber, Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].EntityID, Phonebook.Data[retRefId].SiteId);
                Phonebook.Data[retRefId].Numbers.Remove(delEntryRefId);
              }
              else if (retNumberType == PBXPhonebook.NumberType.ExternalInternal)
              {
                log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[retRefId].Numbers[delEntryRefId].InternalNumber, Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].EntityID, Phonebook.Data[retRefId].SiteId);
                Phonebook.Data[retRefId].Numbers.Remove(delEntryRefId);
              }
              else if (retNumberType == PBXPhonebook.NumberType.Public)
              {
                // Public and ExternalPublic numbers sit under the internal number identified by
                // retRefIdNumber, keyed by their own ref id.
                log.TraceInfo("UpdatePBXPhonebook", "Public Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers[delEntryRefId], Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].EntityID, Phonebook.Data[retRefId].SiteId);
                Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers.Remove(delEntryRefId);
              }
              else if (retNumberType == PBXPhonebook.NumberType.ExternalPublic)
              {
                log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers[delEntryRefId], Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].EntityID, Phonebook.Data[retRefId].SiteId);
                Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers.Remove(delEntryRefId);
              }
              else if (retNumberType == PBXPhonebook.NumberType.UnassignedExternalPublic)
              {
                log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublic Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[retRefId].UnassignedExternalPublicNumbers[delEntryRefId], Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].EntityID, Phonebook.Data[retRefId].SiteId);
                Phonebook.Data[retRefId].RemoveUnassignedExternalPublicNumber(delEntryRefId);
              }

            }
            // Recorded whether or not anything matched, so a deletion for an unknown ref id is not
            // looked up again.
            deletedEntries.Add(delEntryRefId);
          }
        }
        #endregion deleted entries


        // User
        foreach (TPBXPhonebookUserData item in cdsLib.m_PbUserData)
        {
          // A ref id not yet in the phonebook is treated as new and goes through the same
          // exclusion and construction steps as in BuildPBXPhonebook.
          if (!Phonebook.Data.ContainsKey(item.m_lRefID))
          {
            if (isExclusion(item.m_strName) == false)
            {
              // Processing properties...
              pbxPhonebookEntry = new PBXPhonebookEntry();
              pbxPhonebookEntry.Id = item.m_EntityID.m_iEntityID;
              if (generalData.UseFiltersForPBXPhonebook)
                pbxPhonebookEntry.Name = Common.applyNameFilter(item.m_strName);
              else
                pbxPhonebookEntry.Name = item.m_strName;
              pbxPhonebookEntry.Name = pbxPhonebookEntry.Name;
              pbxPhonebookEntry.MailAddress = item.m_strEmail;
              pbxPhonebookEntry.SiteId = item.m_EntityID.m_iSiteID;
              pbxPhonebookEntry.RefId = item.m_lRefID;
              pbxPhonebookEntry.EntityID = item.m_EntityID.m_iEntityID;
              pbxPhonebookEntry.Type = 1; // User
              pbxPhonebookEntry.Timestamp = item.m_lTimeStamp;

              if (generalData.ShowDescriptions)
              {
                if (item.m_strDescription.Length > maxDescriptionLength)
                  pbxPhonebookEntry.Description = item.m_strDescription.Substring(0, 67) + "...";
                else
                  pbxPhonebookEntry.Description = item.m_strDescription;

                pbxPhonebookEntry.Description = pbxPhonebookEntry.Description;
              }
              else
                pbxPhonebookEntry.Description = string.Empty;

              // Add phonebook entry
              Phonebook.Data.Add(item.m_lRefID, pbxPhonebookEntry);
              // Sorting is requested only when an entry is added; renames of existing entries
              // leave the order as it was.
              bSorting = true;
              log.TraceInfo("UpdatePBXPhonebook", "User added -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
            else
            {
              excludedEntries.Add(item.m_lRefID);
              log.TraceInfo("UpdatePBXPhonebook", "User excluded -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
          }
          else
          {
            // For an existing user only the name and mail change; description, site and type keep
            // their built values. A null name leaves the old name in place.
            if (item.m_strName != null)
            {  
              if (generalData.UseFiltersForPBXPhonebook)
                Phonebook.Data[item.m_lRefID].Name = Common.applyNameFilter(item.m_strName);
              else
                Phonebook.Data[item.m_lRefID].Name = item.m_strName;
              Phonebook.Data[item.m_lRefID].Name = Phonebook.Data[item.m_lRefID].Name;
            }
            // A null mail address is stored as an empty string, which keeps the checksum's
            // MailAddress.Length call valid.
            if (item.m_strEmail != null)
            {
              Phonebook.Data[item.m_lRefID].MailAddress = item.m_strEmail;
            }
            else
            {
              Phonebook.Data[item.m_lRefID].MailAddress = "";
            }
            log.TraceInfo("UpdatePBXPhonebook", "User updated -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
          }
        }

        // Group
        foreach (TPBXPhonebookGroupData item in cdsLib.m_PbGroupData)
        {
          // Groups follow the user rules, except that an existing group is only renamed, and only
          // when a name is sent.
          if (!Phonebook.Data.ContainsKey(item.m_lRefID))
          {
            if (isExclusion(item.m_strName) == false)
            {
              // Processing properties...
              pbxPhonebookEntry = new PBXPhonebookEntry();
              pbxPhonebookEntry.Id = item.m_EntityID.m_iEntityID;
              if (generalData.UseFiltersForPBXPhonebook)
                pbxPhonebookEntry.Name = Common.applyNameFilter(item.m_strName);
              else
                pbxPhonebookEntry.Name = item.m_strName;
              pbxPhonebookEntry.Name = pbxPhonebookEntry.Name;
              pbxPhonebookEntry.SiteId = item.m_EntityID.m_iSiteID;
              pbxPhonebookEntry.RefId = item.m_lRefID;
              pbxPhonebookEntry.EntityID = item.m_EntityID.m_iEntityID;
              pbxPhonebookEntry.Type = 2; // Group
              pbxPhonebookEntry.Timestamp = item.m_lTimeStamp;

              if (generalData.ShowDescriptions)
              {
                if (item.m_strDescription.Length > maxDescriptionLength)
                  pbxPhonebookEntry.Description = item.m_strDescription.Substring(0, 67) + "...";
                else
                  pbxPhonebookEntry.Description = item.m_strDescription;

                pbxPhonebookEntry.Description = pbxPhonebookEntry.Description;
              }
              else
                pbxPhonebookEntry.Description = string.Empty;

              // Add phonebook entry
              Phonebook.Data.Add(item.m_lRefID, pbxPhonebookEntry);
              bSorting = true;
              log.TraceInfo("UpdatePBXPhonebook", "Group added -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
            else
            {
              excludedEntries.Add(item.m_lRefID);
              log.TraceInfo("UpdatePBXPhonebook", "Group excluded -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
          }
          else
          {
            if (item.m_strName != null)
            {
              if (generalData.UseFiltersForPBXPhonebook)
                Phonebook.Data[item.m_lRefID].Name = Common.applyNameFilter(item.m_strName);
              else
                Phonebook.Data[item.m_lRefID].Name = item.m_strName;
              Phonebook.Data[item.m_lRefID].Name = Phonebook.Data[item.m_lRefID].Name;
              log.TraceInfo("UpdatePBXPhonebook", "Group updated -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
          }
        }

        // Phonebook entry
        foreach (TPBXEditablePhonebookEntryData item in cdsLib.m_PbEditablePhonebookEntryData)
        {
          // Global entries follow the same add-or-update split, with the hide flag also handled
          // for entries already present.
          if (!Phonebook.Data.ContainsKey(item.m_lRefID))
          {
            // As in the build, a hidden new entry is neither added nor excluded, so it can appear
            // once it is unhidden.
            if (item.m_bHide == false && isExclusion(item.m_strName) == false)
            {
              // Processing properties...
              pbxPhonebookEntry = new PBXPhonebookEntry();
              if (generalData.UseFiltersForPBXPhonebook)
                pbxPhonebookEntry.Name = Common.applyNameFilter(item.m_strName);
              else
                pbxPhonebookEntry.Name = item.m_strName;
              pbxPhonebookEntry.Name = pbxPhonebookEntry.Name;
              pbxPhonebookEntry.SiteId = item.m_EntityID.m_iSiteID;
              pbxPhonebookEntry.RefId = item.m_lRefID;
              pbxPhonebookEntry.EntityID = item.m_EntityID.m_iEntityID;
              pbxPhonebookEntry.Type = 0; // Global phonebook entry
              pbxPhonebookEntry.Timestamp = item.m_lTimeStamp;
              pbxPhonebookEntry.PhonebookNumber = item.m_strDialNumber;

              if (generalData.ShowDescriptions)
              {
                if (item.m_strDescription.Length > maxDescriptionLength)
                  pbxPhonebookEntry.Description = item.m_strDescription.Substring(0, 67) + "...";
                else
                  pbxPhonebookEntry.Description = item.m_strDescription;

                pbxPhonebookEntry.Description = pbxPhonebookEntry.Description;
              }
              else
                pbxPhonebookEntry.Description = string.Empty;

              // Add phonebook entry
              Phonebook.Data.Add(item.m_lRefID, pbxPhonebookEntry);
              bSorting = true;
              log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry added -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
            else if (item.m_bHide == false)
            {
              excludedEntries.Add(item.m_lRefID);
              log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry excluded -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
            else
            {
              log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry hidden -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
          }
          else
          {
            if (item.m_bHide)
            {
              log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry now hidden ({0} / Ref {1} / S {2})", item.m_strName, item.m_lRefID, item.m_EntityID.m_iSiteID);
              // An existing entry that becomes hidden is removed outright; its ref id is not added
              // to deletedEntries or excludedEntries.
              Phonebook.Data.Remove(item.m_lRefID);
            }
            else
            {
              if (item.m_strName != null)
              {
                if (generalData.UseFiltersForPBXPhonebook)
                  Phonebook.Data[item.m_lRefID].Name = Common.applyNameFilter(item.m_strName);
                else
                  Phonebook.Data[item.m_lRefID].Name = item.m_strName;
                Phonebook.Data[item.m_lRefID].Name = Phonebook.Data[item.m_lRefID].Name;
              }
          
              // A null dial number is stored as empty. If the entry has no other numbers, the next
              // state rebuild then drops it from the phonebook.
              if (item.m_strDialNumber != null) 
                Phonebook.Data[item.m_lRefID].PhonebookNumber = item.m_strDialNumber;
              else
                Phonebook.Data[item.m_lRefID].PhonebookNumber = string.Empty;
              
              log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry updated -> " + item.m_strName + " -> R " + item.m_lRefID.ToString() + " / E " + item.m_EntityID.m_iEntityID.ToString() + " / S " + item.m_EntityID.m_iSiteID.ToString());
            }
          }
        }

        // Process internal numbers
        foreach (TPBXPhonebookInternalNumberData pin in cdsLib.m_PbInternalNumberData)
        {
          // Numbers excluded earlier, because no owner was found, are never reconsidered, even if
          // the owner appears later.
          if (excludedEntries.Contains(pin.m_lRefID))
            continue;
          
          // Number already in list
          if (Phonebook.GetKeysByInternalNumberRefId(pin.m_lRefID, out retRefId))
          {
            // A known number that becomes hidden is removed from its owner; a visible one only has
            // its text replaced.
            if (pin.m_bHide == true)
            {
              log.TraceInfo("UpdatePBXPhonebook", "Internal Number now hidden ({0} / Ref {1} / S {2})", pin.m_strNumber, pin.m_lRefID, pin.m_EntityID.m_iSiteID);
              Phonebook.Data[retRefId].Numbers.Remove(pin.m_lRefID);
            }
            else
            {
              Phonebook.Data[retRefId].Numbers[pin.m_lRefID].InternalNumber = pin.m_strNumber;
              log.TraceInfo("UpdatePBXPhonebook", "Internal Number updated -> " + pin.m_strNumber + " -> R " + pin.m_lRefID.ToString() + " / E " + pin.m_EntityID.m_iEntityID.ToString() + " / S " + pin.m_EntityID.m_iSiteID.ToString());
            }
          }
          else
          {
            // A new number is attached through the same owner lookup the build uses; a hidden one
            // is only traced so that it can still be added later.
            retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pin.m_EntityID.m_iEntityID, pin.m_EntityID.m_iSiteID, GetConvertedEntityType(pin.m_EntityID.m_eQualifiedEntityType));
            if (retRefId > -1)
            {
              if (pin.m_bHide == true)
                log.TraceInfo("UpdatePBXPhonebook", "Internal Number hidden ({0} / Ref {1} / S {2})", pin.m_strNumber, pin.m_lRefID, pin.m_EntityID.m_iSiteID);
              else
              {
                Phonebook.Data[retRefId].AddInternalNumber(pin.m_lRefID, pin.m_iInternalNumberId, pin.m_strNumber);
                log.TraceInfo("UpdatePBXPhonebook", "Internal Number added -> " + pin.m_strNumber + " -> R " + pin.m_lRefID.ToString() + " / E " + pin.m_EntityID.m_iEntityID.ToString() + " / S " + pin.m_EntityID.m_iSiteID.ToString());
              }
            }
            else
            {
              // Excluding the ref id here means later change sets for this number are skipped at
              // the top of the loop.
              excludedEntries.Add(pin.m_lRefID);
              log.TraceVerbose("UpdatePBXPhonebook", "Internal Number skipped -> " + pin.m_strNumber + " -> R " + pin.m_lRefID.ToString() + " / E " + pin.m_EntityID.m_iEntityID.ToString() + " / S " + pin.m_EntityID.m_iSiteID.ToString());
            }
          }
        }

        // Process public numbers
        foreach (TPBXPhonebookPublicNumberData pin in cdsLib.m_PbPublicNumberData)
        {
          if (excludedEntries.Contains(pin.m_lRefID))
            continue;

          // Number already in list
          if (Phonebook.GetKeysByPublicNumberRefId(pin.m_lRefID, out retRefId, out retRefIdNumber))
          {
            // Known public numbers are found through both owner and internal-number keys, which
            // are needed to reach the PublicNumbers map.
            if (pin.m_bHide == true)
            {
              log.TraceInfo("UpdatePBXPhonebook", "Public Number now hidden ({0} / Ref {1} / S {2})", pin.m_strNumber, pin.m_lRefID, pin.m_EntityID.m_iSiteID);
              Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers.Remove(pin.m_lRefID);
            }
            else
            {
              // An indexer assignment replaces the stored text under the same ref id.
              Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers[pin.m_lRefID] = pin.m_strNumber;
              log.TraceInfo("UpdatePBXPhonebook", "Public Number updated -> " + pin.m_strNumber + " -> R " + pin.m_lRefID.ToString() + " / E " + pin.m_EntityID.m_iEntityID.ToString() + " / S " + pin.m_EntityID.m_iSiteID.ToString());
            }
          }
          else
          {
            // A new public number needs an existing owner; a hidden one is only traced.
            retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pin.m_EntityID.m_iEntityID, pin.m_EntityID.m_iSiteID, GetConvertedEntityType(pin.m_EntityID.m_eQualifiedEntityType));
            if (retRefId > -1)
            {
              if (pin.m_bHide == true)
                log.TraceInfo("UpdatePBXPhonebook", "Public Number is hidden ({0} / Ref {1} / Site {2})", pin.m_strNumber, pin.m_lRefID, pin.m_EntityID.m_iSiteID); // <- Just for statistic, nothing happens!
              else
              {
                Phonebook.Data[retRefId].AddPublicNumber(pin.m_lRefID, pin.m_iInternalNumberId, pin.m_strNumber);
                log.TraceInfo("UpdatePBXPhonebook", "Public Number added ({0} / Ref {1} / Site {2})", pin.m_strNumber, pin.m_lRefID, pin.m_EntityID.m_iSiteID);
              }
            }
            else
            {
              // Public numbers without an owner are excluded just like internal ones.
              excludedEntries.Add(pin.m_lRefID);
              log.TraceVerbose("UpdatePBXPhonebook", "Public Number skipped ({0} / Ref {1} / Site {2})", pin.m_strNumber, pin.m_lRefID, pin.m_EntityID.m_iSiteID);
            }
          }
        }

        // Process external numbers
        foreach (TPBXPhonebookExternalNumberData pen in cdsLib.m_PbExternalNumberData)
        {
          // External numbers that are already known keep their stored type; the text is not
          // reclassified on update.
          if (excludedEntries.Contains(pen.m_lRefID))
            continue;

          // Number already in list
          if (Phonebook.GetKeysByNumberRefId(pen.m_lRefID, out retRefId, out retRefIdNumber, out retNumberType))
          {
            // Hiding removes the number from the map that matches its recorded type. An
            // ExternalInternal number lives in Numbers, the public kinds under an internal number
            // or in the unassigned list.
            if (pen.m_bHide == true)
            {
              // A known number whose type is none of these three is neither removed nor updated by
              // this block.
              if (retNumberType == PBXPhonebook.NumberType.ExternalInternal)
              {
                log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number now hidden '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
                Phonebook.Data[retRefId].Numbers.Remove(pen.m_lRefID);
              }
              else if (retNumberType == PBXPhonebook.NumberType.ExternalPublic)
              {
                log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number now hidden '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
                Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers.Remove(pen.m_lRefID);
              }
              else if (retNumberType == PBXPhonebook.NumberType.UnassignedExternalPublic)
              {
                log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublic Number now hidden '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
                Phonebook.Data[retRefId].RemoveUnassignedExternalPublicNumber(pen.m_lRefID);
              }
            }
            else if (retNumberType == PBXPhonebook.NumberType.ExternalInternal)
            {
              log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number updated '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
              Phonebook.Data[retRefId].Numbers[pen.m_lRefID].InternalNumber = pen.m_strNumber;
            }
            else if (retNumberType == PBXPhonebook.NumberType.ExternalPublic)
            {
              log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number updated '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
              Phonebook.Data[retRefId].Numbers[retRefIdNumber].PublicNumbers[pen.m_lRefID] = pen.m_strNumber;
            }
            else if (retNumberType == PBXPhonebook.NumberType.UnassignedExternalPublic)
            {
              log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublic Number updated '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
              Phonebook.Data[retRefId].UpdateUnassignedExternalPublicNumber(pen.m_lRefID, pen.m_strNumber);
            }
          }
          else
          {
            // New external numbers are classified by text exactly as in BuildPBXPhonebook: a
            // leading "+" or any "@" means public, anything else ExternalInternal.
            retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID, GetConvertedEntityType(pen.m_EntityID.m_eQualifiedEntityType));
            if (retRefId > -1)
            {
              if (pen.m_bHide == false)
              {
                // ExternalPublic or ExternalInternal Number
                if (pen.m_strNumber.StartsWith("+") || pen.m_strNumber.Contains("@")) // <- ExternalPublic (+44xxx) or UnassignedExternalPublic (name@domain)
                {
                  // When AddExternalNumber rejects a public number, the number falls back to the
                  // owner's unassigned list.
                  if (Phonebook.Data[retRefId].AddExternalNumber(pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_strNumber, PBXPhonebook.NumberType.ExternalPublic))
                  {
                    log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number added '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
                  }
                  else
                  {
                    Phonebook.Data[retRefId].AddUnassignedExternalPublicNumber(pen.m_lRefID, pen.m_strNumber);
                    log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublicNumber Number added '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
                  }
                }
                else // <- ExternalInternal Number
                {
                  Phonebook.Data[retRefId].AddExternalNumber(pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_strNumber, PBXPhonebook.NumberType.ExternalInternal);
                  log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number added '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
                }
              }
              else
              {
                log.TraceVerbose("UpdatePBXPhonebook", "External Number hidden '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
              }
            }
            else
            {
              // External numbers without an owner are excluded permanently, like internal and
              // public ones.
              excludedEntries.Add(pen.m_lRefID);
              log.TraceVerbose("UpdatePBXPhonebook", "External Number skipped '{0}' (R{1} / E{2} / S{3})", pen.m_strNumber, pen.m_lRefID, pen.m_EntityID.m_iEntityID, pen.m_EntityID.m_iSiteID);
            }
          }

        }


        // Get state
        foreach (TPBXPhonebookStatusEntry2 pse in cdsLib.m_PbStatusEntryData)
        {
          // State is applied only to user entries. A state for an unknown user is logged as a
          // warning here, where the build only traces it.
          retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(pse.m_EntityID.m_iEntityID, pse.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
          if (retRefId > -1)
          {
            // ResolveState maps the CDS status to the numeric StateId stored in the phonebook and
            // copied into the state list.
            Phonebook.Data[retRefId].StateId = ResolveState(pse.m_eStatus);
            log.TraceInfo("UpdatePBXPhonebook", "State -> '{0}' (St {1} / E {2} / S {3})", Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].StateId, Phonebook.Data[retRefId].Id, Phonebook.Data[retRefId].SiteId);
          }
          else
            log.TraceWarning("UpdatePBXPhonebook", "State could not be assigned -> E " + pse.m_EntityID.m_iEntityID.ToString() + " / S " + pse.m_EntityID.m_iSiteID.ToString());
        }

        // Get rich state
        foreach (TPBXPhonebookRichStatusEntry rse in cdsLib.m_PbRichStatusEntryData)
        {
          // Rich status is applied only to user entries; the forwarding number is blanked unless
          // ShowUserFwdNumber is set.
          retRefId = Phonebook.GetRefIdByEntityIdAndSiteId(rse.m_EntityID.m_iEntityID, rse.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
          if (retRefId > -1)
          {
            // Process properties
            Phonebook.Data[retRefId].FreeText = rse.m_sAwayText;
            Phonebook.Data[retRefId].IsForwardingEnabled = rse.m_bUnconditionalForwarding;
            Phonebook.Data[retRefId].IsForwardingToVoicemail = rse.m_bUnconditionalForwardingToVoiceMail;

            if (generalData.ShowUserFwdNumber)
              Phonebook.Data[retRefId].ForwardingNumber = rse.m_sForwardingNumber;
            else
              Phonebook.Data[retRefId].ForwardingNumber = string.Empty;

            log.TraceInfo("UpdatePBXPhonebook", "RichStatus -> '{0}' (St {1} / E {2} / S {3})", Phonebook.Data[retRefId].Name, Phonebook.Data[retRefId].StateId, Phonebook.Data[retRefId].Id, Phonebook.Data[retRefId].SiteId);
          }
          else
            log.TraceWarning("UpdatePBXPhonebook", "RichStatus could not be assigned -> E {0} / S {1}", rse.m_EntityID.m_iEntityID, rse.m_EntityID.m_iSiteID);

        }

        // Sorting PBXPhonebook List
        if (bSorting)
        {
          // Skipped when the change set only updated or removed entries.
          Phonebook.Data.Sort();
        }
        // The timestamp is advanced only on this success path; an exception above keeps the old
        // one, so the same changes are requested again.
        Phonebook.ServerProcessRef = cdsLib.m_PbServerProcessRef;
        Phonebook.ServerTimeStamp = cdsLib.m_PbServerTimeStamp;

        log.TraceInfo("UpdatePBXPhonebook", "Process completed successfully!");
        return true;
      }
      catch (Exception e)
      {
        log.TraceException(e, true);
      }
      return false;
    }

    /// <summary>
    /// Passes straight through to CDSlib, so it needs InitialiseWorker to have created cdsLib
    /// first.
    /// </summary>
    public int GetPhonebookSiteId(Guid uniqueSiteId)
    {
      return this.cdsLib.GetLocalSiteIdByUniqueSiteId(uniqueSiteId);
    }

    /// <summary>
    /// Maps each status to a fixed code: Available to 2, DND to 0, Busy to 1, PhoneUnavailable to
    /// 3, Noop to 4, Unknown to 5; any other value yields -1.
    /// </summary>
    public int ResolveState(PhonebookStatus state)
    {
      switch (state)
      {
        case PhonebookStatus.Available:
          return 2;
        case PhonebookStatus.DND:
          return 0;
        case PhonebookStatus.Busy:
          return 1;
        case PhonebookStatus.PhoneUnavailable:
          return 3;
        case PhonebookStatus.Noop:
          return 4;
        case PhonebookStatus.Unknown:
          return 5;
        default:
          return -1;
      }
    }

    /// <summary>
    /// Translates the CDS entity type into the phonebook's own enum for owner lookups. Any unlisted
    /// value is treated as a global phonebook entry.
    /// </summary>
    public PBXPhonebook.EntityType GetConvertedEntityType(QualilifiedEntityType type)
    {
      switch (type)
      {
        case QualilifiedEntityType.GlobalPhonebookEntry:
          return PBXPhonebook.EntityType.GlobalPhonebookEntry;
        case QualilifiedEntityType.User:
          return PBXPhonebook.EntityType.User;
        case QualilifiedEntityType.Group:
          return PBXPhonebook.EntityType.Group;
        case QualilifiedEntityType.PersonalPhonebookEntry:
          return PBXPhonebook.EntityType.PersonalPhonebookEntry;
        case QualilifiedEntityType.Site:
          return PBXPhonebook.EntityType.Site;
        default:
          return PBXPhonebook.EntityType.GlobalPhonebookEntry;
      }
    }

    /// <summary>
    /// Names for the numeric Type values stored on entries, used in deletion traces. Codes outside
    /// 0 to 4 give "Unknown Entry".
    /// </summary>
    public string GetEntityTypeName(int id)
    {
      switch (id)
      {
        case 0:
          return "Global Phonebook Entry";
        case 1:
          return "User";
        case 2:
          return "Group";
        case 3:
          return "Personal Phonebook Entry";
        case 4:
          return "Site";
        default:
          return "Unknown Entry";
      }
    }

    /// <summary>
    /// Applies the configured exclusion rows to a raw name. The first matching row returns true,
    /// and no rows or exclusions switched off returns false.
    /// </summary>
    private bool isExclusion(string name)
    {
      // No exclusions found
      if (generalData.UseExclusions == false)
        return false;

      foreach (Settings.ExclusionsRow item in exclusionsData)
      {
        // A row ending in "#" is a wildcard: it matches any name containing the rest of the value,
        // so "Test#" excludes "My Test Room".
        if (item.Value.EndsWith("#"))
        { // Wildcard
          // Replace strips every "#", not only the trailing one, so "a#b#" searches for "ab".
          if (name.Contains(item.Value.Replace("#", "")))
            return true;
        }
        else // Explicit filter
        {
          // Other rows must equal the name exactly, using case-sensitive ordinal comparison, so
          // "test" does not exclude "Test".
          if (name == item.Value)
            return true;
        }
      }
      // Reached when no row matched; the name stays in the phonebook.
      return false;
    }
  }
}
