/*
 * Carries the web app's default settings, copied from a settings row and serialized under short
 * names such as "LoadGlobal" and "MemDigits".
 */
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class WebAppDefaultConfig
    {
        [DataMember(Name="LoadGlobal")]
        public bool LoadGlobalContacts
        {
            get;
            set;
        }

        /// <summary>
        /// Named LocalPersonalContacts in code, serialized as "LoadPersonal", and copied from the
        /// row's LocalPersonalContacts.
        /// </summary>
        [DataMember(Name = "LoadPersonal")]
        public bool LocalPersonalContacts
        {
            get;
            set;
        }

        [DataMember(Name = "LoadPhone")]
        public bool LoadPhoneContacts
        {
            get;
            set;
        }

        [DataMember(Name = "LoadJournal")]
        public bool LoadCallJournal
        {
            get;
            set;
        }

        [DataMember(Name = "FastDialup")]
        public bool UseFastDialup
        {
            get;
            set;
        }

        [DataMember(Name = "MemDigits")]
        public int PostDialableDigits
        {
            get;
            set;
        }

        [DataMember(Name = "ContactsTimeout")]
        public int ContactsTimeout
        {
            get;
            set;
        }

        [DataMember]
        public int UpdateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Every value except UpdateTime comes from data, and a null data throws
        /// NullReferenceException at the first read. This is the only constructor, so code that
        /// creates an instance needs a row.
        /// </summary>
        public WebAppDefaultConfig(SWConfigDataSharedLib.Settings.AppDefaultRow data)
        {
            LoadCallJournal = data.LoadCallJournal;
            LoadGlobalContacts = data.LoadGlobalContacts;
            LoadPhoneContacts = data.LoadPhoneContacts;
            LocalPersonalContacts = data.LocalPersonalContacts;
            PostDialableDigits = data.PostDialableDigits;
            UseFastDialup = data.UseFastDialup;
            ContactsTimeout = data.ContactsTimeout;
            // 10 * 1000 gives 10000 whatever the row holds; the row is not read for this value.
            UpdateTime = 10 * 1000; // UpdateTime given in miliseconds, currently we are hardcoding this to 10 seconds
        }

    }
}
