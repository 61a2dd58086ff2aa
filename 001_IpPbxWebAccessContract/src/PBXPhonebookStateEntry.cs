namespace IpPbx.WebAccess.Contract
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a phonebook state entry
    /// </summary>
	[DataContract]
	public class PBXPhonebookStateEntry
	{
        /// <summary>
        /// State IDs, numbered as IpPbxUtilities.UserState; 3 (Unknown) is the initial state
        /// </summary>
        public enum States
        {
            Offline = 0,
            Available = 1,
            Busy = 2,
            Unknown = 3,
            Away = 4,
            DoNotDisturb = 5,
            InMeeting = 6
        }

        /// <summary>
        /// ID of user
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// ID of site
        /// </summary>
		public int SiteId { get; set; }

        /// <summary>
        /// Reference ID to phonebook entry
        /// </summary>
		[DataMember(Name = "i")]
		public long PhonebookRefId { get; set; }

        /// <summary>
        /// State ID
        /// </summary>
		[DataMember(Name = "s")]
		public int StateId { get; set; }


        /// <summary>
        /// Default constructor
        /// </summary>
        public PBXPhonebookStateEntry()
        {
            // -1 marks IDs that are not yet assigned.
            this.PhonebookRefId = -1;
            this.UserId = -1;
            this.SiteId = -1;
            // 3 matches the initial StateId used by PBXPhonebookEntry, so new state entries and
            // new phonebook entries start in the same state.
            this.StateId = 3;
        }


        /// <summary>
        /// Constructor with given parameters
        /// </summary>
        public PBXPhonebookStateEntry(int userId, int siteId, long refId, int stateId)
		{
			this.PhonebookRefId = refId;
			this.UserId = userId;
			this.SiteId = siteId;
			this.StateId = stateId;
		}


        /// <summary>
        /// Creates a clone of this entry
        /// </summary>
		public PBXPhonebookStateEntry Clone()
		{
			// UserId and SiteId are not data members, so only the clone, not a serialized copy,
			// carries them across.
			var newClonedEntry = new PBXPhonebookStateEntry{ PhonebookRefId = this.PhonebookRefId, SiteId = this.SiteId, StateId = this.StateId, UserId = this.UserId };
			return newClonedEntry;
		}
	}
}
