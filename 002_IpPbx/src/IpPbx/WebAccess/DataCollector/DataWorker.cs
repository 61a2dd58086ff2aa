/*
 * Serves one configured PBX server's data to the web access layer: the constructor starts a
 * background thread that connects a CDSlib for that server, and the public methods then forward
 * user requests to it and turn its results into web contract objects. Phonebook, call list and
 * presence results are merged with the shared PhonebookWorker data, optionally run through
 * PBXPhonebookWorker name filters, and have numbers rewritten to "+" form. Most methods log
 * failures and return null or false, while GetPhonebook rethrows them as WABaseException so the
 * caller gets a response code. Every public method dereferences _cdsLib, so none of them should
 * run until WorkerState reports Ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using IpPbx.WebAccess.Contract;
using IpPbx.WebAccess.DataCollector.Core;
using static IpPbx.WebAccess.DataCollector.Core.Main;
using IpPbx.WebAccess.Tools.Common;
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;
using IpPbx.WebAccess.Tools.Exceptions;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.DataCollector
{
	public class DataWorker
	{
		/// <summary>
		/// Slots kept free for personal phonebook entries when GetPhonebook fills a limited result
		/// with global entries first.
		/// </summary>
		private const int MinPersonalPhonebookEntryCount = 100;

		private static STraceInfo _log = new STraceInfo(new TraceSwitch("DataWorker", "DataWorker", "2"), typeof(DataWorker), true);

		/// <summary>
		/// Assigned only inside Initialise on the worker thread, so it stays null until that thread
		/// has started.
		/// </summary>
		private CDSlib _cdsLib;
		/// <summary>
		/// The login row found at the index given by the server id.
		/// </summary>
		private Settings.LoginsRow _loginData;
		private Thread _dataWorkerThread;

		private int _serverId;

		/// <summary>
		/// Set to Ready when the connection succeeds, to Error when Initialise fails, and to
		/// Stopped by the finalizer; callers poll it through WorkerState.
		/// </summary>
		private IpPbxUtilities.WorkerState _workerState;

		public IpPbxUtilities.WorkerState WorkerState
		{
			get { return _workerState; }
			set { _workerState = value; }
		}

		public string IpPbxPicturePath { get; set; }

		public DataWorker(int serverId)
		{
			_serverId = serverId;

			// Synchronize login data
			_loginData = ConfigData.Settings.Logins[_serverId];

			IpPbxPicturePath = Path.Combine(ConfigData.Settings.General[0].WebPath, @"userpics", @"ippbx");

			// Connection retries can sleep for minutes, so they run on a background thread that
			// does not keep the process alive and does not block the constructor.
			_dataWorkerThread = new Thread(Initialise);
			_dataWorkerThread.Name = "DataWorker" + _serverId;
			_dataWorkerThread.IsBackground = true;
			_dataWorkerThread.Start();
		}

		/// <summary>
		/// Runs only when the garbage collector finalizes the object: it marks the worker Stopped
		/// and logs the login name.
		/// </summary>
		~DataWorker()
		{
			_workerState = IpPbxUtilities.WorkerState.Stopped;
			_log.Trace("dtor", @"DataWorker '" + _loginData.Name + @"' stopped");
		}

		/// <summary>
		/// Connects the CDS client, retrying every 30 seconds until the configured retry timeout is
		/// used up; any failure, including running out of retries, ends in the Error state instead
		/// of escaping the thread.
		/// </summary>
		private void Initialise()
		{
			try
			{
				var cdsConnected = false;

				var retryTimeout = ConfigData.Settings.General[0].ConnectionRetryTimeout;

				_cdsLib = new CDSlib(_serverId);

				// Each attempt takes 30 off the budget, so a timeout of 90 gives attempts at 90,
				// 60, 30 and 0, four in all; a negative timeout gives no attempt and goes straight
				// to the exception below.
				while (retryTimeout >= 0 && !cdsConnected)
				{
					cdsConnected = _cdsLib.Connect();

					retryTimeout -= 30;

					if (!cdsConnected)
					{
						_log.TraceWarning("Initialise", @"DataWorker CDS Connection failed ({0}). Retry in 30 seconds...",
						                  _loginData.Name);
						Thread.Sleep(30000);
					}
				}

				if (!cdsConnected)
				{
					// Thrown so the catch block below sets the Error state and logs it.
					throw new Exception(@"DataWorker CDS Connection failed (" + _loginData.Name + @"). No retry left. Sorry, I am dead :-(");
				}

				_workerState = IpPbxUtilities.WorkerState.Ready;

				_log.TraceInfo("Initialise", @"DataWorker initalisation completed ({0})", _loginData.Name);
			}
			catch (Exception ex)
			{
				_workerState = IpPbxUtilities.WorkerState.Error;
				_log.TraceException(ex);
				_log.TraceError("Initialise", @"DataWorker initalisation failed ({0})", _loginData.Name);
			}
		}

		public UserData Login(string username, string hashedPassword, string nonce, Version applicationVersion)
		{
			return _cdsLib.Login(username, hashedPassword, nonce, applicationVersion);
		}

		public void SetUserData(string newPassword, UserData currentUserData)
		{
			_cdsLib.SetUserData(newPassword, currentUserData);
		}

		public Forwardings GetForwardings(int userid)
		{
			return _cdsLib.GetForwardings(userid);
		}

		/// <summary>
		/// Dispatches on the forwarding type to the matching CDS setter; the result is true only
		/// when that setter reports success, and false for an unhandled type, a failed call or an
		/// exception.
		/// </summary>
		public bool SetForwarding(int userId, ForwardingEntry data)
		{
			try
			{
				// Changes the caller's entry: a voicemail forwarding is stored with the literal
				// number "voicemail".
				if (data.ToVoicemail)
				{
					data.Number = "voicemail";
				}

				switch (data.TypeId)
				{
					case ForwardingEntry.Type.BusyForwarding:
						if (_cdsLib.SetBusyFwd(userId, data.Number, data.Enabled))
						{
							return true;
						}
						break;
					case ForwardingEntry.Type.NoReplyForwarding:
						if (_cdsLib.SetNoReplyFwd(userId, data.Number, data.WaitTime, data.Enabled))
						{
							return true;
						}
						break;
					case ForwardingEntry.Type.UnconditionalForwarding:
						if (_cdsLib.SetUnconditionalFwd(userId, data.Number, data.Enabled))
						{
							return true;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return false;
		}

		/// <summary>
		/// Copies the user's personal phonebook from CDS into the web type, keeping id, hide flag,
		/// name and search number; a null from CDS or any exception gives null.
		/// </summary>
		public PersonalPhonebook GetPersonalPhonebook(int userId)
		{
			try
			{
				var cdsUserPhonebook = _cdsLib.GetPersonalPhonebook(userId);
				if (cdsUserPhonebook == null)
				{
					return null;
				}

				var webUserPhonebook = new PersonalPhonebook();
				foreach (UserPhoneBookEntry entry in cdsUserPhonebook)
				{
					webUserPhonebook.Add(new PersonalPhonebookEntry(entry.EntryID, entry.Hide, entry.Name, entry.SearchNumber));
				}

				cdsUserPhonebook = null;

				return webUserPhonebook;
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return null;
		}

		/// <summary>
		/// Builds a phonebook from the shared global phonebook (users, groups and global entries)
		/// plus the user's personal phonebook, keyed by RefId. A limit of zero or less means no
		/// limit. The result is null when the computed checksum equals the caller's, which means
		/// the client's copy has not changed.
		/// </summary>
		public PBXPhonebook GetPhonebook(UserData userData, bool addUsers, bool addGroups, bool addGlobalPhonebook, bool addPersonalPhonebook, Int64 checksum, int limit)
		{
			try
			{
				if (!addUsers && !addGroups && !addGlobalPhonebook && !addPersonalPhonebook)
				{
					throw new WABaseException(IpPbxResponseCode.NoContent, "All 'Add' parameters are false. Nothing to do.");
				}

				// A negative limit is clamped to 0, which turns both limit checks below off.
				limit = Math.Max(0, limit);

				// Get app server phonebook
				var nativePhonebook = new PBXPhonebook();

				var phonebookEntryCount = 0;

				if (addUsers || addGroups || addGlobalPhonebook)
				{
					foreach (var entry in PhonebookWorker.Phonebook.Data.Values)
					{
						// Limit result set size
						if ((addUsers && entry.Type == (Int32) PBXPhonebookEntry.ListType.User) || (addGroups && entry.Type == (Int32) PBXPhonebookEntry.ListType.Group) || (addGlobalPhonebook && entry.Type == (Int32) PBXPhonebookEntry.ListType.Phonebook))
						{
							// Entries are cloned so that later changes, such as sorting or
							// trimming, do not touch the shared PhonebookWorker data.
							nativePhonebook.Data.Add(entry.RefId, entry.Clone());
							phonebookEntryCount++;
						}

						// Limit result set size to provided limit - MinPersonalPhonebookEntryCount. 
						// It might happend, that in the personal phonebook are more entries as we have left. 
						// These will be skipped by the for..each statement below. 
						if (limit > 0 && phonebookEntryCount >= limit - MinPersonalPhonebookEntryCount)
						{
							break;
						}
					}
				}

				// Provide global and dirctory phonebook checksum. 
				// Actually we cannot provide a separate checksum.
				nativePhonebook.Checksum = PhonebookWorker.Phonebook.Checksum;

				// Get user's personal phonebook and add it to the pbx phonebook
				if (addPersonalPhonebook)
				{
					var cdsPersonalPhonebook = _cdsLib.GetPersonalPhonebook(userData.UserId);
					if (cdsPersonalPhonebook == null)
					{
						// Don't return null here because we would return all Entrys of the global phonebook for this user...
						throw new WABaseException(IpPbxResponseCode.InternalServerError, "Personal Phonebook is null");
					}

					foreach (UserPhoneBookEntry cdsPersonalPhonebookEntry in cdsPersonalPhonebook)
					{
						var phonebookEntry = new PBXPhonebookEntry();

						// The personal entry's UserID goes into Id, and the entry's own id goes
						// into EntityID below.
						phonebookEntry.Id = cdsPersonalPhonebookEntry.UserID;

						if (ConfigData.Settings.General[0].UseFiltersForPBXPhonebook)
						{
							phonebookEntry.Name = PBXPhonebookWorker.ApplyNameFilter(cdsPersonalPhonebookEntry.Name);
						}
						else
						{
							phonebookEntry.Name = cdsPersonalPhonebookEntry.Name;
						}

						phonebookEntry.MailAddress = string.Empty;
						phonebookEntry.SiteId = -1;

						phonebookEntry.RefId = -1;
						phonebookEntry.PhonebookNumber = cdsPersonalPhonebookEntry.SearchNumber;
						phonebookEntry.EntityID = cdsPersonalPhonebookEntry.EntryID;
						phonebookEntry.Type = (Int32) PBXPhonebookEntry.ListType.LocalPhonebook;
						phonebookEntry.Timestamp = 0;

						// A fake object reference is necessary for Personal Phonebook Entries
						// should be uniqe for the client...
						phonebookEntry.RefId = cdsPersonalPhonebookEntry.EntryID + 1000000;

						nativePhonebook.Data.Add(phonebookEntry.RefId, phonebookEntry);

						// Update checksum with personal phonebook's
						nativePhonebook.Checksum += phonebookEntry.GetHashCode();

						phonebookEntryCount++;

						// Counts global and personal entries together, so with limit 500 and 400
						// global entries at most 100 personal ones are added.
						if (limit > 0 && phonebookEntryCount >= limit)
						{
							break;
						}
					}

					// Sorting runs only when personal entries were merged in.
					nativePhonebook.Sort();

					cdsPersonalPhonebook = null;
				}

				return (nativePhonebook.Checksum == checksum) ? null : nativePhonebook;
			}
			catch (WABaseException waEx)
			{
				_log.TraceException(waEx);
				throw;
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);

				throw new WABaseException(IpPbxResponseCode.InternalServerError, ex);
			}
		}

		/// <summary>
		/// Returns caller list entries strictly newer than the given Unix timestamp, converted into
		/// journal entries of type 1. Entries that are null or not newer are skipped. The result's
		/// Timestamp stays at the passed value when nothing is newer.
		/// </summary>
		public CallJournal GetCallerList(UserData userData, Int64 timestamp)
		{
			_log.TraceInfo("GetCallerList", "{0} ({1})", userData.Username, userData.UserId);

			try
			{
				var cdsCallerlist = _cdsLib.GetCallerList(userData.UserId);
				if (cdsCallerlist == null)
				{
					_log.TraceWarning("GetCallerList", "{0} ({1}) failed. List is NULL.", userData.Username, userData.UserId);
					return null;
				}

				var callerList = new CallJournal();
				CallJournalEntry entry;

				var isFirst = true;

				callerList.Timestamp = timestamp;
				foreach (UserPhoneCallListEntry callerListEntry in cdsCallerlist)
				{
					if (callerListEntry != null)
					{
						// Strictly greater: an entry whose time equals the timestamp is left out,
						// so passing back the last returned timestamp does not repeat that entry.
						if (IpPbxUtilities.GetUnixTimestamp(callerListEntry.DateTimeUTC.DateTime) > timestamp)
						{
							// Timestamp takes the time of the first qualifying entry in the order
							// CDS returns them, not the largest time found.
							if (isFirst)
							{
								callerList.Timestamp = IpPbxUtilities.GetUnixTimestamp(callerListEntry.DateTimeUTC.DateTime);
								isFirst = false;
							}

							entry = new CallJournalEntry();
							entry.Type = 1;
							entry.UtcDate = callerListEntry.DateTimeUTC.DateTime;
							entry.DateString = IpPbxUtilities.GetConvertedDateTimeString(callerListEntry.DateTimeUTC.DateTime,
							                                                             userData.DeviceData.Language,
							                                                             userData.DeviceData.TimeZoneOffset,
							                                                             ConfigData.Settings.General[0].UseLongDateTimeFormat);

							if (ConfigData.Settings.General[0].UseFiltersForCallerLists)
							{
								entry.CallingName = PBXPhonebookWorker.ApplyNameFilter(callerListEntry.CallingName);
							}
							else
							{
								entry.CallingName = callerListEntry.CallingName;
							}

							// Both numbers are rewritten to "+" form through MakeCanonicalNumber
							// using the user's dialing prefixes.
							entry.CallingNumber = MakeCanonicalNumber(callerListEntry.CallingNumber, userData);

							entry.CalledName = callerListEntry.CalledName;
							entry.CalledNumber = MakeCanonicalNumber(callerListEntry.CalledNumber, userData);
							entry.State = Convert.ToInt16(callerListEntry.State);
							entry.CallbackState = Convert.ToInt16(callerListEntry.CallbackState);

							// The contract stores the viewed flag as 1 or 0 and not as a bool.
							if (callerListEntry.Viewed)
							{
								entry.Viewed = 1;
							}
							else
							{
								entry.Viewed = 0;
							}

							callerList.Entries.Add(entry);
						}
					}
				}
				_log.TraceInfo("GetCallerList", "{0} ({1}) - Entries: {2}", userData.Username, userData.UserId, callerList.Entries.Count);
				cdsCallerlist = null;
				return callerList;
			}
			catch (NullReferenceException nrEx)
			{
				_log.TraceException(nrEx);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return null;
		}

		public bool ClearCallerList(int userId)
		{
			_log.TraceInfo("ClearCallerList", "({0})", userId);

			try
			{
				return _cdsLib.ClearCallerList(userId);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return false;
		}

		/// <summary>
		/// Works like GetCallerList but reads the redial list, creates type 2 entries and keeps the
		/// redial item id; only the called side is filled in.
		/// </summary>
		public CallJournal GetRedialList(UserData userData, Int64 timestamp)
		{
			_log.TraceInfo("GetRedialList", "{0} ({1})", userData.Username, userData.UserId);

			try
			{
				var cdsRedialList = _cdsLib.GetRedialList(userData.UserId);
				if (cdsRedialList == null)
				{
					_log.TraceWarning("GetRedialList", "{0} ({1}) failed. List is NULL.", userData.Username, userData.UserId);
					return null;
				}

				var redialList = new CallJournal();
				CallJournalEntry entry;

				var isFirst = true;

				redialList.Timestamp = timestamp;
				foreach (RedialItemEntry redialItem in cdsRedialList)
				{
					if (redialItem != null)
					{
						if (IpPbxUtilities.GetUnixTimestamp(redialItem.DateTimeUTC.DateTime) > timestamp)
						{
							if (isFirst)
							{
								redialList.Timestamp = IpPbxUtilities.GetUnixTimestamp(redialItem.DateTimeUTC.DateTime);
								isFirst = false;
							}

							entry = new CallJournalEntry();
							entry.Type = 2;
							entry.Id = redialItem.Id;
							entry.UtcDate = redialItem.DateTimeUTC.DateTime;
							entry.DateString = IpPbxUtilities.GetConvertedDateTimeString(redialItem.DateTimeUTC.DateTime,
							                                                             userData.DeviceData.Language,
							                                                             userData.DeviceData.TimeZoneOffset,
							                                                             ConfigData.Settings.General[0].UseLongDateTimeFormat);

							if (ConfigData.Settings.General[0].UseFiltersForRedialLists)
							{
								entry.CalledName = PBXPhonebookWorker.ApplyNameFilter(redialItem.Name);
							}
							else
							{
								entry.CalledName = redialItem.Name;
							}
							entry.CalledNumber = MakeCanonicalNumber(redialItem.Number, userData);
							redialList.Entries.Add(entry);
						}
					}
				}
				_log.TraceInfo("GetRedialList", "{0} ({1}) - Entries: {2}", userData.Username, userData.UserId, redialList.Entries.Count);
				cdsRedialList = null;
				return redialList;
			}
			catch (NullReferenceException nrEx)
			{
				_log.TraceException(nrEx);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return null;
		}

		public bool ClearRedialList(int userId)
		{
			_log.TraceInfo("ClearRedialList", "({0})", userId);

			try
			{
				return _cdsLib.ClearRedialList(userId);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return false;
		}

		/// <summary>
		/// Merges the redial and caller lists that are newer than the timestamp into one journal,
		/// newest first, and takes the newest entry's timestamp as the next one; a failure of
		/// either list gives null.
		/// </summary>
		public CallJournal GetCallJournal(UserData userData, Int64 timestamp)
		{
			_log.TraceInfo("GetCallJournal", "{0} ({1})", userData.Username, userData.UserId);

			try
			{
				var callJournal = new CallJournal();
				callJournal.Timestamp = timestamp;

				var redialList = GetRedialList(userData, timestamp).Entries;
				if (redialList == null)
				{
					return null;
				}
				callJournal.Entries.AddRange(redialList);

				var callerList = GetCallerList(userData, timestamp).Entries;
				if (callerList == null)
				{
					return null;
				}
				callJournal.Entries.AddRange(callerList);

				// The comparison runs e2 against e1, so the order is descending by UtcDate and
				// index 0 holds the most recent call.
				callJournal.Entries.Sort(delegate (CallJournalEntry e1, CallJournalEntry e2) { return e2.UtcDate.CompareTo(e1.UtcDate); });

				// Set new timestamp
				if (callJournal.Entries != null && callJournal.Entries.Count > 0)
				{
					callJournal.Timestamp = callJournal.Entries[0].DateTimestamp;
				}
				_log.TraceInfo("GetCallJournal", "{0} ({1}) - Entries: {2}", userData.Username, userData.UserId, callJournal.Entries.Count);

				return callJournal;
			}
			catch (NullReferenceException nrEx)
			{
				_log.TraceException(nrEx);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return null;
		}

		/// <summary>
		/// Clears both lists; because &amp;&amp; stops early, a failed caller list clear leaves the
		/// redial list as it was, and the result is false.
		/// </summary>
		public bool ClearCallJournal(int userId)
		{
			_log.TraceInfo("ClearCallJournal", "({0})", userId);

			try
			{
				if (_cdsLib.ClearCallerList(userId) && _cdsLib.ClearRedialList(userId))
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return false;
		}

		/// <summary>
		/// Reads the user's presence from CDS, attaches the user picture and its hash, and takes
		/// StateId and Forwarding from the shared phonebook entry; null comes back when CDS gives
		/// none, when the phonebook worker is not ready, or on an exception.
		/// </summary>
		public UserPresenceDataEntry GetUserPresenceData(UserData userData, string currentUserPictureHash)
		{
			try
			{
				_log.TraceInfo("GetUserPresenceData", "{0} / UserId {1} / PbRefId {2} / PicHash {3}", userData.Username, userData.UserId,
				               userData.PhonebookEntryRefId, currentUserPictureHash);

				var cdsUserPresenceData = _cdsLib.GetUserPresenceData(userData.UserId);
				if (cdsUserPresenceData == null)
				{
					return null;
				}

				string pictureHash;
				// The picture is always loaded, then blanked below when the client already holds
				// it.
				cdsUserPresenceData.PictureData = GetUserPicture(userData, out pictureHash);
				cdsUserPresenceData.PictureHash = pictureHash;

				// Do not send picture data if the requested hash is equal to the users hash!
				if (cdsUserPresenceData.PictureHash == currentUserPictureHash)
				{
					cdsUserPresenceData.PictureData = string.Empty;
				}

				// Checked after the picture is loaded, so a not-ready phonebook still costs a
				// picture fetch before null is returned.
				if (!PhonebookWorker.IsWorkerReady)
				{
					_log.TraceWarning("GetUserPresenceData", "PBXPhonebookEntry for user '{0}' ({1}) is null because the PhonebookWorker is NOT ready",
					                  userData.Username, userData.UserId);
					return null;
				}

				var phonebookEntry = PhonebookWorker.GetPhonebookEntry(userData.PhonebookEntryRefId);

				if (phonebookEntry == null)
				{
					// With no phonebook entry the state becomes 0 and the forwarding empty, and
					// the result is still returned.
					cdsUserPresenceData.StateId = 0;
					cdsUserPresenceData.Forwarding = "";
					_log.TraceWarning("GetUserPresenceData", "PBXPhonebookEntry for user '{0}' ({1}) is null. Returning defaults.", userData.Username,
					                  userData.UserId);
				}
				else
				{
					cdsUserPresenceData.StateId = phonebookEntry.StateId;
					cdsUserPresenceData.Forwarding = phonebookEntry.Forwarding;
				}

				// Building the trace text is skipped unless verbose tracing is on.
				if (_log.TraceSwitch.TraceVerbose)
				{
					_log.TraceVerbose("GetUserPresenceData", cdsUserPresenceData.GetTraceText());
				}

				return cdsUserPresenceData;
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return null;
		}

		/// <summary>
		/// Gets the first picture CDS lists for the user and its data and hash; no picture, a null
		/// from CDS or an exception all give empty strings for both the data and the hash.
		/// </summary>
		private string GetUserPicture(UserData userData, out string userPictureHash)
		{
			userPictureHash = string.Empty;

			try
			{
				var cdsUserPictureList = _cdsLib.GetUserPictureList(userData.UserId, true);
				if (cdsUserPictureList == null || cdsUserPictureList.Count == 0)
				{
					_log.TraceInfo("GetUserPicture", "No user picture found for '{0}' ({1})", userData.UserId, userData.Username);
					return string.Empty;
				}

				if (cdsUserPictureList.Count > 1)
				{
					_log.TraceWarning("GetUserPicture", "Multiple user pictures found for '{0}' ({1}). Using first one.", userData.UserId,
					                  userData.Username);
				}

				var cdsUserPicture = cdsUserPictureList[0];
				_log.TraceInfo("GetUserPicture", @"User picture found for '{0}' (UserID {1} / {2} / LastModifiedUTC {3})", userData.Username,
				               userData.UserId, cdsUserPicture.Name, cdsUserPicture.LastModificationUTC.DateTime);

				var cdsUserPictureData = _cdsLib.GetUserPictureData(cdsUserPicture, out userPictureHash);

				if (cdsUserPictureData == null)
				{
					cdsUserPictureData = string.Empty;
				}

				if (userPictureHash == null)
				{
					userPictureHash = string.Empty;
				}

				return cdsUserPictureData;
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return string.Empty;
		}

		/// <summary>
		/// Offline only unregisters the device. Every other state first registers the device, then
		/// sets the rich presence flags: InOffice clears both, Away sets the first, DoNotDisturb
		/// sets the second. Any other state registers only and returns true. A failed step returns
		/// false at once.
		/// </summary>
		public bool SetUserState(UserData userData, IpPbxUtilities.UserState newUserState)
		{
			try
			{
				if (newUserState == IpPbxUtilities.UserState.Offline)
				{
					if (_cdsLib.UnregisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId))
					{
						_log.TraceInfo("SetUserState", "Device unregistered {0} ({1}) / AppId {2} / DeviceAppId {3}",
						               userData.Username, userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.DeviceAppId);
						return true;
					}

					_log.TraceError("SetUserState", "Device unregistration failed for {0} ({1}) / AppId {2} / DeviceAppId {3}",
					                userData.Username, userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.DeviceAppId);
					return false;
				}

				if (!_cdsLib.RegisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.Name,
				                                  userData.DeviceData.HostAddress, userData.ApplicationVersion.ToString(),
				                                  userData.DeviceData.Language, userData.DeviceData.OperatingSystem,
				                                  userData.DeviceData.OperatingSystemVersion))
				{
					return false;
				}

				// Set in office rich presence state
				if (newUserState == IpPbxUtilities.UserState.InOffice)
				{
					if (!_cdsLib.SetUserRichPresenceState(userData.UserId, false, false))
					{
						return false;
					}
				}

				// Set away rich presence state
				if (newUserState == IpPbxUtilities.UserState.Away)
				{
					if (!_cdsLib.SetUserRichPresenceState(userData.UserId, true, false))
					{
						return false;
					}
				}

				// Set do not disturb rich presence state
				if (newUserState == IpPbxUtilities.UserState.DoNotDisturb)
				{
					if (!_cdsLib.SetUserRichPresenceState(userData.UserId, false, true))
					{
						return false;
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return false;
		}

		public bool SetUserFreeText(int userId, string freeText)
		{
			try
			{
				return _cdsLib.SetUserFreeText(userId, freeText);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return false;
		}

		/// <summary>
		/// Decodes the base64 image into a PNG under the TEMP folder and hands the folder and file
		/// name to CDS, then deletes the file; an exception gives false.
		/// </summary>
		public bool SetUserPicture(UserData userData, string imageData)
		{
			var result = false;

			try
			{
				_log.TraceInfo("SetUserPicture", "{0} ({1})", userData.Username, userData.UserId);

				var tempPath = Environment.GetEnvironmentVariable("TEMP");
				// The user id and a timestamp to the second make the name; two uploads for the
				// same user within one second produce the same name.
				var tempFileName = string.Format(@"IpPbxTempUserPicture{0}_{1}.png", userData.UserId,
				                                 DateTime.Now.ToString(@"yyyyMMddHHmmss"));
				var tempFilePath = Path.Combine(tempPath, tempFileName);

				_log.TraceVerbose("SetUserPicture", "Temp File Path: '{0}'", tempFilePath);

				IpPbxUtilities.CreateFileFromBase64String(imageData, tempFilePath, true);

				result = _cdsLib.SetUserPicture(userData, tempPath, tempFileName, @"IpPbxMobile_UserPicture.png");

				File.Delete(tempFilePath);
				_log.TraceVerbose("SetUserPicture", "Temp File deleted ('{0}')", tempFilePath);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);
			}

			return result;
		}

		public void RemoveUserPicture(UserData userData)
		{
			_log.TraceInfo("RemoveUserPicture", "{0} ({1})", userData.Username, userData.UserId);
			_cdsLib.RemoveUserPicture(userData);
		}

		/// <summary>
		/// Rewrites a dialed number to "+" form using the user's PLAP, international and
		/// long-distance prefixes, country code and area code. Numbers that are empty, already
		/// contain "+", contain "@" or do not start with the PLAP come back unchanged.
		/// </summary>
		private string MakeCanonicalNumber(string number, UserData userData)
		{
			if (string.IsNullOrEmpty(number))
			{
				_log.TraceWarning("MakeCanonicalNumber", "Provided number value is null or empty");
				return number;
			}

			if (userData == null)
			{
				_log.TraceWarning("MakeCanonicalNumber", "Provided userData is null. A conversion is not possible.");
				return number;
			}

			_log.TraceVerbose("MakeCanonicalNumber", "In: '{0}'", number);

			// Check if number is in canonical format
			if (number.Contains(@"+"))
			{
				_log.TraceVerbose("MakeCanonicalNumber", "Number is already in canonical format");
				return number;
			}

			// Check if number is sip address
			if (number.Contains(@"@"))
			{
				_log.TraceVerbose("MakeCanonicalNumber", "Provided number value is a SIP URI and cannot be converted");
				return number;
			}

			// Check for starting PLAP
			if (!number.StartsWith(userData.Plap))
			{
				_log.TraceVerbose("MakeCanonicalNumber",
				                  "Provided number value does not start with the public line access prefix of the user. A conversion is not possible.");
				return number;
			}

			// Try to convert
			try
			{
				// Remove leading PLAP
				number = number.Substring(userData.Plap.Length);

				// Local format: "+" <Int prefix> <Number>
				if (number.StartsWith(userData.IntPrefix))
				{
					return string.Format(@"+{0}", number.Substring(userData.IntPrefix.Length));
				}

				// Local format: "+" <Country code> <Longdist prefix> <Area code> <subscriber number>
				if (number.StartsWith(userData.LongDistPrefix))
				{
					return string.Format(@"+{0}{1}", userData.CountryCode, number.Substring(userData.LongDistPrefix.Length));
				}

				// Local format: "+" <Country code> [Area code] <subscriber number>
				// Emergency call (Germany)
				if (number.Substring(0, 2).Equals(@"11"))
				{
					return number;
				}
				else
				{
					return string.Format(@"+{0}{1}{2}", userData.CountryCode, userData.AreaCode, number);
				}
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);

				_log.TraceError("MakeCanonicalNumber", "Conversion failed");
			}

			return number;
		}

		/// <summary>
		/// Registers the user's current device with its name, address, app version, language and OS
		/// details; an exception is logged and gives false.
		/// </summary>
		public bool RegisterMobileDevice(UserData userData)
		{
			try
			{
				return _cdsLib.RegisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId, userData.DeviceData.Name,
				                                    userData.DeviceData.HostAddress,
				                                    userData.ApplicationVersion.ToString(), userData.DeviceData.Language,
				                                    userData.DeviceData.OperatingSystem,
				                                    userData.DeviceData.OperatingSystemVersion);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);

				_log.TraceError("RegisterMobileDevice", "Failed for '{0}' ({1})", userData.Username, userData.UserId);
			}

			return false;
		}

		/// <summary>
		/// Removes only the device that matches the user's DeviceAppId; an exception gives false.
		/// </summary>
		public bool UnregisterMobileDevice(UserData userData)
		{
			try
			{
				return _cdsLib.UnregisterMobileDevice(userData.UserId, userData.DeviceData.DeviceAppId);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);

				_log.TraceError("UnregisterMobileDevice", "Failed for '{0}' ({1}) with DeviceAppId '{2}'", userData.Username, userData.UserId,
				                userData.DeviceData.DeviceAppId);
			}

			return false;
		}

		/// <summary>
		/// Passes only the user id to CDS, so every mobile device of that user is affected; an
		/// exception gives false.
		/// </summary>
		public bool UnregisterAllMobileDevices(UserData userData)
		{
			try
			{
				return _cdsLib.UnregisterAllMobileDevices(userData.UserId);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);

				_log.TraceError("UnregisterAllMobileDevices", "Failed for '{0}' ({1})", userData.Username, userData.UserId);
			}

			return false;
		}

		/// <summary>
		/// Like UnregisterAllMobileDevices but calls the CDS method for all of the user's devices;
		/// an exception gives false.
		/// </summary>
		public bool UnregisterAllUserDevices(UserData userData)
		{
			try
			{
				return _cdsLib.UnregisterAllUserDevices(userData.UserId);
			}
			catch (Exception ex)
			{
				_log.TraceException(ex);

				_log.TraceError("UnregisterAllUserDevices", "Failed for '{0}' ({1})", userData.Username, userData.UserId);
			}

			return false;
		}
	}
}
