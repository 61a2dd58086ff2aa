/*
 * Carries one phonebook entry's presence state, keyed by a reference id, and copies itself. Under
 * the data contract only PhonebookRefId and StateId are written, as the short names "i" and "s";
 * UserId and SiteId are not serialized.
 */
using System;
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class PBXPhonebookStateEntry : ICloneable
    {
        public int UserId
        {
            get;
            set;
        }

        public int SiteId
        {
            get;
            set;
        }

        [DataMember(Name = "i")]
        public long PhonebookRefId
        {
            get;
            set;
        }

        [DataMember(Name = "s")]
        public int StateId
        {
            get;
            set;
        }

        /// <summary>
        /// Every id starts at -1 to mark it as unset.
        /// </summary>
        public PBXPhonebookStateEntry()
        {
            PhonebookRefId = -1;
            UserId = -1;
            SiteId = -1;
            StateId = 3;
        }

        public PBXPhonebookStateEntry(int userId, int siteId, long refId, int stateId)
        {
            PhonebookRefId = refId;
            UserId = userId;
            SiteId = siteId;
            StateId = stateId;
        }

        /// <summary>
        /// All four properties are value types, so the copy shares nothing with the source.
        /// </summary>
        public object Clone()
        {
            return new PBXPhonebookStateEntry()
            {
                PhonebookRefId = PhonebookRefId,
                SiteId = SiteId,
                StateId = StateId,
                UserId = UserId
            };
        }
    }
}
