/*
 * Writes application messages to the Windows event log under a source named after an IpPbxService
 * value. Each constructor runs Initialize, which checks for the source, creates it if missing and
 * records the outcome in _ipPbxEventLogState. LogInfo, LogWarning and LogError format the text,
 * then pass it to Log. Log writes nothing if initialization failed, adds MessageAppendix according
 * to the entry type and the constructor flag, and sends any write error to the trace instead of
 * the caller.
 */
using System;
using System.Diagnostics;

using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.Tools.Common
{
    public class IpPbxEventLog
    {
        //----------------------------------------------------------------------
        #region Private Member
        private static STraceInfo _log = new STraceInfo(new TraceSwitch("IpPbxELog", "EventLog", "2"), typeof(IpPbxEventLog), true);

        /// <summary>
        /// Set by Initialize, which both constructors call, to InitSucceeded or InitFailed; Log
        /// checks it on every call.
        /// </summary>
        private IpPbxEventLogState _ipPbxEventLogState;
        /// <summary>
        /// Taken from the enum's ToString(). IpPbxDC and DataCollector share the value 0, so both
        /// give the same source name.
        /// </summary>
        private string _ippbxEventSource;
        private bool _addAppendixToAllEntries;
        #endregion

        //----------------------------------------------------------------------
        #region Public Properties
        public string MessageAppendix { get; set; }
        #endregion

        //------------------------------------------------------------------------------
        #region C'tor
        /// <param name="eventSource">The event source.</param>
        public IpPbxEventLog(IpPbxService eventSource)
        {
            // Without the flag, only Warning and Error entries receive the appendix, and the
            // appendix starts empty.
            _addAppendixToAllEntries = false;
            _ippbxEventSource = eventSource.ToString();
            MessageAppendix = string.Empty;
            Initialize();
        }

        /// <param name="eventSource">The event source.</param>
        /// <param name="messageAppendix">The message appendix.</param>
        public IpPbxEventLog(IpPbxService eventSource, string messageAppendix, bool addAppendixToAllEntries)
        {
            _addAppendixToAllEntries = addAppendixToAllEntries;
            _ippbxEventSource = eventSource.ToString();
            MessageAppendix = messageAppendix;
            Initialize();
        }

        #endregion

        //------------------------------------------------------------------------------
        #region Private Functions

        private void Initialize()
        {
            try
            {
                // Creating a missing source can throw, for example when the process lacks rights
                // to register it. The catch below then marks the instance InitFailed instead of
                // letting the constructor fail.
                if (!System.Diagnostics.EventLog.SourceExists(_ippbxEventSource))
                {
                    _log.Trace("Init", "EventSource '{0}' does not exist. Source will be created.", _ippbxEventSource);
                    System.Diagnostics.EventLog.CreateEventSource(_ippbxEventSource, string.Empty);
                }
                else
                {
                    _log.TraceVerbose("Init", "EventSource '{0}' already exists", _ippbxEventSource);
                }

                _ipPbxEventLogState = IpPbxEventLogState.InitSucceeded;
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
                _ipPbxEventLogState = IpPbxEventLogState.InitFailed;
            }
        }

        private bool IsInitialized()
        {
            if (_ipPbxEventLogState == IpPbxEventLogState.InitSucceeded)
                return true;

            return false;
        }

        private void Log(string message, EventLogEntryType type)
        {
            // After a failed Initialize, each call returns silently, so messages are dropped
            // rather than raising an error.
            if (!IsInitialized())
                return;

            // Example: message "Login failed" with appendix "(node 2)" and type Error is written
            // as "Login failed (node 2)". An Information entry keeps only "Login failed" unless
            // _addAppendixToAllEntries is true.
            if (!string.IsNullOrWhiteSpace(MessageAppendix))
            {
                //Just write the subset of messages - otherwise the event log will become full with Information events
                if (_addAppendixToAllEntries || type == EventLogEntryType.Error || type == EventLogEntryType.Warning)
                    message = string.Format("{0} {1}", message, MessageAppendix);
            }

            try
            {
                // A write failure, such as a full or inaccessible log, is only traced and never
                // reaches the caller.
                EventLog.WriteEntry(_ippbxEventSource, message, type);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
        }
        #endregion

        //------------------------------------------------------------------------------
        #region Public Functions

        public void LogInfo(string message, params object[] args)
        {
            // string.Format runs outside Log's try block, so a bad format string or a missing
            // argument throws to the caller. Text containing braces also needs escaping even when
            // no args are passed.
            message = string.Format(message, args);
            Log(message, EventLogEntryType.Information);
        }

        public void LogWarning(string message, params object[] args)
        {
            message = string.Format(message, args);
            Log(message, EventLogEntryType.Warning);
        }

        public void LogError(string message, params object[] args)
        {
            message = string.Format(message, args);
            Log(message, EventLogEntryType.Error);
        }
        #endregion

        //------------------------------------------------------------------------------
        #region Public Enums
        public enum IpPbxEventLogState
        {
            NotInitialized = 0,
            InitSucceeded = 1,
            InitFailed = 2,
        }
        /// <summary>
        /// Alias members share one value, so a switch can hold a case for only one of the two
        /// names.
        /// </summary>
        public enum IpPbxService
        {
            IpPbxDC = 0,
            DataCollector = IpPbxDC,
        }
        #endregion
    }
}
