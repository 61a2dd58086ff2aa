/*
 * Holds a snapshot of phonebook entry states in a key-sorted collection and can deep-copy it or
 * list it for tracing. Only Entries is a data member, so the serialized form is a flat list built
 * from Data; ServerTimeStamp and ServerProcessRef are not written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class PBXPhonebookStates : System.ICloneable
    {
        public long ServerTimeStamp
        {
            get;
            set;
        }

        public long ServerProcessRef
        {
            get;
            set;
        }

        public PBXPhonebookStatesCollection<long, PBXPhonebookStateEntry> Data
        {
            get;
            set;
        }

        /// <summary>
        /// Each read builds a new list from Data.Values in ascending key order. The empty setter
        /// meets the data contract serializer's need for a setter but keeps nothing, so
        /// deserializing does not refill Data.
        /// </summary>
        [DataMember(Name = "Entries")]
        private List<PBXPhonebookStateEntry> Entries
        {
            get
            {
                return new List<PBXPhonebookStateEntry>(Data.Values);
            }
            set
            {
            }
        }

        public PBXPhonebookStates()
        {
            ServerProcessRef = 0;
            ServerTimeStamp = 0;
            Data = new PBXPhonebookStatesCollection<long, PBXPhonebookStateEntry>();
        }

        /// <summary>
        /// Data.Clone clones every entry, so changing the copy leaves this snapshot untouched.
        /// </summary>
        public object Clone()
        {
            return new PBXPhonebookStates()
                {
                    ServerProcessRef = ServerProcessRef,
                    ServerTimeStamp = ServerTimeStamp,
                    Data = Data.Clone()
                };
        }

        public string GetTraceText()
        {
            // An empty collection yields a one-line message instead of the table.
            if (Data.Count == 0)
            {
                return "All user states are up-to-date";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\r\n----------------------------------------------");
            sb.AppendLine("PhonebookRefId / State ID / UserID / Site ID");
            foreach (PBXPhonebookStateEntry entry in Data.Values)
            {
                sb.AppendFormat("{0} / {1} / {2} / {3}", entry.PhonebookRefId, entry.StateId, entry.UserId, entry.SiteId);
                sb.AppendLine();
            }
            sb.AppendLine("----------------------------------------------");

            return sb.ToString();
        }
    }
}
