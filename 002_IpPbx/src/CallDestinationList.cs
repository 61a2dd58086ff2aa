/*
 * Keeps call destination entries in a dictionary under string keys and can dump them to the trace
 * log. A static trace object shared by all instances writes the output. WriteToLog builds one text
 * table from the current values and emits it only at verbose level.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Reflection;

using SWConfigDataSharedLib.Tracing;

/// <summary>
/// Defines the list of Monitoring call destination entries
/// </summary>
public class CallDestinationList : Dictionary<string, CallDestinationEntry>
{

    #region Private Variables

    // log object
    private static STraceInfo log = new STraceInfo(new TraceSwitch("CallDest", "CallDestinationList", "2"), typeof(CallDestinationList), true);

    #endregion

    /// <summary>
    /// Constructor CallDestinationList
    /// </summary>
    public CallDestinationList()
        : base()
    {
    }


    /// <summary>
    /// Writes the content of the list to the log file
    /// </summary>
    public void WriteToLog()
    {
        // Leave before building any text when verbose tracing is off, so the table is never
        // formatted for output that would be dropped.
        if (!log.TraceSwitch.TraceVerbose)
        {
            return;
        }

        log.TraceVerbose(MethodBase.GetCurrentMethod().Name, "()");

        try
        {
            // An empty list gives one short message instead of a header with no rows.
            if (this.Count == 0)
            {
                log.TraceVerbose(MethodBase.GetCurrentMethod().Name, "CallDestinationList is empty");
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("\r\n----------------------------------------------\r\n");
            builder.Append("MobileId / Destination Number / Expiration Time\r\n");
            // Each value becomes one row in the same order as the header; the dictionary keys are
            // not printed.
            foreach (CallDestinationEntry destEntry in this.Values)
            {
                builder.Append(destEntry.MobileId + " / " + destEntry.DestinationNumber + " / " + destEntry.ExpirationTime.ToString() + "\r\n");
            }
            builder.Append("----------------------------------------------\r\n");
            log.TraceVerbose(MethodBase.GetCurrentMethod().Name, builder.ToString());

        }
        catch (Exception x)
        {
            // Any failure while formatting goes to the trace log and is not passed on to the
            // caller.
            log.TraceException(x, true);
        }
    }

}
