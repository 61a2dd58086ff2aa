/*
 * Keeps an in-memory PBX phonebook in step with a configuration data server, driven by one
 * non-repeating System.Timers timer. Initialise reads settings and starts a 2 ms one-shot tick
 * whose handler, InitialiseWorker, connects through CDSlib with timed retries, swaps the timer
 * over to LoadPBXPhonebook and runs the first load at once. Each load fetches either a full data
 * set or a change set, then, under a lock on Phonebook, rebuilds it with BuildPBXPhonebook or
 * patches it with UpdatePBXPhonebook, as _workerState decides. After a build or an applied change
 * it prunes entries without numbers, regenerates PhonebookStates and a checksum, and rearms the
 * timer. Name exclusions and name filters from configuration shape every new entry, while
 * _excludedEntries and _deletedEntries stop the same reference ids from being handled again in
 * later change sets.
 */
using System;

using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Timers;

using IpPbx.WebAccess.DataCollector.Core;

using IpPbx.WebAccess.Contract;
using IpPbx.WebAccess.Tools;
using IpPbx.WebAccess.Tools.Common;

using SWConfigDataClientLib.WSUserPhoneBook;

using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Types;


namespace IpPbx.WebAccess.DataCollector
 {
	/// <summary> The Phonebook worker </summary>
  public class PBXPhonebookWorker
	{
		#region Constants

		/// <summary>
		/// Longest description kept; longer server descriptions are cut to 67 characters followed
		/// by "...", so a 100-character description becomes 67 + 3 = 70 characters, while one of 70
		/// or fewer passes unchanged.
		/// </summary>
		private const int MaxDescriptionLength = 70;

		#endregion

		#region Declarations

		/// <summary>
		/// Trace sink shared by all instances; the switch's default value "2" corresponds to
		/// TraceLevel.Warning, so the verbose change summary in UpdatePBXPhonebook is not built
		/// unless the PbWorker switch is configured higher.
		/// </summary>
		private static STraceInfo _log = new STraceInfo(new System.Diagnostics.TraceSwitch("PbWorker", "PbWorker", "2"), typeof(PBXPhonebookWorker), true);

		/// <summary>
		/// Server connection for _serverId, created anew in InitialiseWorker; BuildPBXPhonebook and
		/// UpdatePBXPhonebook read the Phonebook* result arrays it exposes after the server call
		/// made in LoadPBXPhonebook.
		/// </summary>
		private CDSlib _cdsLib;

		/// <summary>
		/// Login row picked by _serverId in Initialise; in this class its Name is used for trace
		/// messages.
		/// </summary>
		private Settings.LoginsRow _loginData;
		/// <summary>
		/// First General settings row, captured in Initialise; its flags
		/// (UseFiltersForPBXPhonebook, ShowDescriptions, ShowUserFwdNumber, UseExclusions) decide
		/// how each entry is built and filtered.
		/// </summary>
		private Settings.GeneralRow _generalData;

		/// <summary>
		/// Reference ids already handled as deletions; UpdatePBXPhonebook skips any id found here,
		/// so a deletion reported again in a later change set is not applied twice. Initialise
		/// replaces it with an empty list.
		/// </summary>
		private List<Int64> _deletedEntries;
		/// <summary>
		/// Reference ids of entries excluded by name and of numbers that found no owning entry; the
		/// deletion pass and the three number passes of UpdatePBXPhonebook skip ids listed here
		/// without looking them up again.
		/// </summary>
		private List<Int64> _excludedEntries;

		/// <summary>
		/// Scratch reference to the entry being assembled in the current loop iteration; each
		/// iteration creates a new object and adds it to Phonebook.Data, so the field ends up
		/// pointing at the last entry created.
		/// </summary>
		private PBXPhonebookEntry _pbxPhonebookEntry;

		/// <summary>
		/// Kept as a field so the exact delegate attached in Initialise can be detached with -=
		/// once InitialiseWorker has connected.
		/// </summary>
		private ElapsedEventHandler _eventHandlerInit;
		/// <summary>
		/// Handler for every tick after the connection step; attached in InitialiseWorker in place
		/// of the init handler.
		/// </summary>
		private ElapsedEventHandler _eventHandlerLoad;

		/// <summary>
		/// Passed to CDSlib.LoadPBXPhonebook to request a full data set; true at construction and
		/// after a failed load, cleared after the first successful server call so later ticks ask
		/// only for changes.
		/// </summary>
		private Boolean _loadAllPhonebookEntries;

		/// <summary> Server ID for this worker, defining the CC server to connect to </summary>
		private Int32 _serverId;
		/// <summary>
		/// Reload interval: configured in seconds, turned into milliseconds in place by Initialise,
		/// then used as the timer interval.
		/// </summary>
		private Int32 _phonebookReloadTime;

		/// <summary>
		/// Live phonebook keyed by server reference id; replaced in Initialise, locked by
		/// LoadPBXPhonebook while it is built or updated, and queried by GetPhonebookEntry.
		/// </summary>
		public PBXPhonebook Phonebook { get; set; }
		/// <summary>
		/// Compact list of (id, site id, reference id, state) rows derived from Phonebook after
		/// every build or applied change, under its own lock.
		/// </summary>
		public PBXPhonebookStates PhonebookStates { get; set; }
		/// <summary>
		/// Single timer with AutoReset off; each handler run starts it again at its end, so one
		/// tick finishes before the next interval begins.
		/// </summary>
		public System.Timers.Timer PBXPhonebookWorkerTimer { get; set; }
		/// <summary>
		/// Set at the start of each full rebuild, both on the first load and after a reconnect, not
		/// on incremental updates.
		/// </summary>
		public DateTime LastFullPhonebookRetrieval { get; set; }

		/// <summary>
		/// True while Running or Reconnecting, so callers keep using the last built phonebook while
		/// the server is being retried; any other state, such as Unknown or Dead, reports false.
		/// </summary>
		public Boolean IsWorkerReady { get {
			if((_workerState == IpPbxUtilities.WorkerState.Running || _workerState == IpPbxUtilities.WorkerState.Reconnecting)) return true; else return false;
		} }

		/// <summary>
		/// Drives LoadPBXPhonebook: Unknown means the first full build is pending, Reconnecting
		/// means a full rebuild after a failed load, Running means incremental updates; Dead is set
		/// on unexpected failures, after which the load handler does not rearm the timer.
		/// </summary>
		private IpPbxUtilities.WorkerState _workerState = IpPbxUtilities.WorkerState.Unknown;

		#endregion


		/// <summary> The object constructor </summary>
		public PBXPhonebookWorker()
		{
  		// Start with a full-load request and the Unknown state, so the first successful load
  		// builds the whole phonebook instead of applying changes.
  		_loadAllPhonebookEntries = true;
			_workerState = IpPbxUtilities.WorkerState.Unknown;

			// Empty containers make the properties usable before Initialise runs; Initialise
			// replaces both.
			Phonebook = new PBXPhonebook();
			PhonebookStates = new PBXPhonebookStates();
		}


		/// <summary> The object destructor </summary>
		~PBXPhonebookWorker()
		{
			// Runs on finalisation: marks the worker Stopped and drops the two tracking lists.
			_workerState = IpPbxUtilities.WorkerState.Stopped;

			_deletedEntries = null;
			_excludedEntries = null;

			// _loginData is only set by Initialise, so the trace falls back to an empty name for a
			// worker that never initialised.
			_log.Trace("dtor", "PBXPhonebookWorker '{0}' stopped", _loginData != null ? _loginData.Name : String.Empty);
		}


		/// <summary> Initalises the CC server worker </summary>
		public void Initialise()
		{
			try
			{
				// Blocks the caller, polling once a second, for as long as the picture worker
				// reports that it is starting.
				while(Main.UserPictureWorker.IsWorkerStarting) {
					_log.TraceVerbose("Initialise", "PBXPhonebookWorker waiting for PictureWorker...");
					Thread.Sleep(1000);
				}

				// A dead picture worker is only traced as an error; phonebook start-up carries on
				// without it.
				if(Main.UserPictureWorker.IsWorkerDead)
				{
					_log.TraceError("Initialise", "PictureWorker not started. User pictures will not be available!");
				}

				// The server id chooses both the CDS server and the login row, so it is read
				// before _loginData is indexed with it.
				_serverId = Main.ConfigData.GetPBXPhonebookServerId();
				_phonebookReloadTime = Main.ConfigData.Settings.General[0].PBXPhonebookReloadTime;
				_generalData = Main.ConfigData.Settings.General[0];
				_loginData = Main.ConfigData.Settings.Logins[_serverId];

				// Fresh phonebook, state list and tracking lists, so a repeated Initialise starts
				// from empty data rather than mixing in ids from a previous run.
				Phonebook = new PBXPhonebook();
				PhonebookStates = new PBXPhonebookStates();
				_excludedEntries = new List<Int64>();
				_deletedEntries = new List<Int64>();

				// Seconds to milliseconds with a floor of 5 seconds: a setting of 30 becomes 30000
				// ms, while 3 or 0 become 5000 ms.
				if(_phonebookReloadTime >= 5) _phonebookReloadTime = _phonebookReloadTime * 1000; else _phonebookReloadTime = 5000;
				_log.TraceInfo("Initialise", "ReloadTime: {0}", _phonebookReloadTime);

    		// One timer, two handlers: the first tick runs the connection step, every later tick
    		// runs the load.
    		_eventHandlerInit = new ElapsedEventHandler(InitialiseWorker);
    		_eventHandlerLoad = new ElapsedEventHandler(LoadPBXPhonebook);

				// A 2 ms interval with AutoReset off fires InitialiseWorker once, almost at once,
				// on a thread-pool thread, so the blocking connection retries do not hold up the
				// caller of Initialise.
				PBXPhonebookWorkerTimer = new System.Timers.Timer(2.0);
				PBXPhonebookWorkerTimer.Elapsed += _eventHandlerInit;
        PBXPhonebookWorkerTimer.AutoReset = false;
				PBXPhonebookWorkerTimer.Start();

				_log.TraceInfo("Initialise", "First step completed ({0})", _loginData.Name);

			}
			catch(Exception ex)
			{
				// Any failure here, for example a missing settings row, marks the worker Dead and
				// is traced; IsWorkerReady then reports false.
				_workerState = IpPbxUtilities.WorkerState.Dead;

				_log.TraceException(ex, true);
			}
		}


    /// <summary>
    /// First timer tick: connects to the server with 30-second retries while the configured
    /// ConnectionRetryTimeout lasts, then switches the timer to periodic loading and performs the
    /// first load directly.
    /// </summary>
    private void InitialiseWorker(Object sender, ElapsedEventArgs e)
		{
			try
			{
				Boolean cdsConnectResult = false;
				// Retry budget in seconds, reduced by 30 per attempt: with 90 the attempts run at
				// 90, 60, 30 and 0, four tries in all, each failed one followed by a 30-second
				// sleep; a negative value allows no attempt and ends in the Dead state.
				int countdown = Main.ConfigData.Settings.General[0].ConnectionRetryTimeout;
				// A new connection object is made on each initialisation, bound to the server
				// chosen in Initialise.
				_cdsLib = new CDSlib(_serverId);

				// The loop ends on the first successful Connect or when the budget drops below
				// zero, whichever comes first.
				while(countdown >= 0 && !cdsConnectResult)
				{
					cdsConnectResult = _cdsLib.Connect();
					countdown -= 30;
					if(!cdsConnectResult)
					{
						_log.TraceWarning("InitialiseWorker", "PhonebookWorker CDS Connection failed ({0}). Retry in 30 seconds...", _loginData.Name);
						Thread.Sleep(30000);
					}
				}

				// Out of retries: the exception is caught below and traced; this tick consumed the
				// non-repeating timer and nothing restarts it, so the worker stays Dead.
				if(!cdsConnectResult)
				{
					_workerState = IpPbxUtilities.WorkerState.Dead;
					throw new Exception(String.Format("PhonebookWorker CDS Connection failed ({0}). No retry left. Sorry, I am dead :-(", _loginData.Name));
				}

				// Interval and handler swap must happen before the first load, because
				// LoadPBXPhonebook restarts the timer and the next tick has to reach the load
				// handler rather than this one.
				PBXPhonebookWorkerTimer.Interval = _phonebookReloadTime;
				PBXPhonebookWorkerTimer.Elapsed -= _eventHandlerInit;
				PBXPhonebookWorkerTimer.Elapsed += _eventHandlerLoad;

				_log.TraceInfo("InitialiseWorker", "PhonebookWorker initalisation completed ({0})", _loginData.Name);

				// First load runs on this thread instead of waiting a full reload interval; the
				// handler ignores its sender and event arguments, so passing null is fine.
				LoadPBXPhonebook(null, null);

			}
			catch(Exception ex)
			{
				// Connection or first-load errors end here: the worker is marked Dead and both the
				// exception and the server name are traced.
				_workerState = IpPbxUtilities.WorkerState.Dead;

				_log.TraceException(ex, true);
				_log.TraceError("InitialiseWorker", "PhonebookWorker initalisation failed ({0})", _loginData.Name);
			}
		}


		/// <summary> Gets a public or external entry from the phonebook </summary>
		/// <returns> The find phonebook entry </returns>
		public PBXPhonebookEntry GetPhonebookEntry(Int64 refId)
		{
			// Negative reference ids mean "not found" throughout this class, so they return null
			// without a lookup.
			if(refId < 0) return null;

			try
			{
				return Phonebook.GetPhonebookEntryByRefId(refId);
			}
			catch(Exception ex)
			{
				// Lookup errors are traced and reported as null, the same result a caller gets for
				// a negative id.
				_log.TraceException(ex, true);
			}

			return null;
		}


		/// <summary> Loads the PBX phonebook </summary>
		private void LoadPBXPhonebook(Object sender, ElapsedEventArgs e)
		{
			try
			{
        // Asks for a full data set on the first run or after a failure, otherwise for changes
        // since the stored server timestamp; a false result is turned into
        // OperationCanceledException so the matching catch below switches to reconnect mode.
        if(!this._cdsLib.LoadPBXPhonebook(_loadAllPhonebookEntries, Phonebook.ServerTimeStamp))
        {
        	throw new OperationCanceledException();
        }

        // Cleared only after the server call succeeded; the catch for a failed call sets it back
        // to true.
        _loadAllPhonebookEntries = false;

				Boolean somethingChanged;

				// Holding this lock for the whole build or update keeps other code that locks
				// Phonebook from reading a half-built or half-patched phonebook.
				lock(Phonebook)
				{
          somethingChanged = false;

          // State picks the strategy: Unknown builds from scratch, Reconnecting empties and
          // rebuilds from the full set just requested, and Running applies the change set.
          if(_workerState == IpPbxUtilities.WorkerState.Unknown)
					{
						LastFullPhonebookRetrieval = DateTime.Now;
						if(!BuildPBXPhonebook())
							throw new Exception("PBXPhonebook building failed (Start Mode)");
					}
          else if(_workerState == IpPbxUtilities.WorkerState.Reconnecting)
          {
          	// Reconnect path: both containers are emptied first so the rebuild starts from the
          	// same empty state as the first load, with no stale entries left over from before the
          	// interruption.
          	_log.TraceError("LoadPBXPhonebook", "IpPbx Server connection has been interrupted. A full phonebook reload is required.");
          	this.Phonebook.Clear();
          	this.PhonebookStates.Data.Clear();

            LastFullPhonebookRetrieval = DateTime.Now;
          	if(!BuildPBXPhonebook())
          		throw new Exception("PBXPhonebook building failed (Retry Mode)");
          }
          else if(_workerState == IpPbxUtilities.WorkerState.Running)
          {
            // UpdatePBXPhonebook returns true when the server reported changes and they were
            // applied without an exception; false means no change or a traced failure, and the
            // worker stays Running either way.
            somethingChanged = UpdatePBXPhonebook();
          }

					// Post-processing runs after each full build and after each applied change
					// set; a quiet incremental poll skips it and keeps the previous states and
					// checksum.
					if(this._workerState == IpPbxUtilities.WorkerState.Unknown || this._workerState == IpPbxUtilities.WorkerState.Reconnecting || somethingChanged)
					{
						lock(PhonebookStates)
						{
							//Counter
							Int32 phonebookChangeCount;
	
							// States are rebuilt from scratch rather than patched, so at the end
							// of this block they match the pruned phonebook row for row.
							PhonebookStates.Data.Clear();
							// Checksum seed is the entry count before pruning, and each kept entry
							// adds its hash code: 3 entries with one pruned give 3 + h1 + h2; int
							// arithmetic wraps on overflow unless the project turns on overflow
							// checking.
							phonebookChangeCount = this.Phonebook.Data.Count;

							// Removals are collected and applied after the loop because
							// Phonebook.Data is being enumerated by the foreach.
							List<Int64> removables = new List<Int64>();

							foreach(PBXPhonebookEntry entry in this.Phonebook.Data.Values)
							{
								// An entry is kept when it has an internal number, its own dial
								// number (editable phonebook entries) or an unassigned external
								// public number; a user with none of these is dropped and gets no
								// state row.
								if(entry.Numbers.Count > 0 || entry.PhonebookNumber.Length > 0 || entry.UnassignedExternalPublicNumbers.Count > 0)
								{
									PhonebookStates.Data.Add(new PBXPhonebookStateEntry(entry.Id, entry.SiteId, entry.RefId, entry.StateId));
									phonebookChangeCount += entry.GetHashCode();
								}
								else
								{
									removables.Add(entry.RefId);
									_log.TraceVerbose("LoadPBXPhonebook", "{0} removed >> No internal, public or external numbers found", entry.Name);
								}
							}

							// Pruned ids are removed after enumeration has finished; later change
							// sets that mention these ids find no entry under them.
							foreach(Int64 removable in removables)
							{
								this.Phonebook.Data.Remove(removable);
							}

							// The checksum is traced so its value can be compared between polls.
							_log.TraceInfo("LoadPBXPhonebook", "Checksum generated: {0}", phonebookChangeCount);

							// Checksum and server identifiers are copied so the state list carries
							// the same version markers as the phonebook it was derived from.
							this.Phonebook.Checksum = phonebookChangeCount;
							this.PhonebookStates.ServerProcessRef = this.Phonebook.ServerProcessRef;
							this.PhonebookStates.ServerTimeStamp = this.Phonebook.ServerTimeStamp;
						}

						// Called after the build or update and the state list are done with the
						// loaded data; quiet polls do not reach this call.
						this._cdsLib.ClearPBXPhonebookCollections();

						// A successful build or applied change set moves Unknown or Reconnecting
						// to Running; a quiet poll leaves Running in place.
						_workerState = IpPbxUtilities.WorkerState.Running;
					}
				}
				// Rearm the non-repeating timer for the next poll once the lock has been released.
				PBXPhonebookWorkerTimer.Start();
			}
			catch(OperationCanceledException)
			{
				// Server call failed: request a full set next time, reset the stored timestamp to
				// 0, and switch to Reconnecting so the next successful tick clears and rebuilds;
				// the timer keeps polling at the reload interval meanwhile.
				_log.TraceError("LoadPBXPhonebook", "PBXPhonebook could not be loaded. Trying again later.");
				_loadAllPhonebookEntries = true;
				_workerState = IpPbxUtilities.WorkerState.Reconnecting;
				this.Phonebook.ServerTimeStamp = 0;
				this.PBXPhonebookWorkerTimer.Start();
			}
			catch(Exception ex)
			{
				// Any other failure, including a failed full build, marks the worker Dead; the
				// timer is not rearmed, so polling stops.
				_workerState = IpPbxUtilities.WorkerState.Dead;

				_log.TraceException(ex, true);
				_log.TraceError("LoadPBXPhonebook", "Exception occured. Aborting...");
			}
		}


		/// <summary> Builds the PBX phonebook. Feeds the list of entries to the connected clients </summary>
		private Boolean BuildPBXPhonebook()
		{
			// Reused by each lookup pass below; a negative result from GetRefIdByEntityIdAndSiteId
			// means the status or number has no owning entry in the phonebook.
			Int64 refId = -1;

			_log.TraceInfo("BuildPBXPhonebook", "Count: {0} / ServerTS: {1} / ServerProcessRef: {2}", _cdsLib.PhonebookUserData.Length, _cdsLib.PhonebookServerTimeStamp, _cdsLib.PhonebookServerProcessRef);

			// Pass order matters: users, groups and editable entries are created first, because
			// states, numbers and rich status are attached by looking up their owner's reference
			// id from entity id and site id.
			try
			{
				// Each user not excluded by name becomes an entry keyed by its reference id; an
				// excluded user's id goes to _excludedEntries so a later deletion report for it is
				// ignored.
				foreach(TPBXPhonebookUserData dataEntry in _cdsLib.PhonebookUserData)
				{
					if(!isExclusion(dataEntry.m_strName))
					{
  					_pbxPhonebookEntry = new PBXPhonebookEntry();
  					_pbxPhonebookEntry.Id = dataEntry.m_EntityID.m_iEntityID;
  					// With UseFiltersForPBXPhonebook set, configured filter substrings are
  					// stripped from the name, e.g. a filter " (Ext)" turns "Sales (Ext)" into
  					// "Sales".
  					if(_generalData.UseFiltersForPBXPhonebook) _pbxPhonebookEntry.Name = ApplyNameFilter(dataEntry.m_strName);
						else _pbxPhonebookEntry.Name = (dataEntry.m_strName);
            _pbxPhonebookEntry.Name = _pbxPhonebookEntry.Name;
  					_pbxPhonebookEntry.MailAddress = (dataEntry.m_strEmail);
  					_pbxPhonebookEntry.SiteId = dataEntry.m_EntityID.m_iSiteID;
  					_pbxPhonebookEntry.RefId = dataEntry.m_lRefID;
  					_pbxPhonebookEntry.EntityID = dataEntry.m_EntityID.m_iEntityID;
  					_pbxPhonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.User;
  					_pbxPhonebookEntry.Timestamp = dataEntry.m_lTimeStamp;

  					if(_generalData.ShowDescriptions)
  					{
							// Descriptions over 70 characters keep their first 67 and gain "...":
							// 75 characters become 67 + 3 = 70. With ShowDescriptions off the
							// description is empty.
							if(dataEntry.m_strDescription.Length > PBXPhonebookWorker.MaxDescriptionLength) _pbxPhonebookEntry.Description = String.Format("{0}...", dataEntry.m_strDescription.Substring(0, PBXPhonebookWorker.MaxDescriptionLength - 3));
							else _pbxPhonebookEntry.Description = (dataEntry.m_strDescription);
              _pbxPhonebookEntry.Description = _pbxPhonebookEntry.Description;
					  }
						else _pbxPhonebookEntry.Description = String.Empty;

  					// Keyed by server reference id; UpdatePBXPhonebook uses the same key to tell
  					// new entries from updates and to apply deletions.
  					Phonebook.Data.Add(dataEntry.m_lRefID, _pbxPhonebookEntry);
					}
					else
					{
						_excludedEntries.Add(dataEntry.m_lRefID);
            _log.TraceVerbose("BuildPBXPhonebook", "{0} excluded (R {1} / E {2} / S {3})", dataEntry.m_strName, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
					}
				}

				// Groups follow the same exclusion, filter and description rules as users, without
				// a mail address and with the Group list type.
				foreach(TPBXPhonebookGroupData dataEntry in _cdsLib.PhonebookGroupData)
				{
					if(!isExclusion(dataEntry.m_strName))
					{
  					_pbxPhonebookEntry = new PBXPhonebookEntry();
  					_pbxPhonebookEntry.Id = dataEntry.m_EntityID.m_iEntityID;
  					if(_generalData.UseFiltersForPBXPhonebook) _pbxPhonebookEntry.Name = ApplyNameFilter(dataEntry.m_strName);
						else _pbxPhonebookEntry.Name = (dataEntry.m_strName);
            _pbxPhonebookEntry.Name = _pbxPhonebookEntry.Name;
  					_pbxPhonebookEntry.SiteId = dataEntry.m_EntityID.m_iSiteID;
  					_pbxPhonebookEntry.RefId = dataEntry.m_lRefID;
  					_pbxPhonebookEntry.EntityID = dataEntry.m_EntityID.m_iEntityID;
  					_pbxPhonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.Group;
  					_pbxPhonebookEntry.Timestamp = dataEntry.m_lTimeStamp;

						if(_generalData.ShowDescriptions)
						{
							if(dataEntry.m_strDescription.Length > PBXPhonebookWorker.MaxDescriptionLength) _pbxPhonebookEntry.Description = String.Format("{0}...", dataEntry.m_strDescription.Substring(0, PBXPhonebookWorker.MaxDescriptionLength - 3));
							else _pbxPhonebookEntry.Description = (dataEntry.m_strDescription);
              _pbxPhonebookEntry.Description = _pbxPhonebookEntry.Description;
						}
						else _pbxPhonebookEntry.Description = String.Empty;

						Phonebook.Data.Add(dataEntry.m_lRefID, _pbxPhonebookEntry);
					}
					else
					{
						_excludedEntries.Add(dataEntry.m_lRefID);
            _log.TraceVerbose("BuildPBXPhonebook", "{0} excluded (Group / R {1} / E {2} / S {3})", dataEntry.m_strName, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
					}
				}

				// Editable phonebook entries also carry their own dial number; hidden ones are
				// only traced, while visible ones excluded by name go to _excludedEntries.
				foreach(TPBXEditablePhonebookEntryData dataEntry in _cdsLib.PhonebookEditablePhonebookData)
				{
					if(!dataEntry.m_bHide && !isExclusion(dataEntry.m_strName))
					{
  					_pbxPhonebookEntry = new PBXPhonebookEntry();

						if(_generalData.UseFiltersForPBXPhonebook) _pbxPhonebookEntry.Name = ApplyNameFilter(dataEntry.m_strName);
						else _pbxPhonebookEntry.Name = (dataEntry.m_strName);
            _pbxPhonebookEntry.Name = _pbxPhonebookEntry.Name;
  					_pbxPhonebookEntry.SiteId = dataEntry.m_EntityID.m_iSiteID;
  					_pbxPhonebookEntry.RefId = dataEntry.m_lRefID;
  					_pbxPhonebookEntry.EntityID = dataEntry.m_EntityID.m_iEntityID;
  					_pbxPhonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.Phonebook;
  					_pbxPhonebookEntry.Timestamp = dataEntry.m_lTimeStamp;
  					_pbxPhonebookEntry.PhonebookNumber = dataEntry.m_strDialNumber;

						if(_generalData.ShowDescriptions)
						{
							if(dataEntry.m_strDescription.Length > PBXPhonebookWorker.MaxDescriptionLength) _pbxPhonebookEntry.Description = String.Format("{0}...", dataEntry.m_strDescription.Substring(0, PBXPhonebookWorker.MaxDescriptionLength - 3));
							else _pbxPhonebookEntry.Description = (dataEntry.m_strDescription);
              _pbxPhonebookEntry.Description = _pbxPhonebookEntry.Description;
						}
						else _pbxPhonebookEntry.Description = String.Empty;

						Phonebook.Data.Add(dataEntry.m_lRefID, _pbxPhonebookEntry);
					}
					else if(!dataEntry.m_bHide)
					{
						_excludedEntries.Add(dataEntry.m_lRefID);
						_log.TraceVerbose("BuildPBXPhonebook", "Phonebook entry excluded -> " + dataEntry.m_strName + " (Ref Id " + dataEntry.m_lRefID + " / Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
					else
					{
  					_log.TraceVerbose("BuildPBXPhonebook", "Phonebook entry hidden -> " + dataEntry.m_strName + " (Ref Id " + dataEntry.m_lRefID + " / Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
				}

				// The lookup asks for the User entity type whatever the record's own type; records
				// with no matching entry are traced and skipped, and the server status is mapped
				// by ResolveState.
				foreach(TPBXPhonebookStatusEntry2 dataEntry in _cdsLib.PhonebookStatusData)
				{
					//Ref ID needed in order to update the status
					refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);

					//We don't need the status of irrelevant entries!
					if(refId >= 0)
					{
						// Safe to index directly because a non-negative refId came from a lookup
						// into the same phonebook.
						Phonebook.Data[refId].StateId = ResolveState(dataEntry.m_eStatus);
					}
					//Entries like users, groups or phonebook entities will earn a state, the others will be skipped
					else
					{
  					_log.TraceVerbose("BuildPBXPhonebook", "State skipped (Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
				}

				// Internal numbers attach to the owner found by entity id, site id and converted
				// entity type; hidden numbers are skipped, and numbers with no owner, such as
				// those of entities excluded above, go to _excludedEntries.
				foreach(TPBXPhonebookInternalNumberData dataEntry in _cdsLib.PhonebookInternalNumberData)
				{
					//Ref ID needed in order to add the internal number
					refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));

					//We don't need numbers of irrelevant entries!
					if(refId > -1)
					{
						// The internal number id is stored with the number; public numbers added
						// later refer to it to find their parent.
						if(!dataEntry.m_bHide) Phonebook.Data[refId].AddInternalNumber(dataEntry.m_lRefID, dataEntry.m_iInternalNumberId, dataEntry.m_strNumber);
						else _log.TraceVerbose("BuildPBXPhonebook", "Internal Number hidden -> " + dataEntry.m_strNumber + " (Ref Id " + dataEntry.m_lRefID + " / Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
					//Numbers of entities like users, groups or phonebook entries will earn a refId, the others will be skipped
					else
					{
						_excludedEntries.Add(dataEntry.m_lRefID);
						_log.TraceVerbose("BuildPBXPhonebook", "Internal Number skipped -> " + dataEntry.m_strNumber + " (Ref Id " + dataEntry.m_lRefID + " / Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
				}

				// Public numbers use the same owner lookup and skip rules, and are added with the
				// id of the internal number they belong to.
				foreach(TPBXPhonebookPublicNumberData dataEntry in _cdsLib.PhonebookPublicNumberData)
				{
					//Ref ID needed in order to add the public number
					refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));

					//We don't need numbers of irrelevant entries!
					if(refId > -1)
					{
						// Hidden public numbers are only traced and never reach the entry.
						if(!dataEntry.m_bHide) Phonebook.Data[refId].AddPublicNumber(dataEntry.m_lRefID, dataEntry.m_iInternalNumberId, dataEntry.m_strNumber);
						else _log.TraceVerbose("BuildPBXPhonebook", "Public Number hidden -> " + dataEntry.m_strNumber + " (Ref Id " + dataEntry.m_lRefID + " / Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
					//Numbers of entities like users, groups or phonebook entries will earn a refId, the others will be skipped
					else
					{
						_excludedEntries.Add(dataEntry.m_lRefID);
						_log.TraceVerbose("BuildPBXPhonebook", "Public Number skipped -> " + dataEntry.m_strNumber + " (Ref Id " + dataEntry.m_lRefID + " / Entity ID " + dataEntry.m_EntityID.m_iEntityID + " / Site " + dataEntry.m_EntityID.m_iSiteID + ")");
					}
				}

        //First add external internal numbers
				foreach(TPBXPhonebookExternalNumberData dataEntry in _cdsLib.PhonebookExternalNumberData)
				{
          //Only internal external numbers
          if(!dataEntry.m_strNumber.StartsWith("+") && !dataEntry.m_strNumber.Contains("@"))
          {
            //Ref ID needed in order to add the external number
            refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));

            //We don't need numbers of irrelevant entries!
            if(refId < 0)
            {
              // The first external pass takes numbers with no leading "+" and no "@", e.g. "1234",
              // as ExternalInternal; a number like "+15550100" or "user@host" is left for the
              // second pass. Without an owner the id goes to _excludedEntries.
              _excludedEntries.Add(dataEntry.m_lRefID);
              _log.TraceVerbose("BuildPBXPhonebook", "ExternalInternal Number skipped '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
            }
            //Numbers of entities like users, groups or phonebook entries will earn a refId, the others will be skipped
            else if(dataEntry.m_bHide)
            {
              //Hidden numbers are not shown
              _log.TraceVerbose("BuildPBXPhonebook", "ExternalInternal Number hidden '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
            }
            else
            {
              //Add external number
              Phonebook.Data[refId].AddExternalNumber(dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_strNumber, PBXPhonebook.NumberType.ExternalInternal);
            }
          }
				}

        //Second add external external numbers
				foreach(TPBXPhonebookExternalNumberData dataEntry in _cdsLib.PhonebookExternalNumberData)
				{
          //Only external external numbers
          if(dataEntry.m_strNumber.StartsWith("+") || dataEntry.m_strNumber.Contains("@"))
          {
            //Ref ID needed in order to add the external number
            refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));
            //We don't need numbers of irrelevant entries!
            if(refId < 0)
            {
              // Second external pass takes numbers starting with "+" or containing "@"; both
              // passes read the same array with complementary tests, so each record is handled in
              // exactly one of them.
              _excludedEntries.Add(dataEntry.m_lRefID);
              _log.TraceVerbose("BuildPBXPhonebook", "ExternalPublic Number skipped '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
            }
            //Numbers of entities like users, groups or phonebook entries will earn a refId, the others will be skipped
            else if(dataEntry.m_bHide)
            {
              // Hidden external public numbers are traced and not stored anywhere.
              _log.TraceVerbose("BuildPBXPhonebook", "ExternalPublic Number hidden '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
            }
            else if(Phonebook.Data[refId].AddExternalNumber(dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_strNumber, PBXPhonebook.NumberType.ExternalPublic))
            {
              // A true result from AddExternalNumber means the number was stored as ExternalPublic
              // on the owner.
              _log.TraceVerbose("BuildPBXPhonebook", "ExternalPublic Number added '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
            }
            else
            {
              //If the number is not negative but a invalid number like a SIP URI. We still want to show these, so we store them as unassigned numbers.
              Phonebook.Data[refId].AddUnassignedExternalPublicNumber(dataEntry.m_lRefID, dataEntry.m_strNumber);
              // A false result lands here, so the number is kept in
              // UnassignedExternalPublicNumbers; that collection also counts in LoadPBXPhonebook's
              // pruning test, keeping the entry alive.
              _log.TraceVerbose("BuildPBXPhonebook", "UnassignedExternalPublicNumber Number added '{0}' (Ref Id {1} / Entity ID {2} / Site {3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
            }
          }
        }
				// Rich status sets away text and forwarding flags on user entries found by the
				// same User-type lookup as the plain status.
				foreach(TPBXPhonebookRichStatusEntry dataEntry in _cdsLib.PhonebookRichStatusData)
				{
					//Ref ID needed in order to update the status
					refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);

					//We don't need the status of irrelevant entries!
					if(refId >= 0)
					{
						Phonebook.Data[refId].FreeText = dataEntry.m_sAwayText;
						Phonebook.Data[refId].IsForwardingEnabled = dataEntry.m_bUnconditionalForwarding;
						Phonebook.Data[refId].IsForwardingToVoicemail = dataEntry.m_bUnconditionalForwardingToVoiceMail;

						// With ShowUserFwdNumber off the forwarding number is blanked, so it is
						// not carried into the phonebook.
						if(_generalData.ShowUserFwdNumber) Phonebook.Data[refId].ForwardingNumber = dataEntry.m_sForwardingNumber;
						else Phonebook.Data[refId].ForwardingNumber = String.Empty;
					}
					else
					{
						_log.TraceVerbose("BuildPBXPhonebook", "RichStatus skipped (Entity ID {0} / Site {1}", dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
					}
				}

				//Sorting the contact list
				Phonebook.Sort();

				//Copy over the identifier
				Phonebook.ServerProcessRef = _cdsLib.PhonebookServerProcessRef;
				// This timestamp is what the next LoadPBXPhonebook call sends to the server to ask
				// only for later changes.
				Phonebook.ServerTimeStamp = _cdsLib.PhonebookServerTimeStamp;

				_log.TraceVerbose("BuildPBXPhonebook", Phonebook.GetTraceText());
				_log.TraceInfo("BuildPBXPhonebook", "Process completed successfully");
				// Reached after every pass ran; the list is sorted and the server identifiers
				// copied before success is reported.
				return true;
			}
			catch(Exception ex)
			{
				_log.TraceException(ex, true);
			}
			// Any exception in the passes is traced and reported as false, which LoadPBXPhonebook
			// turns into a Dead worker.
			return false;
		}


		/// <summary> Updates the PBX phonebook. Feeds the list of changed entries to the connected clients. ChangeSet is based on simple counters on the server side. </summary>
		private Boolean UpdatePBXPhonebook()
		{
			Int64 refId;
			Boolean newEntries = false;

			Int64 phonebookEntryRefId = -1;
			Int64 internalNumberRefId = -1;
			// Out values for the key lookups; -1 for the entry key and the cast -1 number type
			// stand for "unidentified" and are tested before a deletion is applied.
			PBXPhonebook.NumberType numberType = (PBXPhonebook.NumberType)(-1);

			try
			{
				// Without server-side changes the whole body is skipped and false is returned, so
				// LoadPBXPhonebook skips its post-processing.
				if(_cdsLib.HasPBXPhonebookChanged())
				{
					_log.TraceInfo("UpdatePBXPhonebook", "Changes found");

					// The change summary is only formatted when verbose tracing is on, saving the
					// string work on ordinary polls.
					if(_log.TraceSwitch.TraceVerbose)
					{
						StringBuilder showChanges = new StringBuilder();
						showChanges.AppendLine("\r\n----------------------------------------------");
						showChanges.AppendFormat("DeletedEntries: {0}", _cdsLib.PhonebookDeletedEntries.Length).AppendLine();
						showChanges.AppendFormat("UserData: {0}", _cdsLib.PhonebookUserData.Length).AppendLine();
						showChanges.AppendFormat("GroupData: {0}", _cdsLib.PhonebookGroupData.Length).AppendLine();
						showChanges.AppendFormat("EditablePhonebook: {0}", _cdsLib.PhonebookEditablePhonebookData.Length).AppendLine();
						showChanges.AppendFormat("InternalNumber: {0}", _cdsLib.PhonebookInternalNumberData.Length).AppendLine();
						showChanges.AppendFormat("PublicNumber: {0}", _cdsLib.PhonebookPublicNumberData.Length).AppendLine();
						showChanges.AppendFormat("ExternalNumber: {0}", _cdsLib.PhonebookExternalNumberData.Length).AppendLine();
						showChanges.AppendFormat("Status: {0}", _cdsLib.PhonebookStatusData.Length).AppendLine();
						showChanges.AppendFormat("RichStatus: {0}", _cdsLib.PhonebookRichStatusData.Length).AppendLine();
						showChanges.AppendFormat("ServerProcessRef: {0}", _cdsLib.PhonebookServerProcessRef).AppendLine();
						showChanges.AppendFormat("ServerTimeStamp: {0}", _cdsLib.PhonebookServerTimeStamp).AppendLine();
						showChanges.AppendLine("----------------------------------------------");

						_log.TraceVerbose("LoadPBXPhonebook", showChanges.ToString());
					}

					//Removed
					foreach(Int64 removedRefId in _cdsLib.PhonebookDeletedEntries)
					{
						//Does not yet exist in the deletion list and not within the excluded list
						if(!this._deletedEntries.Contains(removedRefId) && !this._excludedEntries.Contains(removedRefId))
						{
							//Check for phonebook or user or group
							if(Phonebook.Data.ContainsKey(removedRefId))
							{
								// A deleted id is first tried as an entry key; removing an entry
								// takes the numbers stored inside it along.
								_log.TraceInfo("UpdatePBXPhonebook", "{0} removed '{1}' (E{2} / S{3})", GetEntityTypeName(Phonebook.Data[removedRefId].Type), Phonebook.Data[removedRefId].Name, Phonebook.Data[removedRefId].EntityID, Phonebook.Data[removedRefId].SiteId);
								Phonebook.Data.Remove(removedRefId);
							}
							//Check for numbers
							else if(Phonebook.GetKeysByNumberRefId(removedRefId, out phonebookEntryRefId, out internalNumberRefId, out numberType))
							{
								// Found as a number but without a resolvable owner or type: the
								// deletion is traced and skipped, and continue also skips
								// recording it in _deletedEntries, so a later report of the same
								// id is tried again.
								if(phonebookEntryRefId == -1 || (Int32) numberType == -1)
								{
	  							_log.TraceWarning("UpdatePBXPhonebook", "Unidentified entry cannot be deleted (RefId {0})", removedRefId);
									continue;
								}

								// Internal and ExternalInternal numbers are keyed directly in the
								// entry's Numbers; Public and ExternalPublic numbers sit in the
								// PublicNumbers of their internal number, reached through
								// internalNumberRefId; unassigned ones have their own collection.
								if(numberType == PBXPhonebook.NumberType.Internal)
								{
									_log.TraceInfo("UpdatePBXPhonebook", "Internal Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[phonebookEntryRefId].Numbers[removedRefId].InternalNumber, Phonebook.Data[phonebookEntryRefId].Name, Phonebook.Data[phonebookEntryRefId].EntityID, Phonebook.Data[phonebookEntryRefId].SiteId);
									Phonebook.Data[phonebookEntryRefId].Numbers.Remove(removedRefId);
								}
								else if(numberType == PBXPhonebook.NumberType.ExternalInternal)
								{
									_log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[phonebookEntryRefId].Numbers[removedRefId].InternalNumber, Phonebook.Data[phonebookEntryRefId].Name, Phonebook.Data[phonebookEntryRefId].EntityID, Phonebook.Data[phonebookEntryRefId].SiteId);
									Phonebook.Data[phonebookEntryRefId].Numbers.Remove(removedRefId);
								}
								else if(numberType == PBXPhonebook.NumberType.Public)
								{
									// Public numbers need both keys: the owning entry and the
									// internal number they hang under.
									_log.TraceInfo("UpdatePBXPhonebook", "Public Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers[removedRefId], Phonebook.Data[phonebookEntryRefId].Name, Phonebook.Data[phonebookEntryRefId].EntityID, Phonebook.Data[phonebookEntryRefId].SiteId);
									Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers.Remove(removedRefId);
								}
								else if(numberType == PBXPhonebook.NumberType.ExternalPublic)
								{
									_log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers[removedRefId], Phonebook.Data[phonebookEntryRefId].Name, Phonebook.Data[phonebookEntryRefId].EntityID, Phonebook.Data[phonebookEntryRefId].SiteId);
									Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers.Remove(removedRefId);
								}
								else if(numberType == PBXPhonebook.NumberType.UnassignedExternalPublic)
								{
									_log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublic Number removed {0} ({1} / E{2} / S{3})", Phonebook.Data[phonebookEntryRefId].UnassignedExternalPublicNumbers[removedRefId], Phonebook.Data[phonebookEntryRefId].Name, Phonebook.Data[phonebookEntryRefId].EntityID, Phonebook.Data[phonebookEntryRefId].SiteId);
									Phonebook.Data[phonebookEntryRefId].RemoveUnassignedExternalPublicNumber(removedRefId);
								}
							}

							// Recorded even when the id matched nothing, so repeated reports of
							// the same deletion are ignored from then on.
							_deletedEntries.Add(removedRefId);
						}
					}

					//Added and changed
					foreach(TPBXPhonebookUserData dataEntry in _cdsLib.PhonebookUserData)
					{
						//Check if the key really is not already in the directory before adding as new and don't check existing exclusions
						if(!Phonebook.Data.ContainsKey(dataEntry.m_lRefID))
						{
              // New user ids go through the exclusion check; existing ones are updated even if
              // their new name would now match an exclusion.
              if(!isExclusion(dataEntry.m_strName))
              {
  							_pbxPhonebookEntry = new PBXPhonebookEntry();
  							_pbxPhonebookEntry.Id = dataEntry.m_EntityID.m_iEntityID;
                if(_generalData.UseFiltersForPBXPhonebook) _pbxPhonebookEntry.Name = ApplyNameFilter(dataEntry.m_strName);
  							else _pbxPhonebookEntry.Name = (dataEntry.m_strName);
                _pbxPhonebookEntry.Name = _pbxPhonebookEntry.Name;
  							_pbxPhonebookEntry.MailAddress = (dataEntry.m_strEmail);
  							_pbxPhonebookEntry.SiteId = dataEntry.m_EntityID.m_iSiteID;
  							_pbxPhonebookEntry.RefId = dataEntry.m_lRefID;
  							_pbxPhonebookEntry.EntityID = dataEntry.m_EntityID.m_iEntityID;
  							_pbxPhonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.User;
  							_pbxPhonebookEntry.Timestamp = dataEntry.m_lTimeStamp;

								if(_generalData.ShowDescriptions)
								{
									if(dataEntry.m_strDescription.Length > PBXPhonebookWorker.MaxDescriptionLength) _pbxPhonebookEntry.Description = String.Format("{0}...", dataEntry.m_strDescription.Substring(0, PBXPhonebookWorker.MaxDescriptionLength - 3));
    							else _pbxPhonebookEntry.Description = (dataEntry.m_strDescription);
                  _pbxPhonebookEntry.Description = _pbxPhonebookEntry.Description;
								}
								else _pbxPhonebookEntry.Description = String.Empty;

  							Phonebook.Data.Add(dataEntry.m_lRefID, _pbxPhonebookEntry);
  							// Marks that a sort is needed; the list is sorted once after all
  							// passes rather than after each addition.
  							newEntries = true;
  							_log.TraceInfo("UpdatePBXPhonebook", "User added -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
              }
              else
              {
								_excludedEntries.Add(dataEntry.m_lRefID);
								_log.TraceInfo("UpdatePBXPhonebook", "User excluded -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
              }
						}
						//Update
						else
						{
							// On update only name and mail address are refreshed: a null name
							// keeps the old one, a null mail address becomes an empty string, and
							// description, site and type are left as they were.
							if(dataEntry.m_strName != null)
							{
								if(_generalData.UseFiltersForPBXPhonebook) Phonebook.Data[dataEntry.m_lRefID].Name = ApplyNameFilter(dataEntry.m_strName);
  							else Phonebook.Data[dataEntry.m_lRefID].Name = (dataEntry.m_strName);
                Phonebook.Data[dataEntry.m_lRefID].Name = Phonebook.Data[dataEntry.m_lRefID].Name;
							}

							// Unlike the name, a missing mail address is applied as a change and
							// clears the stored one.
							if(dataEntry.m_strEmail != null)
							{
								Phonebook.Data[dataEntry.m_lRefID].MailAddress = (dataEntry.m_strEmail);
							}
							else
							{
								Phonebook.Data[dataEntry.m_lRefID].MailAddress = "";
							}

							_log.TraceInfo("UpdatePBXPhonebook", "User updated -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
						}
					}

					//Added and changed
					foreach(TPBXPhonebookGroupData dataEntry in _cdsLib.PhonebookGroupData)
					{
						//Check if the key really is not already in the directory before adding as new
						if(!Phonebook.Data.ContainsKey(dataEntry.m_lRefID))
						{
					    // New groups follow the same exclusion rule as new users; excluded ones go
					    // to _excludedEntries.
					    if(!isExclusion(dataEntry.m_strName))
					    {
  							_pbxPhonebookEntry = new PBXPhonebookEntry();
  							_pbxPhonebookEntry.Id = dataEntry.m_EntityID.m_iEntityID;
                if(_generalData.UseFiltersForPBXPhonebook) _pbxPhonebookEntry.Name = ApplyNameFilter(dataEntry.m_strName);
  							else _pbxPhonebookEntry.Name = (dataEntry.m_strName);
                _pbxPhonebookEntry.Name = _pbxPhonebookEntry.Name;
  							_pbxPhonebookEntry.SiteId = dataEntry.m_EntityID.m_iSiteID;
  							_pbxPhonebookEntry.RefId = dataEntry.m_lRefID;
  							_pbxPhonebookEntry.EntityID = dataEntry.m_EntityID.m_iEntityID;
  							_pbxPhonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.Group;
  							_pbxPhonebookEntry.Timestamp = dataEntry.m_lTimeStamp;

								if(_generalData.ShowDescriptions)
								{
									if(dataEntry.m_strDescription.Length > PBXPhonebookWorker.MaxDescriptionLength) _pbxPhonebookEntry.Description = String.Format("{0}...", dataEntry.m_strDescription.Substring(0, PBXPhonebookWorker.MaxDescriptionLength - 3));
    							else _pbxPhonebookEntry.Description = (dataEntry.m_strDescription);
                  _pbxPhonebookEntry.Description = _pbxPhonebookEntry.Description;
								}
								else _pbxPhonebookEntry.Description = String.Empty;

  							Phonebook.Data.Add(dataEntry.m_lRefID, _pbxPhonebookEntry);
  							newEntries = true;
  							_log.TraceInfo("UpdatePBXPhonebook", "Group added -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
                }
                else
                {
                  _excludedEntries.Add(dataEntry.m_lRefID);
                  _log.TraceInfo("UpdatePBXPhonebook", "Group excluded -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
                }
              }
						  else
						  {
							  // For existing groups only a non-null name is applied, and nothing
							  // is traced when the name is null.
							  if(dataEntry.m_strName != null)
							  {
								  if(_generalData.UseFiltersForPBXPhonebook) Phonebook.Data[dataEntry.m_lRefID].Name = ApplyNameFilter(dataEntry.m_strName);
  								else Phonebook.Data[dataEntry.m_lRefID].Name = (dataEntry.m_strName);
                  Phonebook.Data[dataEntry.m_lRefID].Name = Phonebook.Data[dataEntry.m_lRefID].Name;

  							  _log.TraceInfo("UpdatePBXPhonebook", "Group updated -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
							  }
						  }
					}

					//Added and changed
					foreach(TPBXEditablePhonebookEntryData dataEntry in _cdsLib.PhonebookEditablePhonebookData)
					{
						//Check if the key really is not already in the directory before adding as new and that its no exclusion
						if(!Phonebook.Data.ContainsKey(dataEntry.m_lRefID))
						{
							// A new editable entry is added when it is neither hidden nor excluded
							// by name; hidden ones are traced only, excluded ones go to
							// _excludedEntries.
							if(!dataEntry.m_bHide && !isExclusion(dataEntry.m_strName))
							{
								_pbxPhonebookEntry = new PBXPhonebookEntry();

                if(_generalData.UseFiltersForPBXPhonebook) _pbxPhonebookEntry.Name = ApplyNameFilter(dataEntry.m_strName);
                else _pbxPhonebookEntry.Name = (dataEntry.m_strName);
                _pbxPhonebookEntry.Name = _pbxPhonebookEntry.Name;
  							_pbxPhonebookEntry.SiteId = dataEntry.m_EntityID.m_iSiteID;
  							_pbxPhonebookEntry.RefId = dataEntry.m_lRefID;
  							_pbxPhonebookEntry.EntityID = dataEntry.m_EntityID.m_iEntityID;
  							_pbxPhonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.Phonebook;
  							_pbxPhonebookEntry.Timestamp = dataEntry.m_lTimeStamp;
  							_pbxPhonebookEntry.PhonebookNumber = dataEntry.m_strDialNumber;

								if(_generalData.ShowDescriptions)
								{
									if(dataEntry.m_strDescription.Length > PBXPhonebookWorker.MaxDescriptionLength) _pbxPhonebookEntry.Description = String.Format("{0}...", dataEntry.m_strDescription.Substring(0, PBXPhonebookWorker.MaxDescriptionLength - 3));
    							else _pbxPhonebookEntry.Description = (dataEntry.m_strDescription);
                  _pbxPhonebookEntry.Description = _pbxPhonebookEntry.Description;
								}
								else _pbxPhonebookEntry.Description = String.Empty;

  							Phonebook.Data.Add(dataEntry.m_lRefID, _pbxPhonebookEntry);
  							newEntries = true;
  							_log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry added -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
						  }
						  else if(dataEntry.m_bHide)
						  {
							  _log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry hidden -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
						  }
						  else
						  {
							  _excludedEntries.Add(dataEntry.m_lRefID);
							  _log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry excluded -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
						  }
						}
						//Update
						else if(dataEntry.m_bHide)
						{
							// An existing editable entry reported as hidden is removed from the
							// phonebook outright; if a later change set shows it as visible, the
							// branch above adds it again as new.
							_log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry now hidden ({0} / Ref {1} / S {2})", dataEntry.m_strName, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
							this.Phonebook.Data.Remove(dataEntry.m_lRefID);
						}
						else
						{
							// Name follows the same null-keeps-old rule as for users and groups.
							if(dataEntry.m_strName != null)
							{
								if(_generalData.UseFiltersForPBXPhonebook) Phonebook.Data[dataEntry.m_lRefID].Name = ApplyNameFilter(dataEntry.m_strName);
                else Phonebook.Data[dataEntry.m_lRefID].Name = (dataEntry.m_strName);
                Phonebook.Data[dataEntry.m_lRefID].Name = Phonebook.Data[dataEntry.m_lRefID].Name;
							}

							// The dial number is replaced, with null becoming empty; an entry left
							// with an empty dial number and no other numbers is pruned by
							// LoadPBXPhonebook.
							if(dataEntry.m_strDialNumber != null)
							{
								Phonebook.Data[dataEntry.m_lRefID].PhonebookNumber = dataEntry.m_strDialNumber;
							}
							else
							{
								Phonebook.Data[dataEntry.m_lRefID].PhonebookNumber = String.Empty;
							}

							_log.TraceInfo("UpdatePBXPhonebook", "Phonebook entry updated -> " + dataEntry.m_strName + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
						}
					}

					//Added and changed. Must be added to the phonebook as well (post processing from the list above)!
					foreach(TPBXPhonebookInternalNumberData dataEntry in _cdsLib.PhonebookInternalNumberData)
					{
				    // Ids excluded earlier are ignored. A known internal number is updated, or
				    // removed when now hidden; an unknown one is attached to its owner as in
				    // BuildPBXPhonebook, or added to _excludedEntries when no owner exists.
				    if(!_excludedEntries.Contains(dataEntry.m_lRefID))
				    {
              // On success phonebookEntryRefId holds the key of the entry that already owns this
              // number.
              if(Phonebook.GetKeysByInternalNumberRefId(dataEntry.m_lRefID, out phonebookEntryRefId))
              {
                if(dataEntry.m_bHide)
                {
                  _log.TraceInfo("UpdatePBXPhonebook", "Internal Number now hidden ({0} / Ref {1} / S {2})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
                  this.Phonebook.Data[phonebookEntryRefId].Numbers.Remove(dataEntry.m_lRefID);
                }
                else
                {
  						      // Only the number text changes; the internal number id and any
  						      // public numbers under it stay as they were.
  						      Phonebook.Data[phonebookEntryRefId].Numbers[dataEntry.m_lRefID].InternalNumber = dataEntry.m_strNumber;
  						      _log.TraceInfo("UpdatePBXPhonebook", "Internal Number updated -> " + dataEntry.m_strNumber + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
                }
  				    }
              else
              {
							  // The entry passes above already ran for this change set, so an
							  // owner created in the same change set is found here.
							  refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));
							  if(refId > -1)
							  {
                  if(dataEntry.m_bHide)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "Internal Number hidden ({0} / Ref {1} / S {2})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
                  }
                  else
                  {
								    // Hidden new numbers are traced and not added; visible ones
								    // are attached with their internal number id, as in the full
								    // build.
								    Phonebook.Data[refId].AddInternalNumber(dataEntry.m_lRefID, dataEntry.m_iInternalNumberId, dataEntry.m_strNumber);
								    _log.TraceInfo("UpdatePBXPhonebook", "Internal Number added -> " + dataEntry.m_strNumber + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
                  }
							  }
                else
                {
								  _excludedEntries.Add(dataEntry.m_lRefID);
								  _log.TraceVerbose("UpdatePBXPhonebook", "Internal Number skipped -> " + dataEntry.m_strNumber + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
                }
              }
            }
					}

					//Added and changed
					foreach(TPBXPhonebookPublicNumberData dataEntry in _cdsLib.PhonebookPublicNumberData)
					{
				    // Ids excluded earlier are ignored. An unknown public number is attached to
				    // its owner or excluded when there is none; a known one is updated in place or
				    // removed when hidden.
				    if(!_excludedEntries.Contains(dataEntry.m_lRefID))
				    {
              // The lookup returns both the owning entry key and the key of the internal number
              // the public number hangs under.
              if(!Phonebook.GetKeysByPublicNumberRefId(dataEntry.m_lRefID, out phonebookEntryRefId, out internalNumberRefId))
              {
							  refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));
							  if(refId > -1)
							  {
                  if(dataEntry.m_bHide)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "Public Number is hidden ({0} / Ref {1} / Site {2})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
                  }
                  else
                  {
								    Phonebook.Data[refId].AddPublicNumber(dataEntry.m_lRefID, dataEntry.m_iInternalNumberId, dataEntry.m_strNumber);
								    _log.TraceInfo("UpdatePBXPhonebook", "Public Number added ({0} / Ref {1} / Site {2})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
                  }
							  }
                else
                {
								  _excludedEntries.Add(dataEntry.m_lRefID);
								  _log.TraceVerbose("UpdatePBXPhonebook", "Public Number skipped ({0} / Ref {1} / Site {2})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
                }
              }
              else
              {
                if(dataEntry.m_bHide)
                {
                  _log.TraceInfo("UpdatePBXPhonebook", "Public Number now hidden ({0} / Ref {1} / S {2})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iSiteID);
                  // Removal goes through the parent internal number, since public numbers are
                  // stored inside it rather than on the entry.
                  this.Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers.Remove(dataEntry.m_lRefID);
                }
                else
                {
  						    Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers[dataEntry.m_lRefID] = dataEntry.m_strNumber;
                  _log.TraceInfo("UpdatePBXPhonebook", "Public Number updated -> " + dataEntry.m_strNumber + " -> R " + dataEntry.m_lRefID + " / E " + dataEntry.m_EntityID.m_iEntityID + " / S " + dataEntry.m_EntityID.m_iSiteID);
                }
              }
            }
					}

					//Added and changed
					foreach(TPBXPhonebookExternalNumberData dataEntry in _cdsLib.PhonebookExternalNumberData)
					{
				    // Known external numbers are updated or removed according to the type the
				    // lookup reports; NumberType values other than the three handled here leave
				    // the number unchanged.
				    if(!_excludedEntries.Contains(dataEntry.m_lRefID))
				    {
              if(Phonebook.GetKeysByNumberRefId(dataEntry.m_lRefID, out phonebookEntryRefId, out internalNumberRefId, out numberType))
              {
                if(dataEntry.m_bHide)
                {
                  // Hiding removes the number from whichever collection its type stores it in.
                  if(numberType == PBXPhonebook.NumberType.ExternalInternal)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number now hidden '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    this.Phonebook.Data[phonebookEntryRefId].Numbers.Remove(dataEntry.m_lRefID);
                  }
                  else if(numberType == PBXPhonebook.NumberType.ExternalPublic)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number now hidden '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    this.Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers.Remove(dataEntry.m_lRefID);
                  }
                  else if(numberType == PBXPhonebook.NumberType.UnassignedExternalPublic)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublic Number now hidden '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    this.Phonebook.Data[phonebookEntryRefId].RemoveUnassignedExternalPublicNumber(dataEntry.m_lRefID);
                  }
                }
                else
                {
                  if(numberType == PBXPhonebook.NumberType.ExternalInternal)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number updated '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    // ExternalInternal numbers are stored like internal numbers, so their text is
                    // set through Numbers and InternalNumber.
                    Phonebook.Data[phonebookEntryRefId].Numbers[dataEntry.m_lRefID].InternalNumber = dataEntry.m_strNumber;
                  }
                  else if(numberType == PBXPhonebook.NumberType.ExternalPublic)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number updated '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
						        Phonebook.Data[phonebookEntryRefId].Numbers[internalNumberRefId].PublicNumbers[dataEntry.m_lRefID] = dataEntry.m_strNumber;
                  }
                  else if(numberType == PBXPhonebook.NumberType.UnassignedExternalPublic)
                  {
                    _log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublic Number updated '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    Phonebook.Data[phonebookEntryRefId].UpdateUnassignedExternalPublicNumber(dataEntry.m_lRefID, dataEntry.m_strNumber);
                  }
                }
              }
              else
              {
							  // New external numbers follow the full build's rule: no "+" and no
							  // "@" means ExternalInternal; otherwise ExternalPublic is tried and,
							  // when AddExternalNumber returns false, the number becomes an
							  // unassigned external public number.
							  refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, GetConvertedEntityType(dataEntry.m_EntityID.m_eQualifiedEntityType));
							  if(refId > -1)
							  {
                  if(!dataEntry.m_bHide)
                  {
                    // Same text test as the first external pass in BuildPBXPhonebook, e.g. "1234"
                    // is ExternalInternal while "+15550100" is not.
                    if(!dataEntry.m_strNumber.StartsWith("+") && !dataEntry.m_strNumber.Contains("@"))
                    {
								      Phonebook.Data[refId].AddExternalNumber(dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_strNumber, PBXPhonebook.NumberType.ExternalInternal);
								      _log.TraceInfo("UpdatePBXPhonebook", "ExternalInternal Number added '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    }
                    else if(!Phonebook.Data[refId].AddExternalNumber(dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_strNumber, PBXPhonebook.NumberType.ExternalPublic))
                    {
                      Phonebook.Data[refId].AddUnassignedExternalPublicNumber(dataEntry.m_lRefID, dataEntry.m_strNumber);
								      _log.TraceInfo("UpdatePBXPhonebook", "UnassignedExternalPublicNumber Number added '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    }
                    else
                    {
								      _log.TraceInfo("UpdatePBXPhonebook", "ExternalPublic Number added '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                    }
                  }
                  else
                  {
                    _log.TraceVerbose("UpdatePBXPhonebook", "External Number hidden '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                  }
							  }
                else
                {
								  // Numbers without an owner are excluded so later change sets
								  // skip them without another lookup.
								  _excludedEntries.Add(dataEntry.m_lRefID);
								  _log.TraceVerbose("UpdatePBXPhonebook", "External Number skipped '{0}' (R{1} / E{2} / S{3})", dataEntry.m_strNumber, dataEntry.m_lRefID, dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
                }
              }
            }
					}

					//Only update
					foreach(TPBXPhonebookStatusEntry2 dataEntry in _cdsLib.PhonebookStatusData)
					{
						// Status changes are applied to existing user entries only; a status with
						// no matching user raises a warning here, where the full build traces it
						// as verbose.
						refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
						if(refId > -1)
						{
							Phonebook.Data[refId].StateId = ResolveState(dataEntry.m_eStatus);
							_log.TraceInfo("UpdatePBXPhonebook", "New State '{0}' (St {1} / E {2} / S {3} / R {4})", Phonebook.Data[refId].Name, Phonebook.Data[refId].StateId, Phonebook.Data[refId].Id, Phonebook.Data[refId].SiteId, refId);
						}
						else
						{
  						_log.TraceWarning("UpdatePBXPhonebook", "State could not be assigned (E {0} / S {1})", dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
						}
					}

					//Only update
					foreach(TPBXPhonebookRichStatusEntry dataEntry in _cdsLib.PhonebookRichStatusData)
					{
						// Rich status follows the same User-type lookup and forwarding rules as in
						// BuildPBXPhonebook, and an unmatched record is traced as a warning.
						refId = Phonebook.GetRefIdByEntityIdAndSiteId(dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID, PBXPhonebook.EntityType.User);
            if(refId > -1)
            {
              Phonebook.Data[refId].FreeText = dataEntry.m_sAwayText;
							Phonebook.Data[refId].IsForwardingEnabled = dataEntry.m_bUnconditionalForwarding;
							Phonebook.Data[refId].IsForwardingToVoicemail = dataEntry.m_bUnconditionalForwardingToVoiceMail;

							// With ShowUserFwdNumber off the forwarding number is blanked on every
							// update, not just on first load.
							if(_generalData.ShowUserFwdNumber) Phonebook.Data[refId].ForwardingNumber = dataEntry.m_sForwardingNumber;
							else Phonebook.Data[refId].ForwardingNumber = String.Empty;

							_log.TraceInfo("UpdatePBXPhonebook", "RichStatus -> '{0}' (St {1} / E {2} / S {3})", Phonebook.Data[refId].Name, Phonebook.Data[refId].StateId, Phonebook.Data[refId].Id, Phonebook.Data[refId].SiteId);
            }
						else
						{
  						_log.TraceWarning("UpdatePBXPhonebook", "RichStatus could not be assigned -> E {0} / S {1}", dataEntry.m_EntityID.m_iEntityID, dataEntry.m_EntityID.m_iSiteID);
						}
					}

					//Sorting the contact list
					if(newEntries) Phonebook.Sort();

					//Copy over the identifier
					Phonebook.ServerProcessRef = _cdsLib.PhonebookServerProcessRef;
					// Storing the new server timestamp advances the change window, so the next
					// poll asks only for changes after this set.
					Phonebook.ServerTimeStamp = _cdsLib.PhonebookServerTimeStamp;

					_log.TraceInfo("UpdatePBXPhonebook", "Process completed successfully!");
					// Reached only when a change set was processed without an exception, which
					// tells LoadPBXPhonebook to regenerate states and checksum.
					return true;
				}
			}
			catch(Exception ex)
			{
				_log.TraceException(ex, true);
			}
			// No changes or a traced exception both return false; LoadPBXPhonebook treats either
			// as "nothing changed" and keeps the worker Running.
			return false;
		}


		/// <summary> Matches an entities CCID to SiteID </summary>
		public Int32 GetPhonebookSiteId(Guid uniqueSiteId)
		{
		  // Delegates to the server connection, so it needs InitialiseWorker to have created
		  // _cdsLib first.
		  return this._cdsLib.GetLocalSiteIdByUniqueSiteId(uniqueSiteId);
		}


		/// <summary> Translates the phonebook status of the server into the phonebook state </summary>
		public Int32 ResolveState(PhonebookStatus state)
		{
		  // Maps server presence to the state codes kept in entries and state rows, e.g.
		  // OnThePhone becomes Busy and Online becomes Available; any status not listed becomes
		  // Unknown.
		  switch(state)
			{
			  case PhonebookStatus.Meeting: return (Int32) PBXPhonebookStateEntry.States.InMeeting;
			  case PhonebookStatus.Offline: return (Int32) PBXPhonebookStateEntry.States.Offline;
			  case PhonebookStatus.Online: return (Int32) PBXPhonebookStateEntry.States.Available;
        case PhonebookStatus.OnThePhone: return (Int32) PBXPhonebookStateEntry.States.Busy;
        case PhonebookStatus.DoNotDisturb: return (Int32) PBXPhonebookStateEntry.States.DoNotDisturb;
        case PhonebookStatus.Away: return (Int32) PBXPhonebookStateEntry.States.Away;
			  default: return (Int32) PBXPhonebookStateEntry.States.Unknown;
			}
		}


		/// <summary> Translates the qualified entity type of the server into the phonebook entity type </summary>
		public PBXPhonebook.EntityType GetConvertedEntityType(QualilifiedEntityType type)
		{
			// Maps the server's qualified type to the type used in owner lookups; Ipphone counts
			// as a user, and any unlisted type falls back to GlobalPhonebook, so its numbers are
			// looked up among global phonebook entries.
			switch(type)
			{
				case QualilifiedEntityType.Global: return PBXPhonebook.EntityType.GlobalPhonebook;
				case QualilifiedEntityType.Ipphone: return PBXPhonebook.EntityType.User;
				case QualilifiedEntityType.UserGroup: return PBXPhonebook.EntityType.Group;
				case QualilifiedEntityType.Personal: return PBXPhonebook.EntityType.PersonalPhonebook;
				case QualilifiedEntityType.PhonebookSite: return PBXPhonebook.EntityType.Site;
				default: return PBXPhonebook.EntityType.GlobalPhonebook;
			}
		}


		public String GetEntityTypeName(Int32 id)
		{
			// Within this class it feeds the deletion trace; list type ids not listed give
			// "Unknown Entry".
			switch(id)
			{
				case (Int32) PBXPhonebookEntry.ListType.Phonebook: return "Global Phonebook Entry";
				case (Int32) PBXPhonebookEntry.ListType.User: return "User";
				case (Int32) PBXPhonebookEntry.ListType.Group: return "Group";
				case (Int32) PBXPhonebookEntry.ListType.LocalPhonebook: return "Personal Phonebook Entry";
				case (Int32) PBXPhonebookEntry.ListType.Site: return "Site";
				default: return "Unknown Entry";
			}
		}


    /// <summary>
    /// Decides whether a name is excluded, always false unless UseExclusions is set; a value ending
    /// in "#" matches any name containing it with every "#" removed, e.g. "Test#" matches "My Test
    /// Line", so a value of just "#" matches every name, while other values must equal the name
    /// exactly, case-sensitive.
    /// </summary>
    private bool isExclusion(string name)
    {
      if(!_generalData.UseExclusions) return false;

      foreach(Settings.ExclusionsRow excl in Main.ConfigData.Settings.Exclusions)
      {
        // Values are checked in row order and the first match wins.
        if(excl.Value.EndsWith("#"))
        {
          if(name.Contains(excl.Value.Replace("#", "")))
          {
            return true;
          }
        }
        else if(name == excl.Value)
        {
          return true;
        }
      }

      return false;
    }

		/// <summary> Removes all defined name filters from a contact name </summary>
		/// <returns>Returns the filtered name</returns>
		public static String ApplyNameFilter(String sName)
		{
			//Check if a name filter has been defined
			foreach(Settings.FiltersRow filter in ((DataTable) Main.ConfigData.Settings.Filters).Rows)
			{
				// Empty filter values are skipped, since String.Replace rejects an empty search
				// string; each remaining filter removes every occurrence in row order, e.g.
				// filters "Dr. " and " (Ext)" turn "Dr. Sales (Ext)" into "Sales".
				if(!String.IsNullOrEmpty(filter.Value))
				{
					if(sName.Contains(filter.Value))
					{
						sName = sName.Replace(filter.Value, String.Empty);
					}
				}
			}
			
			// The result is not trimmed, so a filter must include any surrounding spaces it is
			// meant to remove.
			return sName;
		}
	}
}
