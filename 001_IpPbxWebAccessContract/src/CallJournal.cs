namespace IpPbx.WebAccess.Contract
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// This class represents a set of call journal entries
    /// </summary>
    [DataContract]
    public class CallJournal
    {
        /// <summary>
        /// Timestamp of call journal
        /// </summary>
        [DataMember]
        public long Timestamp { get; set; }

        /// <summary>
        /// Data container for call journal entries
        /// </summary>
        [DataMember]
        public List<CallJournalEntry> Entries { get; set; }

        /// <summary>
        /// Empty constructor for CallJournal.
        /// This constructor must exist for deserializing this class.
        /// </summary>
        public CallJournal()
        {
            // initialize timestamp with 0
            this.Timestamp = 0;

            // initialize call journal entries collection with a new list
            this.Entries = new List<CallJournalEntry>();
        }
    }
}
