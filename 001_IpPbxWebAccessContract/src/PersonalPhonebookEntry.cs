namespace IpPbx.WebAccess.Contract
{
    using System.Runtime.Serialization;

    /// <summary>
    /// This class represents an entry of the personal phonebook
    /// </summary>
    [DataContract]
    public class PersonalPhonebookEntry
    {
        /// <summary>
        /// Entry ID
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Entry is hidden or not
        /// </summary>
        [DataMember]
        public bool IsHidden { get; set; }

        /// <summary>
        /// Entry Name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Entry number
        /// </summary>
        [DataMember]
        public string Number { get; set; }

        /// <summary>
        /// Default constructor for PersonalPhonebookEntry
        /// </summary>
        public PersonalPhonebookEntry()
        {
            // -1 marks an entry without an assigned ID; strings start empty rather than null.
            this.Id = -1;
            this.IsHidden = false;
            this.Name = string.Empty;
            this.Number = string.Empty;
        }


        /// <summary>
        /// Constructor for PersonalPhonebookEntry with predefined parameters
        /// </summary>
        public PersonalPhonebookEntry(int id, bool isHidden, string name, string number)
        {
            this.Id = id;
            this.IsHidden = isHidden;
            this.Name = name;
            this.Number = number;
        }
    }
}
