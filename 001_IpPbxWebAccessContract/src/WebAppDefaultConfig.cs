namespace IpPbx.WebAccess.Contract
{
    using System.Runtime.Serialization;
    
    /// <summary>
    /// Represents configuration for web application
    /// </summary>
    [DataContract]
    public class WebAppDefaultConfig
    {
        /// <summary>
        /// A flag that tells the WebJsonAccess to load users or not
        /// </summary>
        [DataMember(Name = "AddUsers")]
        public bool AddUsers { get; set; }

        /// <summary>
        /// A flag that tells the WebJsonAccess to load groups or not
        /// </summary>
        [DataMember(Name = "AddGroups")]
        public bool AddGroups { get; set; }

        /// <summary>
        /// A flag that tells the WebJsonAccess to load personal phonebook or not
        /// </summary>
        [DataMember(Name = "AddPersonalPhonebook")]
        public bool AddPersonalPhonebook { get; set; }

        /// <summary>
        /// A flag that tells the WebJsonAccess to load the global phonebook or not
        /// </summary>
        [DataMember(Name = "AddGlobalPhonebook")]
        public bool AddGlobalPhonebook { get; set; }

        /// <summary>
        /// Determine the amount of time (in ms) to wait to send the contact data to the client or what to do if the data is incomplete.
        /// </summary>
        [DataMember(Name = "ContactsTimeout")]
        public int ContactsTimeout { get; set; }

        /// <summary>
        /// Maximum amount of contacts (users, groups, phonebooks) to read form PBX and to send to the client
        /// </summary>
        [DataMember(Name = "ContactsLimit")]
        public int ContactsLimit { get; set; }

        /// <summary>
        /// A flag that tells the WebJsonAccess to load call journal or not
        /// </summary>
        [DataMember(Name = "LoadCallJournal")]
        public bool LoadCallJournal { get; set; }

        /// <summary>
        /// A flag that tells the WebJsonAccess to load device phonebook or not
        /// </summary>
        [DataMember(Name = "LoadDevicePhonebook")]
        public bool LoadDevicePhonebook { get; set; }

        /// <summary>
        /// A flag that tells the WebJsonAccess to load office phonebook or not
        /// </summary>
        [DataMember(Name = "LoadOfficePhonebook")]
        public bool LoadOfficePhonebook { get; set; }

        /// <summary>
        /// Is fast dialup activated or not
        /// </summary>
        [DataMember(Name = "FastDialup")]
        public bool UseFastDialup { get; set; }

        /// <summary>
        /// Post dialable digits
        /// </summary>
        [DataMember(Name = "MemDigits")]
        public int PostDialableDigits { get; set; }


        /// <summary>
        /// Instantiates a new WebAppDefaultConfig with default parameters
        /// </summary>
        public WebAppDefaultConfig()
        {
            // All loaders are on by default; a payload that omits a member leaves the type default
            // (false or 0), not these values, because constructors are not run during
            // deserialization.
            this.AddUsers = true;
            this.AddGroups = true;
            this.AddPersonalPhonebook = true;
            this.AddGlobalPhonebook = true;
            this.LoadCallJournal = true;
            this.LoadOfficePhonebook = true;
            this.LoadDevicePhonebook = true;
            this.PostDialableDigits = 0;
            this.UseFastDialup = true;
            // 15000 ms is 15 seconds.
            this.ContactsTimeout = 15000;
            this.ContactsLimit = 2000;
        }
    }
}
