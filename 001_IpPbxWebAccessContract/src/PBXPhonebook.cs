namespace IpPbx.WebAccess.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// This class represents the phonebook of the PBX
    /// </summary>
    [DataContract]
    public class PBXPhonebook
    {
        /// <summary>
        /// Used for switch statement
        /// </summary>
        public enum NumberType
        {
            /// <summary>
            /// All is a search scope only; the search never reports it as a found type.
            /// </summary>
            All,
            Internal,
            Public,
            ExternalInternal,
            ExternalPublic,
            External,
            UnassignedExternalPublic,
            /// <summary>
            /// -1 keeps Unknown outside the range of real types.
            /// </summary>
            Unknown = -1
        }

        /// <summary>
        /// Defines the phonebookentry type
        /// </summary>
        public enum EntityType
        {
            /// <summary>
            /// These values are compared with PBXPhonebookEntry.Type, which is an int, so the
            /// numbers must stay as they are.
            /// </summary>
            GlobalPhonebookEntry = 0,
            User,
            Group,
            PersonalPhonebookEntry = 3,
            Site,
            /// <summary>
            /// Passing Unknown to GetRefIdByEntityIdAndSiteId matches any entry type.
            /// </summary>
            Unknown = -1,
            GlobalPhonebook = GlobalPhonebookEntry,
            PersonalPhonebook = PersonalPhonebookEntry
        }


        /// <summary>
        /// PBX server timestamp
        /// </summary>
        public long ServerTimeStamp { get; set; }

        /// <summary>
        /// ID of call journal instance on PBX server
        /// </summary>
        public long ServerProcessRef { get; set; }

        /// <summary>
        /// Keyed by the entry's RefId; only Entries goes over the wire, so the keys are rebuilt by
        /// whoever fills Data.
        /// </summary>
        public Dictionary<long, PBXPhonebookEntry> Data { get; set; }

        /// <summary>
        /// Not computed anywhere in this class; it is carried as set and reset to 0 by Clear.
        /// </summary>
        [DataMember(Name = "Checksum")]
        public long Checksum { get; set; }

        /// <summary>
        /// Snapshot of Data taken in OnSerializing; changing it does not change Data.
        /// </summary>
        [DataMember(Name = "Entries")]
        public PBXPhonebookEntry[] Entries { get; set; }


        /// <summary>
        /// Default constructor
        /// </summary>
        public PBXPhonebook()
        {
            // Server values start at 0 until a server response overwrites them.
            this.Checksum = 0;
            this.ServerTimeStamp = 0;
            this.ServerProcessRef = 0;

            // initialize data container
            this.Data = new Dictionary<long, PBXPhonebookEntry>();
        }

        /// <summary>
        /// This method is called by serialization, necessary for WebRoomAccess.
        /// </summary>
        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
            // Copies Data into the wire array right before serialization so Entries always
            // reflects the current dictionary.
            this.Entries = this.Data.Values.ToArray();
        }

        /// <summary>
        /// Gets a clone of the phonebook entry for the specified entry reference ID
        /// </summary>
        /// <param name="refId">Entry reference ID</param>
        /// <returns>Clone of entry</returns>
        public PBXPhonebookEntry GetPhonebookEntryByRefId(long refId)
        {
            // Returns a clone, so callers cannot change the stored entry through the result. An
            // unknown refId gives null.
            return this.Data.ContainsKey(refId) ? this.Data[refId].Clone() : null;
        }


        /// <summary>
        /// Gets the phonebook entry reference ID for the specified internal number reference ID
        /// </summary>
        /// <param name="numberRefId">Number of entry reference ID</param>
        /// <param name="phonebookEntryRefId">Phonebook entry reference ID</param>
        public bool GetKeysByInternalNumberRefId(long numberRefId, out long phonebookEntryRefId)
        {
            // Out arguments must be assigned, so the unused results get local receivers.
            long internalNumberRefId;  // not important in this function, thus we are using a dummy
            var foundPhonebookEntry = NumberType.Unknown;  // not important in this function, thus we are using a dummy

            // Restricts the search to internal numbers; public and unassigned numbers are not
            // matched.
            return this.GetKeysByNumberRefId(numberRefId, NumberType.Internal, out phonebookEntryRefId, out internalNumberRefId, out foundPhonebookEntry);
        }


        /// <summary>
        /// Gets the phonebook entry reference ID and the internal number reference ID for the specified public number reference ID
        /// </summary>
        /// <param name="numberRefId">Public number of entry reference ID</param>
        /// <param name="phonebookEntryRefId">Phonebook entry reference ID</param>
        /// <param name="internalNumberRefId">Internal Number reference ID</param>
        public bool GetKeysByPublicNumberRefId(long numberRefId, out long phonebookEntryRefId, out long internalNumberRefId)
        {
            // The found type is discarded; only the two IDs are of interest.
            var foundPhonebookEntry = NumberType.Unknown;  // not important in this function, thus we are using a dummy

            // Restricts the search to public numbers assigned to internal or external numbers.
            return this.GetKeysByNumberRefId(numberRefId, NumberType.Public, out phonebookEntryRefId, out internalNumberRefId, out foundPhonebookEntry);
        }


        /// <summary>
        /// Seeks the phonebook entry reference ID and internal number reference ID for the specified number reference ID
        /// </summary>
        /// <param name="numberRefId">Number of entry reference ID</param>
        /// <param name="phonebookEntryRefId">Phonebook entry reference ID</param>
        /// <param name="internalNumberRefId">Internal Number reference ID</param>
        /// <param name="foundNumberType">Returns where the number reference ID was found</param>
        public bool GetKeysByNumberRefId(long numberRefId, out long phonebookEntryRefId, out long internalNumberRefId, out NumberType foundNumberType)
        {
            // Searches internal, public and unassigned external public numbers in that order for
            // each entry.
            return this.GetKeysByNumberRefId(numberRefId, NumberType.All, out phonebookEntryRefId, out internalNumberRefId, out foundNumberType);
        }


        /// <summary>
        /// Searches phonebook entries for a certain number
        /// </summary>
        /// <param name="numberRefId">Number of entry reference ID</param>
        /// <param name="searchNumberType">Defines in wich numers to search (public range, internal range or all numbers)</param>
        /// <param name="phonebookEntryRefId">Phonebook entry reference ID</param>
        /// <param name="internalNumberRefId">Internal Number reference ID</param>
        /// <param name="foundNumberType">Returns where the number reference ID was found</param>
        internal bool GetKeysByNumberRefId(long numberRefId, NumberType searchNumberType, out long phonebookEntryRefId, out long internalNumberRefId, out NumberType foundNumberType)
        {
            // initialize reference IDs
            phonebookEntryRefId = -1;
            // -1 is the result for both IDs when nothing is found, and internalNumberRefId also
            // stays -1 for an unassigned external public number.
            internalNumberRefId = -1;

            // initialize found type
            foundNumberType = NumberType.Unknown;

            // search in phonebook
            foreach (var phonebookEntry in this.Data.Values)
            {
                // search internal numbers
                if (searchNumberType == NumberType.Internal || searchNumberType == NumberType.All)
                {
                    // Numbers is keyed by number reference ID, so this is a direct lookup.
                    if (phonebookEntry.Numbers.ContainsKey(numberRefId))
                    {
                        // The first matching entry in Data's enumeration order wins; a reference
                        // ID present in several entries returns only one.
                        phonebookEntryRefId = phonebookEntry.RefId;
                        internalNumberRefId = numberRefId;
                        // Numbers holds both internal and external-internal numbers, told apart
                        // only by IsExternalNumber.
                        if (phonebookEntry.Numbers[numberRefId].IsExternalNumber)
                        {
                            foundNumberType = NumberType.ExternalInternal;
                        }
                        else
                        {
                            foundNumberType = NumberType.Internal;
                        }
                        return true;
                    }
                }

                // search public numbers
                if (searchNumberType == NumberType.Public || searchNumberType == NumberType.All)
                {
                    // Public numbers sit inside their parent number entry, so each one is checked
                    // and its RefId is reported as the internal number.
                    foreach (var numberEntry in phonebookEntry.Numbers.Values)
                    {
                        if (numberEntry.PublicNumbers.ContainsKey(numberRefId))
                        {
                            phonebookEntryRefId = phonebookEntry.RefId;
                            internalNumberRefId = numberEntry.RefId;
                            if (numberEntry.IsExternalNumber)
                            {
                                foundNumberType = NumberType.ExternalPublic;
                            }
                            else
                            {
                                foundNumberType = NumberType.Public;
                            }
                            return true;
                        }
                    }
                }

                // Unassigned numbers are only reached by an All search or an explicit
                // UnassignedExternalPublic scope.
                if (searchNumberType == NumberType.UnassignedExternalPublic || searchNumberType == NumberType.All)
                { 
                    if (phonebookEntry.UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
                    {
                        phonebookEntryRefId = phonebookEntry.RefId;
                        // These numbers have no parent number, so no internal reference ID exists.
                        internalNumberRefId = -1;
                        foundNumberType = NumberType.UnassignedExternalPublic;
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Returns the RefId of the first entry with this entity and site and the given type, or -1
        /// if none. EntityType.Unknown matches any type.
        /// </summary>
        public long GetRefIdByEntityIdAndSiteId(int entityId, int siteId, EntityType entityTypeId)
        {
            // search in phonebook
            foreach (var phonebookEntry in this.Data.Values)
            {
                // Any entry type matches when the caller passes EntityType.Unknown.
                if (phonebookEntry.EntityID == entityId && phonebookEntry.SiteId == siteId && entityTypeId == EntityType.Unknown)
                {
                    return phonebookEntry.RefId;
                }

                // Type is stored as int, so the enum is cast for comparison; an entry with an
                // undefined type number never matches here.
                if (phonebookEntry.EntityID == entityId && phonebookEntry.SiteId == siteId && phonebookEntry.Type == (int)entityTypeId)
                {
                        return phonebookEntry.RefId;
                }
            }

            return -1;
        }


        /// <summary>
        /// Necessary for log output in readable format
        /// </summary>
        public string GetEntityTypeName(int type)
        {
            // Values outside the defined entity types, including -1, give "Unknown".
            switch (type)
            {
                case (int)EntityType.GlobalPhonebookEntry:
                    return "GPBEntry";

                case (int)EntityType.User:
                    return "User";

                case (int)EntityType.Group:
                    return "Group";

                case (int)EntityType.PersonalPhonebookEntry:
                    return "PPBEntry";

                case (int)EntityType.Site:
                    return "Site";

                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Sorts the list of entries by its name
        /// </summary>
        public void Sort()
        {
            // Rebuilds Data ordered by Name. The result relies on Dictionary enumerating in
            // insertion order, which it does in practice after a fresh build but does not
            // guarantee, and later removals and additions can disturb it.
            this.Data = this.Data.OrderBy(x => x.Value.Name)
                .ToDictionary(s => s.Key, s => s.Value);
        }


        /// <summary>
        /// Clears the phonebook instance
        /// </summary>
        public void Clear()
        {
            // Data keeps the same dictionary instance, so callers holding a reference see it
            // emptied.
            this.Checksum = 0;
            this.ServerProcessRef = 0;
            this.ServerTimeStamp = 0;
            this.Data.Clear();
        }


        /// <summary>
        /// Returns a text with all phonebook entries and their internal and external numbers
        /// </summary>
        public string GetTraceText()
        {
            // create string builder
            var retVal = new StringBuilder();

            // Header for phonebook states
            retVal.AppendLine("\r\n----------------------------------------------");
            // Unlike the states trace, this always prints header and footer, even when Data is
            // empty.
            retVal.AppendLine(" PBX Phonebook");
            retVal.AppendLine("----------------------------------------------");
            retVal.AppendLine("Username / Type / State ID / Site ID / Entity ID / Ref ID");

            // add information for phonebook entries
            foreach (var entry in this.Data.Values)
            {
                // Entity type is printed as the short name from GetEntityTypeName rather than its
                // number.
                retVal.AppendFormat("{0} / {1} / ", entry.Name, GetEntityTypeName(entry.Type));
                retVal.AppendFormat("{0} / {1} / ", entry.StateId, entry.SiteId);
                retVal.AppendFormat("{0} / {1}", entry.EntityID, entry.RefId);
                retVal.AppendLine();
            }

            // Footer for phonebook states
            retVal.AppendLine("----------------------------------------------");

            return retVal.ToString();
        }
    }
}
