namespace IpPbx.WebAccess.Contract
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// This class represents a number entry
    /// </summary>
    [DataContract]
    public class PBXNumberEntry
    {
        /// <summary>
        /// Gets or sets the reference ID of the number
        /// </summary>
        public long RefId { get; set; }

        /// <summary>
        /// Is the number the public number of an external entry
        /// </summary>
        public bool IsExternalNumber { get; set; }

        /// <summary>
        /// Gets or sets the number ID
        /// </summary>
        public int NumberId { get; set; }

        /// <summary>
        /// Gets a list of public numbers
        /// </summary>
        public Dictionary<long, string> PublicNumbers { get; set; }

        /// <summary>
        /// Gets the internal number
        /// </summary>
        [DataMember(Name = "INum")]
        public string InternalNumber { get; set; }

        /// <summary>
        /// Gets an array of public numbers
        /// </summary>
        [DataMember(Name = "PNums")]
        public string[] PublicNumbersEx { get; set; }


        /// <summary>
        /// Default constructor
        /// </summary>
        public PBXNumberEntry()
            : this(-1, -1, string.Empty, false)
        { 
        }


        /// <summary>
        /// Constructor with defined parameters
        /// </summary>
        public PBXNumberEntry(long refId, int internalNumberId, string internalNumber, bool isExternalNumber)
        {
            // RefId, NumberId, IsExternalNumber and PublicNumbers are not data members; only
            // InternalNumber and PublicNumbersEx reach the wire.
            this.RefId = refId;
            this.InternalNumber = internalNumber;
            this.NumberId = internalNumberId;
            this.IsExternalNumber = isExternalNumber;

            // The dictionary keys (public number reference IDs) are dropped on serialization; only
            // the values go out.
            this.PublicNumbers = new Dictionary<long, string>();
        }


        /// <summary>
        /// This method is called by serialization, necessary for WebRoomAccess.
        /// </summary>
        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
            // Refreshes the wire array from the dictionary right before each serialization, so
            // PublicNumbersEx is never read as the source of truth. Value order follows Dictionary
            // enumeration and is not guaranteed.
            this.PublicNumbersEx = this.PublicNumbers.Values.ToArray();
        }


        /// <summary>
        /// Creates a clone of this entry
        /// </summary>
        public PBXNumberEntry Clone()
        {
            // The default constructor already creates a fresh PublicNumbers dictionary, so the
            // copy below does not share it with the source.
            var newClonedEntry = new PBXNumberEntry();
            newClonedEntry.RefId = this.RefId;
            newClonedEntry.IsExternalNumber = this.IsExternalNumber;
            newClonedEntry.NumberId = this.NumberId;
            newClonedEntry.InternalNumber = this.InternalNumber;

            foreach (var import in this.PublicNumbers)
			{
				// Strings are immutable, so copying keys and values makes the clone independent of
				// the source.
				newClonedEntry.PublicNumbers[import.Key] = import.Value;
			}
			return newClonedEntry;
        }
    }

    /// <summary>
    /// This class represents a data container for multiple number entries
    /// </summary>
    [CollectionDataContract]
    public class PBXNumberEntryCollection : Dictionary<long, PBXNumberEntry>
    {
        /// <summary>
        /// Creates a cloned object of this collection
        /// </summary>
		public PBXNumberEntryCollection Clone()
		{
			// Each value is cloned, so number entries and their public number dictionaries are not
			// shared with the source collection.
			var newClonedEntry = new PBXNumberEntryCollection();
			foreach (var import in this)
			{
				newClonedEntry[import.Key] = import.Value.Clone();
			}
			return newClonedEntry;
		}
    }
}
