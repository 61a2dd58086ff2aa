using System;

using System.Runtime.Serialization;

/// <summary>
/// Defines an entry of the GSM Gateway log queue
/// </summary>
[DataContract]
public class LogEntry
{
    #region Public Properties

    /// <summary>
    /// Return or sets the string LOG text: timestamp + ' ' + severity + ' ' + description
    /// </summary>
    public string Text { 
        get
        {
            // Null parts concatenate as empty, so an entry with all three fields null yields "  "
            // (two spaces).
            return this.Timestamp + " " + this.Level + " " + this.Message;
        }
        // Assigned values are discarded; Text is always derived and, lacking DataMember, is never
        // serialized.
        set
        {
        }
    }

    /// <summary>
    /// Return or sets the log entry timestamp
    /// </summary>
    [DataMember(Name = "ts")]
    public string Timestamp { set; get; }

    /// <summary>
    /// Return or sets the log entry severity level
    /// </summary>
    [DataMember(Name = "level")]
    public string Level { set; get; }

    /// <summary>
    /// Return or sets the log entry description
    /// </summary>
    [DataMember(Name = "msg")]
    public string Message { set; get; }

    #endregion 

    /// <summary>
    /// Constructor LogEntry
    /// </summary>
    public LogEntry()
    {
        this.Timestamp = null;
        this.Level = null;
        this.Message = null;
    }

    /// <summary>
    /// Constructor LogEntry
    /// </summary>
    /// <param name="timestamp">String log entry timestamp</param>
    /// <param name="level">String log entry severity level</param>
    /// <param name="message">String log entry description</param>
    public LogEntry(string timestamp, string level, string message)
    {
        this.Timestamp = timestamp;
        this.Level = level;
        this.Message = message;
    }
}
