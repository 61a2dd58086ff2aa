using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using SWConfigDataSharedLib.Tracing;

/// <summary>
/// Call Journal data
/// </summary>
[DataContract]
public class CallJournal
{
    /// <summary>
    /// Call Journal serverside timestamp. Is looking back the configured count of Hours
    /// </summary>
    [DataMember]
    public Int64 Timestamp { get; set; }

    /// <summary>
    /// Call Journal entries
    /// </summary>
    [DataMember]
    public CallJournalCollection Entries { get; set; }

    /// <summary>
    /// Initializes the instance of CallJournal class.
    /// </summary>
    public CallJournal()
    {
        // Zero means no server timestamp has been set yet.
        Timestamp = 0;
        Entries = new CallJournalCollection();
    }
}

/// <summary>
/// Collection that is storing call journal entries
/// </summary>
[CollectionDataContract]
public class CallJournalCollection : List<CallJournalEntry>
{
    /// <summary>
    /// Initializes the instance of CallJournalCollection class.
    /// </summary>
    public CallJournalCollection()
    {
    }
}

/// <summary>
/// Single call journal entry that contains call information
/// </summary>
[DataContract]
// ReSharper disable InconsistentNaming
public class CallJournalEntry : IComparable
{
    /// <summary>
    /// DateTime in UTC
    /// </summary>
    public DateTime UtcDate { get; set; }

    /// <summary>
    /// Call journal unique identifier
    /// </summary>
    [DataMember]
    public Int32 Id { get; set; }


    /// <summary>
    /// Date in string format
    /// </summary>
    [DataMember(Name = "Date", IsRequired = false, EmitDefaultValue = true)]
    public string DateString { get; set; }

    /// <summary>
    /// Date / time in UTC (=GMT) as Unix timestamp (number of seconds since 1970-01-01)
    /// </summary>
    [DataMember(Name = "DateTS")]
    public Int64 DateTimestamp
    {
        // Always derived from UtcDate, so clients receive seconds since 1970; a default UtcDate of
        // DateTime.MinValue gives a large negative number.
        get { return Common.GetUnixTimestamp(UtcDate); }
        // Setter intentionally ignores input so deserialization needs it only to exist; the
        // incoming value is dropped and the getter keeps deriving from UtcDate.
        set { }
    }

    /// <summary>
    /// Calling party name
    /// </summary>
    [DataMember]
    public string CallingName { get; set; }

    /// <summary>
    /// Calling party number
    /// </summary>
    [DataMember]
    public string CallingNumber { get; set; }

    /// <summary>
    /// Called party name
    /// </summary>
    [DataMember]
    public string CalledName { get; set; }

    /// <summary>
    /// Called party number
    /// </summary>
    [DataMember]
    public string CalledNumber { get; set; }

    /// <summary>
    /// Call back state
    /// </summary>
    [DataMember(Name = "Callback")]
    public Int16 CallbackState { get; set; }

    /// <summary>
    /// Type of the entry (missed/answered)
    /// </summary>
    [DataMember]
    public Int16 State { get; set; }

    /// <summary>
    /// Call type (CB/OB/IB)
    /// </summary>
    [DataMember]
    public Int16 Type { get; set; }

    /// <summary>
    /// Missed call viewed state
    /// </summary>
    [DataMember]
    public Int16 Viewed { get; set; }

    /// <summary>
    /// Initializes the instance of CallJournalEntry class.
    /// </summary>
    public CallJournalEntry()
    {
        // -1 marks an entry that has no journal identifier yet.
        Id = -1;
        Viewed = 0;
        Type = 0;
        State = 0;
        CallbackState = 0;
        DateString = string.Empty;
        CalledName = string.Empty;
        CalledNumber = string.Empty;
        CallingName = string.Empty;
        CallingNumber = string.Empty;
        // UtcDate is not a data member, so after deserialization it stays MinValue and
        // DateTimestamp no longer reflects the sent "DateTS".
        UtcDate = DateTime.MinValue;
    }

    /// <summary>
    /// Compares two instances of CallJournalEntry objects by their UTC date
    /// </summary>
    /// <param name="obj">Object to compare to</param>
    /// <returns>Result of comparing the UTC dates of both entries</returns>
    public int CompareTo(Object obj)
    {
        // Only other CallJournalEntry objects can be compared; a null or any other type throws, so
        // sorting a mixed list fails.
        if (obj is CallJournalEntry)
        {
            CallJournalEntry other = (CallJournalEntry) obj;
            // Orders by UtcDate ascending, so a plain Sort puts the oldest call first.
            return UtcDate.CompareTo(other.UtcDate);
        }

        throw new ArgumentException("Object is not a CallJournalEntry");
    }
}

[CollectionDataContract]
public class Forwardings : List<ForwardingEntry>
{
    public Forwardings()
    {
    }
}

[DataContract]
public class ForwardingEntry
{
    // ReSharper restore InconsistentNaming
    public enum Type
    {
        Busy, // Busy
        NoReply, // No Reply
        Unconditional, // Unconditonal
        Undefined, // Internal use 
    }

    [DataMember]
    public Type TypeId { get; set; }

    [DataMember(Name = "FwdNumber")]
    public string Number { get; set; }

    [DataMember(Name = "FwdWaitTime")]
    public int WaitTime { get; set; }

    [DataMember(Name = "FwdToVoicemail")]
    public bool ToVoicemail { get; set; }

    [DataMember(Name = "FwdToNumber")]
    public bool ToNumber { get; set; }

    [DataMember(Name = "FwdEnabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Exactly one of ToVoicemail and ToNumber is true after construction; WaitTime starts at 0.
    /// </summary>
    public ForwardingEntry(Type type, string number, bool redirectToVoicemail, bool enabled)
    {
        TypeId = type;
        Number = number;
        WaitTime = 0;
        Enabled = enabled;
        if (redirectToVoicemail)
        {
            ToVoicemail = true;
            ToNumber = false;
        }
        else
        {
            ToVoicemail = false;
            ToNumber = true;
        }
    }

    /// <summary>
    /// Same as the other constructor, but also takes the wait time as given, without a range check.
    /// </summary>
    public ForwardingEntry(Type type, string number, int waitTime, bool redirectToVoicemail, bool enabled)
    {
        TypeId = type;
        Number = number;
        WaitTime = waitTime;
        Enabled = enabled;

        if (redirectToVoicemail)
        {
            ToVoicemail = true;
            ToNumber = false;
        }
        else
        {
            ToVoicemail = false;
            ToNumber = true;
        }
    }

    /// <summary>
    /// Produces "Type:..-Enabled:..-Number:..-Waittime:..-ToVoiceMail:..-ToNumber:.." for tracing.
    /// </summary>
    public override string ToString()
    {
        StringBuilder strBuilder = new StringBuilder();
        strBuilder.AppendFormat("Type:{0}", TypeId);
        strBuilder.AppendFormat("-");
        strBuilder.AppendFormat("Enabled:{0}", Enabled);
        strBuilder.AppendFormat("-");
        strBuilder.AppendFormat("Number:{0}", Number);
        strBuilder.AppendFormat("-");
        strBuilder.AppendFormat("Waittime:{0}", WaitTime);
        strBuilder.AppendFormat("-");
        strBuilder.AppendFormat("ToVoiceMail:{0}", ToVoicemail);
        strBuilder.AppendFormat("-");
        strBuilder.AppendFormat("ToNumber:{0}", ToNumber);

        return strBuilder.ToString();
    }
}

[CollectionDataContract]
public class IpPbxServer : List<IpPbxServerEntry>
{
    public IpPbxServer()
    {
    }
}

[DataContract]
public class IpPbxServerEntry
{
    /// <summary>
    /// Address and Port of PBX node, ServerAddress:Port
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Name of PBX node
    /// </summary>
    [DataMember]
    public string Name { get; set; }

    /// <summary>
    /// Member number of PBX node
    /// </summary>
    [DataMember]
    public string MemNumber { get; set; }

    /// <summary>
    /// Version of Data Collector on PBX node
    /// </summary>
    [DataMember]
    public string DataCollectorVersion { get; set; }

    /// <summary>
    /// Address is not a data member, so clients see only name, member number and version.
    /// </summary>
    public IpPbxServerEntry(string name, string serverAddress, string memNumber, string dataCollectorVersion)
    {
        Name = name;
        Address = serverAddress;
        MemNumber = memNumber;
        DataCollectorVersion = dataCollectorVersion;
    }
}
