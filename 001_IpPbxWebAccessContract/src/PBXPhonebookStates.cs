namespace IpPbx.WebAccess.Contract
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// This class represents the phonebook states
    /// </summary>
    [DataContract]
    public class PBXPhonebookStates
	{
        /// <summary>
        /// PBX server timestamp
        /// </summary>
        public long ServerTimeStamp { get; set; }

        /// <summary>
        /// ID of call journal instance on PBX server
        /// </summary>
        public long ServerProcessRef { get; set; }

        /// <summary>
        /// A list of phonebook states
        /// </summary>
        [DataMember(Name = "Entries")]
        public List<PBXPhonebookStateEntry> Data { get; set; }


        /// <summary>
        /// Instantiates a new PBXPhonebookStates.
        /// This constructor must exist for deserializing this class.
        /// </summary>
        public PBXPhonebookStates()
        {
            // a server reset of process id will also be recognized after a new login
            this.ServerProcessRef = 0;

            // this timestamp will be overwritten by server
            this.ServerTimeStamp = 0;
            
            // initialize data container
            this.Data = new List<PBXPhonebookStateEntry>();
        }

        /// <summary>
        /// Creates a clone of this object.
        /// </summary>
        public object Clone()
        {
            // ServerTimeStamp and ServerProcessRef are not data members; this copy is the only way
            // shown to keep them together with the entries.
            var newClonedstates = new PBXPhonebookStates();
            newClonedstates.ServerProcessRef = this.ServerProcessRef;
            newClonedstates.ServerTimeStamp = this.ServerTimeStamp;

            foreach (var entry in this.Data)
            {
                // The entry objects are shared, not cloned; changing an entry through either list
                // changes both.
                newClonedstates.Data.Add(entry);
            }

            return newClonedstates;
        }


        /// <summary>
        /// Returns a text with all states of the phonebook entries
        /// </summary>
        public string GetTraceText()
        {
            // if we don't have any changings, return the hardcoded line
            if (this.Data.Count == 0)
            {
                // With no entries the text has no header or footer, unlike the non-empty case.
                return "All user states are up-to-date";
            }

            // create string builder
            var retVal = new StringBuilder();

            // Header for phonebook states
            retVal.AppendLine("\r\n----------------------------------------------");
            // Column order here is RefId, StateId, UserId, SiteId and must match the format line
            // below.
            retVal.AppendLine("PhonebookRefId / State ID / UserID / Site ID");

            // add information for phonebook entries
            foreach (var entry in this.Data)
            {
                // UserId and SiteId stay -1 for entries that arrived through deserialization,
                // since they are not serialized.
                retVal.AppendFormat("{0} / {1} / {2} / {3}", entry.PhonebookRefId, entry.StateId, entry.UserId, entry.SiteId);
                retVal.AppendLine();
            }

            // Footer for phonebook states
            retVal.AppendLine("----------------------------------------------");

            return retVal.ToString();
        }
    }
}
