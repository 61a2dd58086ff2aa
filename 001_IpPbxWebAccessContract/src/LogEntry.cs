namespace IpPbx.WebAccess.Contract
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a log entry
    /// </summary>
    [DataContract]
    public class LogEntry
    {
        /// <summary>
        /// Log entry timestamp in ISO format
        /// </summary>
        [DataMember(Name = "ts")]
        public string Timestamp { get; set; }

        /// <summary>
        /// Log level
        /// </summary>
        [DataMember(Name = "level")]
        public string Level { get; set; }

        /// <summary>
        /// Log message
        /// </summary>
        [DataMember(Name = "msg")]
        public string Message { get; set; }

        /// <summary>
        /// Returns full log entry with timestamp log level and message in a readable fashion
        /// </summary>
        public string Text
        {
            get
            {
                // A null part is concatenated as an empty string, so an entry built by the default
                // constructor yields two spaces.
                return this.Timestamp + " " + this.Level + " "  + this.Message;
            }

            // Setter is a no-op; Text is always derived from the three fields and is not a data
            // member.
            set 
            {
                // ignore if set
            }
        }


        /// <summary>
        /// Instantiates a new LogEntry.
        /// This constructor must exist for deserializing this class.
        /// </summary>
        public LogEntry()
        {
            // Unlike the other contracts, fields start as null rather than string.Empty.
            this.Timestamp = null;
            this.Level = null;
            this.Message = null;
        }


        /// <summary>
        /// Instantiates a new LogEntry with timestamp, level and message value
        /// </summary>
        /// <param name="timestamp">Log entry timestamp in ISO format</param>
        /// <param name="level">Log level</param>
        /// <param name="message">Log message</param>
        public LogEntry(string timestamp, string level, string message)
        {
            this.Timestamp = timestamp;
            this.Level = level;
            this.Message = message;
        }
    }
}
