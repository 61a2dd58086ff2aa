/*
 * One personal phonebook contact with an id, a hidden flag, a name and a number. All four are data
 * members under their property names.
 */
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class PersonalPhonebookEntry
    {
        [DataMember]
        public int Id
        {
            get;
            set;
        }

        [DataMember]
        public bool IsHidden
        {
            get;
            set;
        }

        [DataMember]
        public string Name
        {
            get;
            set;
        }

        [DataMember]
        public string Number
        {
            get;
            set;
        }

        /// <summary>
        /// Id -1 marks an entry without an id, and both strings start empty rather than null.
        /// </summary>
        public PersonalPhonebookEntry()
        {
            Id = -1;
            IsHidden = false;
            Name = string.Empty;
            Number = string.Empty;
        }

        /// <summary>
        /// Values are stored as given, null included.
        /// </summary>
        public PersonalPhonebookEntry(int id, bool isHidden, string name, string number)
        {
            Id = id;
            IsHidden = isHidden;
            Name = name;
            Number = number;
        }

    }
}
