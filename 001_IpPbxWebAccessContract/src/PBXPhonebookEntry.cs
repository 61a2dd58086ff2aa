namespace IpPbx.WebAccess.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a phonebook entry
    /// </summary>
    [DataContract]
    public class PBXPhonebookEntry : IComparable
    {
        /// <summary>
        /// Entry types as stored in Type: the numbers of PBXPhonebook.EntityType
        /// </summary>
        public enum ListType
        {
            Phonebook = PBXPhonebook.EntityType.GlobalPhonebookEntry,
            User = PBXPhonebook.EntityType.User,
            Group = PBXPhonebook.EntityType.Group,
            LocalPhonebook = PBXPhonebook.EntityType.PersonalPhonebookEntry,
            Site = PBXPhonebook.EntityType.Site
        }

        /// <summary>
        /// Qualified ID for online state
        /// </summary>
        public string QualifiedId { get; set; }

        /// <summary>
        /// User or group ID
        /// </summary>
        public int EntityID { get; set; }

        /// <summary>
        /// Is call forwarding enabled
        /// </summary>
        public bool IsForwardingEnabled { get; set; }

        /// <summary>
        /// Is call forwarding to voicemail enabled
        /// </summary>
        public bool IsForwardingToVoicemail { get; set; }

        /// <summary>
        /// Call forwarding number
        /// </summary>
        public string ForwardingNumber { get; set; }

        /// <summary>
        /// Entry description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Timestamp
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// A list of numbers
        /// </summary>
        public PBXNumberEntryCollection Numbers { get; private set; }

        /// <summary>
        /// A list of numbers
        /// </summary>
        public Dictionary<long, string> UnassignedExternalPublicNumbers { get; private set; }

        /// <summary>
        /// Phonebook entry ID
        /// </summary>
        [DataMember(Name = "Id")]
        public int Id { get; set; }

        /// <summary>
        /// Reference ID
        /// </summary>
        [DataMember]
        public long RefId { get; set; }

        /// <summary>
        /// Type ID
        /// </summary>
        [DataMember(Name = "Type")]
        public int Type { get; set; }

        /// <summary>
        /// Entry name
        /// </summary>
        [DataMember(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// EMail address
        /// </summary>
        [DataMember(Name = "Mail")]
        public string MailAddress { get; set; }

        /// <summary>
        /// Site ID
        /// </summary>
        [DataMember(Name = "Site")]
        public int SiteId { get; set; }

        /// <summary>
        /// State ID
        /// </summary>
        [DataMember(Name = "State")]
        public int StateId { get; set; }

        /// <summary>
        /// Picture data
        /// </summary>
        [DataMember(Name = "Pic")]
        public string PictureData { get; set; }

        /// <summary>
        /// Hash of the picture data
        /// </summary>
        [DataMember(Name = "PicHash")]
        public string PictureHash { get; set; }

        /// <summary>
        /// Free text field
        /// </summary>
        [DataMember(Name = "Text")]
        public string FreeText { get; set; }

        /// <summary>
        /// Reference ID in phonebook
        /// </summary>
        [DataMember(Name = "PbNum")]
        public string PhonebookNumber { get; set; }

        /// <summary>
        /// Unassigned external public numbers entitled to be called unspecified internal or Mobile Twinning numbers.
        /// </summary>
        [DataMember(Name="ExNums")]
        public string[] UnassignedExternalPublicNumbersEx { get; set; }

        /// <summary>
        /// Numbers
        /// </summary>
        [DataMember(Name = "Nums")]
        public PBXNumberEntry[] NumbersEx { get; set; }


        /// <summary>
        /// Returns forwarding number or on/off if forwarding number is undefinied
        /// </summary>
        [DataMember(Name = "Fwd")]
        public string Forwarding
        {
            // Priority: forwarding number, then "on", then "vm", then empty.
            get
            {
                // Enabled forwarding with a number reports the number itself.
                if (this.IsForwardingEnabled && !string.IsNullOrEmpty(this.ForwardingNumber))
                {
                    return this.ForwardingNumber;
                }

                // Enabled forwarding without a number reports "on".
                if (this.IsForwardingEnabled)
                {
                    return "on";
                }

                // Voicemail is reported only when forwarding is not enabled, so an enabled entry
                // with voicemail still reads "on" or the number.
                if (this.IsForwardingToVoicemail)
                {
                    return "vm";
                }

                return string.Empty;
            }

            // Serialized as a derived value; an incoming value is discarded.
            set
            {
                // ignore if set
            }
        }


        /// <summary>
        /// Default constructor
        /// </summary>
        public PBXPhonebookEntry()
        {
            // set initial null values
            this.Id = -1;
            // -1 marks IDs and type not yet known; Type -1 equals EntityType.Unknown.
            this.RefId = -1;
            this.EntityID = -1;
            this.Type = -1;
            this.Timestamp = -1;
            // SiteId starts at 0, unlike the other IDs.
            this.SiteId = 0;
            // 3 is the initial state, the same as in PBXPhonebookStateEntry.
            this.StateId = 3;
            // Strings start empty so GetHashCode and CompareTo can read them without null checks.
            this.PictureData = string.Empty;
            this.PictureHash = string.Empty;
            this.QualifiedId = string.Empty;
            this.Name = string.Empty;
            this.MailAddress = string.Empty;
            this.ForwardingNumber = string.Empty;
            this.Description = string.Empty;
            this.FreeText = string.Empty;
            this.PhonebookNumber = string.Empty;

            // initialize numbers collection
            this.Numbers = new PBXNumberEntryCollection();

            // initialize unassigned external public numbers collection
            this.UnassignedExternalPublicNumbers = new Dictionary<long, string>();
        }


        /// <summary>
        /// Adds an internal number to the internal list
        /// </summary>
        /// <param name="numberRefId">Reference ID of number</param>
        /// <param name="numberId">Internal ID to which the public numbers could be assigned</param>
        /// <param name="number">The internal number to add</param>
        public bool AddInternalNumber(long numberRefId, int numberId, string number)
        {
            // exit if number reference is already contained
            if (this.Numbers.ContainsKey(numberRefId))
            {
                // A duplicate reference ID leaves the existing number unchanged.
                return false;
            }

            // add number to list
            this.Numbers.Add(numberRefId, new PBXNumberEntry(numberRefId, numberId, number, false));
            // A newly added number returns true; a duplicate returns false.
            return true;
        }


        /// <summary>
        /// Adds a public number to an internal number of the internal list
        /// </summary>
        /// <param name="numberRefId">Reference ID of public numberPublic number</param>
        /// <param name="internalNumberId">Reference ID to internal number that should get a public number</param>
        /// <param name="publicNumber">The public number to add</param>
        public bool AddPublicNumber(long numberRefId, int internalNumberId, string publicNumber)
        {
            // Only the first non-external number with a matching NumberId receives the public
            // number.
            foreach (var internalNumber in this.Numbers.Values)
            {
                // check wether to add, external numbers are skipped
                if (internalNumber.NumberId == internalNumberId && !internalNumber.IsExternalNumber)
                {
                    // Dictionary.Add throws ArgumentException if this public reference ID is
                    // already present on that number.
                    this.Numbers[internalNumber.RefId].PublicNumbers.Add(numberRefId, publicNumber);
                    return true;
                }
            }

            // False when no matching internal number exists, so the internal number has to be
            // added first.
            return false;
        }


        /// <summary>
        /// Adds an external number to the external list
        /// </summary>
        /// <param name="numberRefId">Reference ID of number</param>
        /// <param name="numberId">Internal ID to which the public numbers could be assigned</param>
        /// <param name="number">The number to add</param>
        /// <param name="numberType">The type of the number. With this argument you are able so add public numbers to an external internal number object.</param>
        public bool AddExternalNumber(long numberRefId, int numberId, string number, PBXPhonebook.NumberType numberType)
        {
            // Only ExternalInternal and ExternalPublic are handled; any other type returns false.
            if (numberType == PBXPhonebook.NumberType.ExternalInternal)
            {
                // exit if number reference is already contained
                if (this.Numbers.ContainsKey(numberRefId))
                {
                    // A duplicate counts as success here, unlike AddInternalNumber.
                    return true;
                }

                // add number to list
                this.Numbers.Add(numberRefId, new PBXNumberEntry(numberRefId, numberId, number, true));
                return true;
            }

            else if (numberType == PBXPhonebook.NumberType.ExternalPublic)
            {
                // External public numbers attach to the first external number with this NumberId,
                // so the external-internal number has to be added first.
                foreach (var externalNumber in this.Numbers.Values)
                {
                    // check wether to add, only external numbers are used
                    if (externalNumber.NumberId == numberId && externalNumber.IsExternalNumber)
                    {
                        // Dictionary.Add throws ArgumentException if this public reference ID is
                        // already present.
                        this.Numbers[externalNumber.RefId].PublicNumbers.Add(numberRefId, number);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adds an unassigned external public number to the phonebook entry.
        /// </summary>
        /// <param name="numberRefId">Reference ID</param>
        /// <param name="number">Number</param>
        /// <returns>True, if number reference id does not exists. Otherwise false</returns>
        public bool AddUnassignedExternalPublicNumber(long numberRefId, string number)
        {
            // add public numbers of external entries
            if (!this.UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
            {
                // A duplicate reference ID leaves the stored number unchanged and returns false.
                this.UnassignedExternalPublicNumbers.Add(numberRefId, number);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Update an unassigned external public number to the phonebook entry
        /// </summary>
        /// <param name="numberRefId">Number ID</param>
        /// <param name="number">Number</param>
        /// <returns>True, if succesfull. Otherwise false</returns>
        public bool UpdateUnassignedExternalPublicNumber(long numberRefId, string number)
        {
            if (this.UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
            {
                // Only existing keys are updated; an unknown ID is not added.
                this.UnassignedExternalPublicNumbers[numberRefId] = number;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Remove an unassigned external public number from the phonebook entry
        /// </summary>
        /// <param name="numberRefId">Number ID</param>
        /// <returns>True, if succesfull. Otherwise false</returns>
        public bool RemoveUnassignedExternalPublicNumber(long numberRefId)
        {
            if (this.UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
            {
                this.UnassignedExternalPublicNumbers.Remove(numberRefId);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Compare current instance with the "obj" instance by its name field
        /// </summary>
        /// <param name="obj">The PBXPhonebookEntry which should be compared by Name</param>
        public int CompareTo(object obj)
        {
            var other = obj as PBXPhonebookEntry;
            if (other != null)
            {
                // string.CompareTo is culture-sensitive; a null Name here throws
                // NullReferenceException.
                return this.Name.CompareTo(other.Name);
            }
            // Any other object, null included, throws.
            throw new ArgumentException("Object is not a PBXPhonebookEntry");
        }


        /// <summary>
        /// Creates a cloned object of a PBXPhonebookEntry instance
        /// </summary>
        /// <returns>Cloned object</returns>
        public PBXPhonebookEntry Clone()
        {
            var newClonedEntry = new PBXPhonebookEntry();
            newClonedEntry.Id = this.Id;
            newClonedEntry.Type = this.Type;
            newClonedEntry.RefId = this.RefId;
            newClonedEntry.SiteId = this.SiteId;
            newClonedEntry.StateId = this.StateId;
            newClonedEntry.EntityID = this.EntityID;
            newClonedEntry.Timestamp = this.Timestamp;
            newClonedEntry.IsForwardingEnabled = this.IsForwardingEnabled;
            newClonedEntry.IsForwardingToVoicemail = this.IsForwardingToVoicemail;
            newClonedEntry.Name = this.Name;
            newClonedEntry.FreeText = this.FreeText;
            newClonedEntry.QualifiedId = this.QualifiedId;
            newClonedEntry.Description = this.Description;
            newClonedEntry.MailAddress = this.MailAddress;
            newClonedEntry.PictureData = this.PictureData;
            newClonedEntry.PictureHash = this.PictureHash;
            newClonedEntry.ForwardingNumber = this.ForwardingNumber;
            newClonedEntry.PhonebookNumber = this.PhonebookNumber;

            // Numbers is cloned deeply, so number entries and their public numbers are not shared.
            newClonedEntry.Numbers = this.Numbers.Clone();

            foreach (var import in this.UnassignedExternalPublicNumbers)
            {
                // The default constructor already created a new dictionary, so the clone does not
                // share it.
                newClonedEntry.UnassignedExternalPublicNumbers[import.Key] = import.Value;
            }

            return newClonedEntry;
        }


        /// <summary>
        /// This method is called by serialization, necessary for WebRoomAccess.
        /// </summary>
        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
            // Both wire arrays are rebuilt from the dictionaries right before serialization; the
            // reference ID keys are not sent.
            this.UnassignedExternalPublicNumbersEx = this.UnassignedExternalPublicNumbers.Values.ToArray();
            // The wire form of Numbers is refreshed here; NumbersEx is never read back into
            // Numbers.
            this.NumbersEx = this.Numbers.Values.ToArray();
        }


        /// <summary>
        /// Helper for unit tests
        /// </summary>
        public override int GetHashCode()
        {
            // Equals is not overridden, so this hash is not tied to equality. Name,
            // PhonebookNumber or any stored number being null throws NullReferenceException.
            int retVal = this.Name.Length;

            // Sums can overflow int; outside a checked context they wrap silently.
            retVal += this.Id;
            retVal += this.SiteId;
            retVal += this.PhonebookNumber.Length;
            retVal += this.Numbers.Count;

            foreach (var numberEntry in this.Numbers.Values)
            {
                retVal += numberEntry.InternalNumber.Length;

                foreach (var publicNumber in numberEntry.PublicNumbers.Values)
                {
                    retVal += publicNumber.Length;
                }
            }

            return retVal;
        }
    }
}
