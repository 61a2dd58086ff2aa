namespace IpPbx.WebAccess.Contract
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// This class represents one entry of a party journal
    /// </summary>
    [DataContract]
    public class CallJournalEntry : IComparable
    {
        /// <summary>
        /// Date of entry in utc
        /// </summary>
        public DateTime UtcDate { get; set; }

        /// <summary>
        /// Internal id of entry
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Date of entry in ISO format
        /// </summary>
        [DataMember(Name = "Date")]
        public string DateString { get; set; }

        /// <summary>
        /// Timestamp of entry
        /// </summary>
        [DataMember(Name = "DateTS")]
        public long DateTimestamp
        {
            get
            {
                // The epoch is built with DateTimeKind.Unspecified, so the subtraction ignores
                // kinds and the result is only a Unix time if UtcDate holds a UTC wall-clock
                // value.
                var start = new DateTime(1970, 1, 1, 0, 0, 0, 0); // use UTC
                // Fractional seconds are truncated toward zero, so 1970-01-01 00:00:01.9 gives 1.
                // DateTime.MinValue, the constructor default, gives a large negative number.
                return (long)(this.UtcDate - start).TotalSeconds;
            }

            // The setter exists only so the data contract serializer can round-trip the member; an
            // incoming value is discarded and the getter always derives from UtcDate.
            set
            {
                // ignore if set
            }
        }

        /// <summary>
        /// Name of caller
        /// </summary>
        [DataMember]
        public string CallingName { get; set; }

        /// <summary>
        /// Number of caller
        /// </summary>
        [DataMember]
        public string CallingNumber { get; set; }

        /// <summary>
        /// Name of called party
        /// </summary>
        [DataMember]
        public string CalledName { get; set; }

        /// <summary>
        /// Number of called party
        /// </summary>
        [DataMember]
        public string CalledNumber { get; set; }

        /// <summary>
        /// Callback state
        /// </summary>
        [DataMember(Name = "Callback")]
        public short CallbackState { get; set; }

        /// <summary>
        /// Call state
        /// </summary>
        [DataMember]
        public short State { get; set; }

        /// <summary>
        /// Call type
        /// </summary>
        [DataMember]
        public short Type { get; set; }

        /// <summary>
        /// View state - this is not used by the WebApp
        /// </summary>
        [DataMember]
        public short Viewed { get; set; }

        /// <summary>
        /// Empty constructor for CallJournalEntry.
        /// This constructor must exist for deserializing this class.
        /// </summary>
        public CallJournalEntry()
        {
            // set probably wrong null values
            this.Id = -1;
            // UtcDate is not a data member, so after deserialization it stays DateTime.MinValue
            // unless the caller sets it from DateString.
            this.Viewed = 0;
            this.Type = 0;
            this.State = 0;
            this.CallbackState = 0;
            this.DateString = string.Empty;
            this.CalledName = string.Empty;
            this.CalledNumber = string.Empty;
            this.CallingName = string.Empty;
            this.CallingNumber = string.Empty;
            this.UtcDate = DateTime.MinValue;
        }

        /// <summary>
        /// Compare current instance with the "obj" instance by its UTC date
        /// </summary>
        /// <param name="obj">The CallJournalEntry which should be compared by UtcDate</param>
        public int CompareTo(object obj)
        {
            // Any non-entry argument, null included, ends in the ArgumentException below rather
            // than the usual convention of null sorting first.
            var other = obj as CallJournalEntry;
            if (other != null)
            {
                // Ordering uses UtcDate only; entries with the same instant compare as equal
                // whatever their Id.
                return this.UtcDate.CompareTo(other.UtcDate);
            }
            throw new ArgumentException("Object is not a CallJournalEntry");
        }
    }
}
