/*
 * Writes messages to the Windows event log under a source named by the IpPbxService value's
 * ToString text. InitEventSources registers that source if it is missing. The static Log overloads
 * then write either plain text, a localized resource string, or a message-table event built from a
 * message ID, an optional category and insertion strings. Every method catches any exception and
 * sends it to a private trace, so event-log failures never reach callers.
 */
using System;
using System.Diagnostics;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;

public class DCEventLog
{
    public enum IpPbxService
    {
        IpPbxDC // Data Collector
    } ;

    /// <summary>
    /// Fallback trace, because the event log cannot be used to report its own failures.
    /// </summary>
    private static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("DCEventLog", "DCEventLog", "2"), typeof (DCEventLog), true);

    public DCEventLog()
    {
    }

    public static void InitEventSources()
    {
        try
        {
            // Creating a source that already exists throws, so existence is checked first. Either
            // call can fail without enough rights, which lands in the catch.
            if (!EventLog.SourceExists(IpPbxService.IpPbxDC.ToString()))
            {
                // An empty log name leaves the choice of log to the framework default.
                EventLog.CreateEventSource(IpPbxService.IpPbxDC.ToString(), "");
            }
        }
        catch (Exception exception)
        {
            ms_cLog.TraceException(exception);
        }
    }

    /// <summary>
    /// Always uses the IpPbxDC source, matching the source InitEventSources registers.
    /// </summary>
    public static void Log(string message, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(IpPbxService.IpPbxDC.ToString(), message, type);
        }
        catch (Exception exception)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", exception.Message));
        }
    }

    public static void Log(IpPbxService service, string message, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(service.ToString(), message, type);
        }
        catch (Exception exception)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", exception.Message));
        }
    }

    public static void Log(IpPbxService service, SStringResources resourceID, EventLogEntryType type)
    {
        try
        {
            EventLog.WriteEntry(service.ToString(), SResourceManager.Localize(resourceID), type);
        }
        catch (Exception exception)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", exception.Message));
        }
    }

    public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.CategoryIDs CategoryID,
                           EventCategoryConfigDataStore.MessageIDs MessageID, string additionalMessage)
    {
        try
        {
            // The enum values become the instance ID and category index, which are looked up in
            // the source's message resource. additionalMessage fills the first insertion
            // placeholder.
            EventInstance instance = new EventInstance((long) MessageID, (short) CategoryID, type);
            EventLog.WriteEvent(service.ToString(), instance, new object[] {additionalMessage});
        }
        catch (Exception exception)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", exception.Message));
        }
    }

    public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.MessageIDs MessageID,
                           string additionalMessage)
    {
        try
        {
            // Category is fixed at 1 in this overload and the next one.
            EventInstance instance = new EventInstance((long) MessageID, 1, type);
            EventLog.WriteEvent(service.ToString(), instance, new object[] {additionalMessage});
        }
        catch (Exception exception)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", exception.Message));
        }
    }

    public static void Log(IpPbxService service, EventLogEntryType type, EventCategoryConfigDataStore.MessageIDs MessageID,
                           string additionalMessage1, string additionalMessage2)
    {
        try
        {
            EventInstance instance = new EventInstance((long) MessageID, 1, type);
            // The two strings fill the message's first and second insertion placeholders, in array
            // order.
            EventLog.WriteEvent(service.ToString(), instance, new object[] {additionalMessage1, additionalMessage2});
        }
        catch (Exception exception)
        {
            ms_cLog.TraceError(string.Format("Writing EventLog failed: {0}", exception.Message));
        }
    }
}
