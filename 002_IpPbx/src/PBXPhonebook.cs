using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SWConfigDataSharedLib.Tracing;

[DataContract]
public class PBXPhonebook : ICloneable
{
    /// <summary>
    /// Values follow declaration order from All = 0, so Internal is 1 through
    /// UnassignedExternalPublic at 6; inserting a member shifts every later value.
    /// </summary>
    public enum NumberType
    {
        All = 0,
        Internal, // Internal (company) number
        Public, // Public number
        ExternalInternal, // External Internal (not used in numberlist)
        ExternalPublic, // External public number
        External, // External
        UnassignedExternalPublic, // Unassigned External public number
        Unknown = -1
    };

    /// <summary>
    /// Entry types are stored as plain int in PBXPhonebookEntry.Type, so these ordinals must stay
    /// stable.
    /// </summary>
    public enum EntityType
    {
        GlobalPhonebookEntry = 0,
        User,
        Group,
        PersonalPhonebookEntry,
        Site,
        Unknown = -1
    };

    /// <summary>
    /// PBX Server timestamp of the last phonebook refresh
    /// </summary>
    public Int64 ServerTimeStamp { get; set; }

    /// <summary>
    /// PBX Server process primary key of last phonebook refresh
    /// </summary>
    public Int64 ServerProcessRef { get; set; }

    /// <summary>
    /// PBX phonebook data / collection with DataContractAttribute enriched
    /// </summary>
    public PBXPhonebookCollection<Int64, PBXPhonebookEntry> Data { get; set; }

    /// <summary>
    /// Checksum of the phonebook to compare with inbound checksum on server sending side of software phone
    /// </summary>
    [DataMember]
    public Int64 Checksum { get; set; }

    /// <summary>
    /// Data collection as list to be serialized properly for JSON data contract
    /// </summary>
    [DataMember(Name = "Entries")]
    public List<PBXPhonebookEntry> Entries
    {
        // Builds a new list on each read; items added to it never reach Data, and the setter
        // ignores whatever is deserialized.
        get { return new List<PBXPhonebookEntry>(Data.Values); }
        set { }
    }

    /// <summary>
    /// Initializes the instance of a PBXPhonebook class
    /// </summary>
    public PBXPhonebook()
    {
        Checksum = 0;
        ServerTimeStamp = 0;
        ServerProcessRef = 0;
        Data = new PBXPhonebookCollection<long, PBXPhonebookEntry>();
    }

    public PBXPhonebookEntry GetPhonebookEntryByRefId(long refId)
    {
        // Returns a deep copy, so changes by the caller never touch the phonebook; null when the
        // RefId is unknown.
        return ((Data.ContainsKey(refId)) ? (PBXPhonebookEntry) Data[refId].Clone() : null);
    }

    /// <summary>
    /// The internal number's RefId equals the searched RefId on success, so that output is dropped
    /// here.
    /// </summary>
    public bool GetKeysByInternalNumberRefId(long numberRefId, out long phonebookEntryRefId)
    {
        long internalNumberRefId = -1;
        PBXPhonebook.NumberType foundNumberType = PBXPhonebook.NumberType.Unknown;
        return GetKeysByNumberRefId(numberRefId, PBXPhonebook.NumberType.Internal, out phonebookEntryRefId,
                                    out internalNumberRefId, out foundNumberType);
    }

    public bool GetKeysByPublicNumberRefId(long numberRefId, out long phonebookEntryRefId, out long internalNumberRefId)
    {
        PBXPhonebook.NumberType foundNumberType = PBXPhonebook.NumberType.Unknown;
        return GetKeysByNumberRefId(numberRefId, PBXPhonebook.NumberType.Public, out phonebookEntryRefId,
                                    out internalNumberRefId, out foundNumberType);
    }

    public bool GetKeysByNumberRefId(long numberRefId, out long phonebookEntryRefId, out long internalNumberRefId,
                                     out NumberType foundNumberType)
    {
        return GetKeysByNumberRefId(numberRefId, NumberType.All, out phonebookEntryRefId, out internalNumberRefId,
                                    out foundNumberType);
    }

    /// <summary>
    /// Returns the RefIds for Phonebook and number entries by RefId of any known number
    /// </summary>
    /// <param name="numberRefId">RefId of the number to search by</param>
    /// <param name="searchNumberType">Type of number to search</param>
    /// <param name="phonebookEntryRefId">RefId of the found phonebook entry</param>
    /// <param name="internalNumberRefId">Char RefId of the found internal number entry</param>
    /// <param name="foundNumberType">Type of the found number</param>
    /// <returns>Returns the RefIds for Phonebook and number entries by RefId of any known number</returns>
    internal bool GetKeysByNumberRefId(long numberRefId, PBXPhonebook.NumberType searchNumberType,
                                       out long phonebookEntryRefId, out long internalNumberRefId,
                                       out NumberType foundNumberType)
    {
        // Defaults returned when nothing matches: both RefIds -1 and type Unknown.
        phonebookEntryRefId = -1;
        internalNumberRefId = -1;
        foundNumberType = PBXPhonebook.NumberType.Unknown;

        // Walks a fresh copy of the values, so each lookup is linear in the number of entries and
        // their numbers.
        foreach (PBXPhonebookEntry entry in Entries)
        {
            // For All, entries are checked internal first, then public, then unassigned, and the
            // first match in the first matching entry wins.
            if ((searchNumberType == NumberType.Internal) || (searchNumberType == NumberType.All))
            {
                if (entry.Numbers.ContainsKey(numberRefId))
                {
                    phonebookEntryRefId = entry.RefId;
                    internalNumberRefId = numberRefId; // Found internal number is the same as searched
                    // External lines stored in Numbers are reported as ExternalInternal instead of
                    // Internal.
                    foundNumberType = (entry.Numbers[numberRefId].IsExternalNumber)
                                          ? PBXPhonebook.NumberType.ExternalInternal
                                          : PBXPhonebook.NumberType.Internal;
                    return true;
                }
            }

            if ((searchNumberType == NumberType.Public) || (searchNumberType == NumberType.All))
            {
                foreach (PBXNumberEntry numberEntry in entry.Numbers.Values)
                {
                    if (numberEntry.PublicNumbers.ContainsKey(numberRefId))
                    {
                        phonebookEntryRefId = entry.RefId;
                        // For a public number, the owning internal or external line's RefId is
                        // returned with it.
                        internalNumberRefId = numberEntry.RefId;
                        foundNumberType = (numberEntry.IsExternalNumber)
                                              ? PBXPhonebook.NumberType.ExternalPublic
                                              : PBXPhonebook.NumberType.Public;
                        return true;
                    }
                }
            }

            if ((searchNumberType == NumberType.UnassignedExternalPublic) || (searchNumberType == NumberType.All))
            {
                if (entry.UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
                {
                    phonebookEntryRefId = entry.RefId;
                    internalNumberRefId = -1; // There are no internal number ref id for unassigned numbers
                    foundNumberType = PBXPhonebook.NumberType.UnassignedExternalPublic;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the RefId for a PhonebookEntry found by Id.
    /// Returns -1 if Id cannot be found
    /// </summary>
    /// <param name="entityId">PhonebookEntry to search by</param>
    /// <returns>RefId</returns>
    public long GetRefIdByEntityIdAndSiteId(int entityId, int siteId, EntityType entityTypeId)
    {
        // Returns the first match, or -1 when none matches.
        foreach (PBXPhonebookEntry entry in Entries)
        {
            // Unknown acts as a wildcard: it matches any entity type for the given entity and
            // site.
            if ((entry.EntityID == entityId) && (entry.SiteId == siteId) && (entityTypeId == PBXPhonebook.EntityType.Unknown))
            {
                return entry.RefId;
            }
            else
            {
                if ((entry.EntityID == entityId) && (entry.SiteId == siteId) && entry.Type == (int) entityTypeId)
                {
                    return entry.RefId;
                }
            }
        }
        return -1;
    }

    #region ICloneable Members

    /// <summary>
    /// Makes a deep copy of the current instance of PBXPhonebook.
    /// </summary>
    /// <returns>A deep copy of the instance of PBXPhonebook</returns>
    public object Clone()
    {
        PBXPhonebook clone = new PBXPhonebook();

        clone.Checksum = Checksum;
        clone.ServerTimeStamp = ServerTimeStamp;
        clone.ServerProcessRef = ServerProcessRef;

        // Deep copy of every entry, so the clone shares no entry objects with this phonebook.
        clone.Data = Data.Clone();

        return clone;
    }

    #endregion

    /// <summary>
    /// Clears/Removes all data from PBX phonebook
    /// </summary>
    public void Clear()
    {
        Checksum = 0;
        ServerProcessRef = 0;
        ServerTimeStamp = 0;
        // Removes all entries; the Data collection object itself is kept.
        Data.Clear();
    }

    /// <summary>
    /// Returns a multi-line Trace text containing all PBX name<->internal number pairs
    /// </summary>
    /// <returns>Returns a multi-line Trace text containing all PBX entries</returns>
    public string GetPBXPhonebookTraceText()
    {
        StringBuilder msg = new StringBuilder();

        msg.Append("\r\n----------------------------------------------\r\n");
        msg.Append(" PBX Phonebook\r\n");
        msg.Append("----------------------------------------------\r\n");
        msg.Append("Username / Type / State ID / Site ID / Entity ID / Ref ID\r\n");
        foreach (PBXPhonebookEntry entry in Entries)
        {
            // Lines follow the header order: name, type, state, site, entity, ref id.
            msg.Append(entry.Name + " / " + GetEntityTypeName(entry.Type) + " / ");

            msg.Append(entry.StateId.ToString() + " / " + entry.SiteId.ToString() + " / ");
            msg.Append(entry.EntityID.ToString() + " / " + entry.RefId.ToString() + "\r\n");
        }
        msg.Append("----------------------------------------------\r\n");

        return msg.ToString();
    }

    /// <summary>
    /// Returns a name of a Phonebook entity for given Ordinal value.
    /// Unknown if Ordinal value is not known
    /// </summary>
    /// <param name="type">The Entity to search by</param>
    /// <returns>Name of a Phonebook entity</returns>
    public string GetEntityTypeName(int type)
    {
        // Maps type ordinals to short names; any value not in EntityType, including -1, gives
        // "Unknown".
        switch (type)
        {
            case (int) EntityType.GlobalPhonebookEntry:
                {
                    return "GPBEntry";
                }
            case (int) EntityType.User:
                {
                    return "User";
                }
            case (int) EntityType.Group:
                {
                    return "Group";
                }
            case (int) EntityType.PersonalPhonebookEntry:
                {
                    return "PPBEntry";
                }
            case (int) EntityType.Site:
                {
                    return "Site";
                }
        }
        return "Unknown";
    }
}

[CollectionDataContract]
public class PBXPhonebookCollection<TKey, TValue> : Dictionary<TKey, TValue>
    where TValue : IComparable, ICloneable
{
    /// <summary>
    /// Refills the dictionary in value order. Enumeration order of Dictionary after Clear and Add
    /// is not guaranteed by the language; the serialized Entries follow that enumeration.
    /// </summary>
    public void Sort()
    {
        var sortedList = new List<KeyValuePair<TKey, TValue>>(this);
        // Uses the value's CompareTo; for phonebook entries that means ordering by Name.
        sortedList.Sort((first, second) => first.Value.CompareTo(second.Value));

        Clear();

        foreach (var kvp in sortedList)
            Add(kvp.Key, kvp.Value);
    }

    public PBXPhonebookCollection<TKey, TValue> Clone()
    {
        PBXPhonebookCollection<TKey, TValue> clone = new PBXPhonebookCollection<TKey, TValue>();
        foreach (KeyValuePair<TKey, TValue> entry in this)
            clone[entry.Key] = (TValue) entry.Value.Clone();
        return clone;
    }
}

[DataContract]
public class PBXPhonebookEntry : IComparable, ICloneable, IDisposable
{
    /// <summary>
    /// Traces duplicate and missing numbers during adds; the trace level is fixed at "2".
    /// </summary>
    private static STraceInfo log = new STraceInfo(new TraceSwitch("PbEntry", "PbEntry", "2"), typeof (PBXPhonebookEntry), true);

    #region unsorted memberfields

    /// <summary>
    /// User Id / Primary key of Phonebook entry
    /// </summary>
    [DataMember(Name = "Id")]
    public int Id { get; set; }

    /// <summary>
    /// Reference Id of Phonebook entry
    /// </summary>
    [DataMember]
    public Int64 RefId { get; set; }

    /// <summary>
    /// Entity type of Phonebook entry
    /// </summary>
    [DataMember(Name = "Type")]
    public int Type { get; set; }

    /// <summary>
    /// Name of Phonebook entry that is exposed to PBX users
    /// </summary>
    [DataMember(Name = "Name")]
    public string Name { get; set; }

    /// <summary>
    /// Qualified Id of Phonebook entry
    /// </summary>
    public string QualifiedId { get; set; }

    /// <summary>
    /// Entity Id of Phonebook entry
    /// </summary>
    public int EntityID { get; set; }

    #endregion

    #region sorted memberfields

    /// <summary>
    /// SiteId of Phonebook entry
    /// </summary>
    [DataMember(Name = "Site")]
    public int SiteId { get; set; }

    /// <summary>
    /// StateId of Phonebook entry
    /// </summary>
    [DataMember(Name = "State")]
    public int StateId { get; set; }

    /// <summary>
    /// Requested data from the database in $ h encoding of the UniCode-character notation
    /// </summary>
    [DataMember(Name = "Pic")]
    public string PictureData { get; set; }

    /// <summary>
    /// Last picture as hash value in base64
    /// </summary>
    [DataMember(Name = "PicHash")]
    public string PictureHash { get; set; }

    /// <summary>
    /// Timestamp of Phonebook entry
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// True if forwarding is enabled for Phonebook entry
    /// </summary>
    public bool IsForwardingEnabled { get; set; }

    /// <summary>
    /// True if Phonebook entry is forwarded to voicemail
    /// </summary>
    public bool IsForwardingToVoicemail { get; set; }

    /// <summary>
    /// Description user mail address of Phonebook entry
    /// </summary>
    [DataMember(Name = "Mail")]
    public string MailAddress { get; set; }

    /// <summary>
    /// Description forwarding number of Phonebook entry
    /// </summary>
    public string ForwardingNumber { get; set; }

    /// <summary>
    /// Free text / remark   
    /// </summary>
    [DataMember(Name = "Text")]
    public string FreeText { get; set; }

    /// <summary>
    /// PBX number of Phonebook entry in cases of GroupPBX Phonebook numbers get need to be displayed
    /// </summary>
    [DataMember(Name = "PbNum")]
    public string PhonebookNumber { get; set; }

    /// <summary>
    /// Description of Phonebook entry
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// PBXNumberEntry (extended) collection
    /// </summary>
    public PBXNumberEntryCollection Numbers { get; set; }

    /// <summary>
    /// Unassigned External Public Numbers collection
    /// </summary>
    public Dictionary<Int64, string> UnassignedExternalPublicNumbers { get; set; }

    /// <summary>
    /// Collection of numbers mapped to known simple string array collection with Serializeable option
    /// </summary>
    [DataMember(Name = "ExNums")]
    private string[] UnassignedExternalPublicNumbersEx
    {
        // Sends only the number strings; their RefId keys stay on the server. The setter ignores
        // incoming data.
        get { return UnassignedExternalPublicNumbers.Values.ToArray(); }
        set { }
    }

    /// <summary>
    /// Collection of numbers mapped to known simple string array collection with Serializeable option
    /// </summary>
    [DataMember(Name = "Nums")]
    private PBXNumberEntry[] NumbersEx
    {
        // Sends the number entries without their RefId keys; the setter ignores incoming data.
        get { return Numbers.Values.ToArray(); }
        set { }
    }

    /// <summary>
    /// Combined string for forwarding state cause IsForwardingEnabled and ForwardingNumber do not fit the needs to touch database rows
    /// </summary>
    [DataMember(Name = "Fwd")]
    public string Forwarding
    {
        get
        {
            // A forwarding target wins, then "on" for forwarding without a number, then "vm";
            // empty means no forwarding. Voicemail shows only when general forwarding is off.
            if (IsForwardingEnabled && !string.IsNullOrEmpty(ForwardingNumber))
                return ForwardingNumber;
            if (IsForwardingEnabled)
                return "on";
            if (IsForwardingToVoicemail)
                return "vm";

            return string.Empty;
        }
        // Setter ignores input so deserialized data never overwrites forwarding state.
        set { }
    }

    #endregion

    #region constructors

    public PBXPhonebookEntry()
    {
        // -1 marks Id, RefId, EntityID, Type and Timestamp as not yet set; a Type of -1 shows as
        // "Unknown" in trace text.
        this.Id = -1;
        this.RefId = -1;
        this.EntityID = -1;
        this.Type = -1;
        this.Timestamp = -1;
        this.SiteId = 0;
        // New entries start with state 3.
        this.StateId = 3;
        PictureData = string.Empty;
        PictureHash = string.Empty;
        QualifiedId = string.Empty;
        Name = string.Empty;
        MailAddress = string.Empty;
        ForwardingNumber = string.Empty;
        Description = string.Empty;
        FreeText = string.Empty;
        PhonebookNumber = string.Empty;

        Numbers = new PBXNumberEntryCollection();
        UnassignedExternalPublicNumbers = new Dictionary<Int64, string>();
    }

    #endregion

    /// <summary>
    /// Add new number to phonebook entry
    /// </summary>
    /// <param name="numberRefId">Number RefId that has been evaluated by database API</param>
    /// <param name="numberId">Number Id from the PBX database</param>
    /// <param name="number">The number string</param>
    public void AddInternalNumber(Int64 numberRefId, int numberId, string number)
    {
        // A duplicate RefId is skipped with a warning and no error is returned, so the first
        // number kept for a RefId is never replaced.
        if (Numbers.ContainsKey(numberRefId))
        {
            log.TraceWarning("AddInternalNumber", "{0} already exists in collection", number);
            return;
        }

        Numbers.Add(numberRefId, new PBXNumberEntry(numberRefId, numberId, number, false));
    }

    /// <summary>
    /// Add new public number to the proper number entry
    /// </summary>
    /// <param name="numberRefId">Number RefId that has been evaluated by database API</param>
    /// <param name="internalNumberId">Related internal number Id from the PBX database</param>
    /// <param name="publicNumber">The number string</param>
    public void AddPublicNumber(Int64 numberRefId, int internalNumberId, string publicNumber)
    {
        foreach (PBXNumberEntry numberEntry in Numbers.Values)
        {
            // The first non-external line with this NumId gets the public number; external lines
            // are never matched here.
            if (numberEntry.InternalNumberId == internalNumberId && numberEntry.IsExternalNumber == false)
            {
                // Dictionary.Add throws if this public RefId is already on the line.
                Numbers[numberEntry.RefId].PublicNumbers.Add(numberRefId, publicNumber);
                return;
            }
        }

        // Without a matching internal line the public number is dropped and only traced.
        log.TraceWarning("AddPublicNumber", "No matching internal number found for {0} (INumId {1})", publicNumber, internalNumberId);
    }

    /// <summary>
    /// Add a new external number or a public number of an external number to the phonebook entry
    /// </summary>
    /// <param name="numberRefId">Number RefId that has been evaluated by database API</param>
    /// <param name="numberId">Number Id from the PBX database</param>
    /// <param name="number">The number string</param>
    /// <param name="numberType">'ExternalInternal' or 'ExternalPublic' number</param>
    public bool AddExternalNumber(Int64 numberRefId, int numberId, string number, PBXPhonebook.NumberType numberType)
    {
        // An ExternalInternal number becomes its own line in Numbers marked external; a duplicate
        // still returns true.
        if (numberType == PBXPhonebook.NumberType.ExternalInternal)
        {
            if (Numbers.ContainsKey(numberRefId))
            {
                log.TraceWarning("AddExternalNumber", "{0} already exists in collection", number);
                return true;
            }

            Numbers.Add(numberRefId, new PBXNumberEntry(numberRefId, numberId, number, true));
            return true;
        }

        if (numberType == PBXPhonebook.NumberType.ExternalPublic)
        {
            foreach (PBXNumberEntry numberEntry in Numbers.Values)
            {
                // For ExternalPublic, numberId is matched against an external line's NumId, not an
                // internal one.
                if (numberEntry.InternalNumberId == numberId && numberEntry.IsExternalNumber)
                {
                    // Throws if the public RefId already exists on that line.
                    Numbers[numberEntry.RefId].PublicNumbers.Add(numberRefId, number);
                    return true;
                }
            }

            // False here tells the caller it may add the number as unassigned instead; any other
            // numberType also returns false.
            log.TraceVerbose("AddExternalNumber",
                             "No matching ExternalInternal number found for {0}. May be this is an unassigned number (OwnerId {1})",
                             number, numberId);
        }
        return false;
    }

    /// <summary>
    /// Add a new unassigned external public number to the phonebook entry
    /// </summary>
    /// <param name="numberRefId">Number RefId that has been evaluated by database API</param>
    /// <param name="number">The number string</param>
    public bool AddUnassignedExternalPublicNumber(Int64 numberRefId, string number)
    {
        // Returns false on a duplicate RefId and keeps the existing number.
        if (UnassignedExternalPublicNumbers.ContainsKey(numberRefId) == false)
        {
            UnassignedExternalPublicNumbers.Add(numberRefId, number);
            log.TraceVerbose("AddUnassignedExternalPublicNumber", "Unassigned External Public Number {0} added (RefId {1})",
                             number, numberRefId);
            return true;
        }

        log.TraceWarning("AddUnassignedExternalPublicNumber",
                         "Unassigned External Public Number {0} could not be added. Number already exists (RefId {1})", number,
                         numberRefId);

        return false;
    }

    /// <summary>
    /// Update an unassigned external public number of the phonebook entry
    /// </summary>
    /// <param name="numberRefId">Number RefId that has been evaluated by database API</param>
    /// <param name="number">The number string</param>
    public bool UpdateUnassignedExternalPublicNumber(Int64 numberRefId, string number)
    {
        // Only an existing RefId is updated; nothing is added when it is missing.
        if (UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
        {
            UnassignedExternalPublicNumbers[numberRefId] = number;
            log.TraceVerbose("UpdateUnassignedExternalPublicNumber", "Unassigned External Public Number {0} updated (RefId {1})",
                             number, numberRefId);
            return true;
        }

        log.TraceWarning("UpdateUnassignedExternalPublicNumber",
                         "Unassigned External Public Number {0} could not be updated. Number not found (RefId {1})", number,
                         numberRefId);
        return false;
    }

    /// <summary>
    /// Removes an unassigned external public number from the phonebook entry
    /// </summary>
    /// <param name="numberRefId">Number RefId</param>
    public bool RemoveUnassignedExternalPublicNumber(Int64 numberRefId)
    {
        if (UnassignedExternalPublicNumbers.ContainsKey(numberRefId))
        {
            // Traced before removal because the number string is read from the dictionary.
            log.TraceVerbose("RemoveUnassignedExternalPublicNumber", "Unassigned External Public Number {0} removed (RefId {1})",
                             UnassignedExternalPublicNumbers[numberRefId], numberRefId);
            UnassignedExternalPublicNumbers.Remove(numberRefId);
            return true;
        }

        log.TraceWarning("RemoveUnassignedExternalPublicNumber",
                         "Unassigned External Public Number could not be removed. Number not found (RefId {0})", numberRefId);
        return false;
    }

    #region IComparable Members

    /// <summary>
    /// Compares two instances of PBXPhonebookEntry objects by their name
    /// </summary>
    /// <param name="obj">Object to copare to</param>
    /// <returns>Result of comparing the names of both entries</returns>
    public int CompareTo(Object obj)
    {
        if (obj is PBXPhonebookEntry)
        {
            PBXPhonebookEntry other = (PBXPhonebookEntry) obj;
            // Ordinal depends on culture through string.CompareTo; a null Name here throws.
            return this.Name.CompareTo(other.Name);
        }

        // Any non-entry object, including null, throws instead of sorting first.
        throw new ArgumentException("Object is not a PBXPhonebookEntry");
    }

    #endregion

    #region ICloneable Members

    /// <summary>
    /// Makes a deep copy of the current instance of PBXPhonebookEntry.
    /// </summary>
    /// <returns>A deep copy of the instance of PBXPhonebookEntry</returns>
    public object Clone()
    {
        // The fresh entry already has empty collections, so copying into them below leaves no
        // sharing with this instance.
        PBXPhonebookEntry clone = new PBXPhonebookEntry();

        // integer values
        clone.Id = Id;
        clone.Type = Type;
        clone.RefId = RefId;
        clone.SiteId = SiteId;
        clone.StateId = StateId;
        clone.EntityID = EntityID;
        clone.Timestamp = Timestamp;
        clone.IsForwardingEnabled = IsForwardingEnabled;
        clone.IsForwardingToVoicemail = IsForwardingToVoicemail;

        // string values
        clone.Name = (string) Name.Clone();
        clone.FreeText = (string) FreeText.Clone();
        clone.QualifiedId = (string) QualifiedId.Clone();
        clone.Description = (string) Description.Clone();
        clone.MailAddress = (string) MailAddress.Clone();
        clone.PictureData = (string) PictureData.Clone();
        clone.PictureHash = (string) PictureHash.Clone();
        clone.ForwardingNumber = (string) ForwardingNumber.Clone();
        clone.PhonebookNumber = (string) PhonebookNumber.Clone();

        // Deep copy of every number line, including its public numbers.
        clone.Numbers = Numbers.Clone();

        // Copy unassigned external public numbers
        foreach (KeyValuePair<Int64, string> kvp in UnassignedExternalPublicNumbers)
        {
            clone.UnassignedExternalPublicNumbers[kvp.Key] = (string) kvp.Value.Clone();
        }

        return clone;
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion
}

[CollectionDataContract]
public class PBXNumberEntryCollection : Dictionary<Int64, PBXNumberEntry>
{
    public PBXNumberEntryCollection()
    {
    }

    /// <summary>
    /// Make a deep copy of PBXNumberEntryCollection
    /// </summary>
    /// <returns>A copy of PBXNumberEntryCollection</returns>
    public PBXNumberEntryCollection Clone()
    {
        PBXNumberEntryCollection clone = new PBXNumberEntryCollection();

        foreach (KeyValuePair<System.Int64, PBXNumberEntry> entry in this)
        {
            clone[entry.Key] = (PBXNumberEntry) entry.Value.Clone();
        }
        return clone;
    }
}

[DataContract]
public class PBXNumberEntry : ICloneable
{
    /// <summary>
    /// RefId of number from PBX database
    /// </summary>
    public Int64 RefId { get; set; }

    /// <summary>
    /// True if number represents an external line
    /// </summary>
    public bool IsExternalNumber { get; set; }

    /// <summary>
    /// NumId of number from PBX database
    /// </summary>
    public Int32 InternalNumberId { get; set; }

    /// <summary>
    /// Collection of public numbers of number entry
    /// </summary>
    public Dictionary<Int64, string> PublicNumbers { get; set; }

    /// <summary>
    /// Internal number of number entry
    /// </summary>
    [DataMember(Name = "INum")]
    public string InternalNumber { get; set; }

    /// <summary>
    /// Collection of numbers mapped to known simple string array collection with Serializeable option
    /// </summary>
    [DataMember(Name = "PNums")]
    private string[] PublicNumbersEx
    {
        // Sends only the public number strings, not their RefIds; the setter ignores incoming
        // data.
        get { return PublicNumbers.Values.ToArray(); }
        set { }
    }

    /// <summary>
    /// Initializes the instance of PBXNumberEntry class.
    /// </summary>
    public PBXNumberEntry()
    {
        // -1 marks a number that has no RefId or NumId yet.
        RefId = -1;
        InternalNumberId = -1;
        IsExternalNumber = false;
        InternalNumber = string.Empty;

        PublicNumbers = new Dictionary<Int64, string>();
    }

    /// <summary>
    /// Initializes the instance of PBXNumberEntry class.
    /// </summary>
    public PBXNumberEntry(Int64 refId, Int32 internalNumberId, string internalNumber, bool isExternalNumber)
    {
        RefId = refId;
        InternalNumber = internalNumber;
        InternalNumberId = internalNumberId;
        IsExternalNumber = isExternalNumber;

        // Every constructor creates PublicNumbers, so callers can add to it without a null check.
        PublicNumbers = new Dictionary<Int64, string>();
    }

    #region ICloneable Members

    /// <summary>
    /// Makes a deep copy of the current instance of PBXNumberEntry.
    /// </summary>
    /// <returns>A deep copy of the instance of PBXNumberEntry</returns>
    public object Clone()
    {
        PBXNumberEntry clone = new PBXNumberEntry();

        clone.RefId = RefId;
        clone.IsExternalNumber = IsExternalNumber;
        clone.InternalNumberId = InternalNumberId;
        // Throws when InternalNumber was set to null.
        clone.InternalNumber = (string) InternalNumber.Clone();

        foreach (KeyValuePair<Int64, string> kvp in PublicNumbers)
        {
            clone.PublicNumbers[kvp.Key] = (string) kvp.Value.Clone();
        }

        return clone;
    }

    #endregion
}
