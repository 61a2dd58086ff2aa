/*
 * Collects what is known about one user: identity, site and server, dialing prefixes, mobile ids,
 * device data, app defaults, and the user's and groups' internal and public numbers. Only the
 * properties inside the DataContract region are serialized; the ones above it stay out of the
 * contract. AddNumber builds UserNumbers and GroupNumbers one number pair at a time. GetTraceText
 * dumps the record together with a session id that the caller supplies.
 */
using System.Runtime.Serialization;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using SWConfigDataSharedLib;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class UserData
    {
        public long PhonebookEntryRefId
        {
            get;
            set;
        }

        public int SiteId
        {
            get;
            set;
        }

        public int PhonebookSiteId
        {
            get;
            set;
        }

        public Guid UniqueSiteId
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public string UserDescription
        {
            get;
            set;
        }

        public bool IsAuthenticated
        {
            get;
            set;
        }

        public bool IsSystemAdmin
        {
            get;
            set;
        }

        public bool HasMobileLicense
        {
            get;
            set;
        }

        /// <summary>
        /// HasMobileId is derived from this list.
        /// </summary>
        public List<string> MobileIds
        {
            get;
            set;
        }

        public Version ApplicationVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Filled by AddNumber; each entry holds one internal number and its public numbers.
        /// </summary>
        public List<UserNumberEntry> UserNumbers
        {
            get;
            set;
        }

        /// <summary>
        /// Filled by AddNumber when isGroupNumber is true, with the same shape as UserNumbers.
        /// </summary>
        public List<UserNumberEntry> GroupNumbers
        {
            get;
            set;
        }

        #region DataContract elements

        [DataMember]
        public int UserId
        {
            get;
            set;
        }

        [DataMember]
        public string Username
        {
            get;
            set;
        }

        [DataMember]
        public int ServerId
        {
            get;
            set;
        }

        [DataMember]
        public string ServerAddress
        {
            get;
            set;
        }

        [DataMember]
        public string MailAddress
        {
            get;
            set;
        }

        [DataMember]
        public string AreaCode
        {
            get;
            set;
        }

        [DataMember]
        public string CountryCode
        {
            get;
            set;
        }

        [DataMember]
        public string Plap
        {
            get;
            set;
        }

        [DataMember]
        public string IntPrefix
        {
            get;
            set;
        }

        [DataMember]
        public string LongDistPrefix
        {
            get;
            set;
        }

        [DataMember]
        public string HelpLink
        {
            get;
            set;
        }

        /// <summary>
        /// Serialized as a nested object, and UserDeviceData itself writes only DeviceAppId.
        /// </summary>
        [DataMember]
        public UserDeviceData DeviceData
        {
            get;
            set;
        }

        /// <summary>
        /// Serialized under the name "Defaults". The constructor does not set it, so it stays null
        /// until assigned.
        /// </summary>
        [DataMember(Name = "Defaults")]
        public WebAppDefaultConfig AppDefaultConfig
        {
            get;
            set;
        }

        [DataMember]
        public bool IsMobilityEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool CanChangeUserPicture
        {
            get;
            set;
        }

        [DataMember]
        public bool CanUploadUserPicture
        {
            get;
            set;
        }

        [DataMember]
        public bool IsPasswordExpired
        {
            get;
            set;
        }

        /// <summary>
        /// Computed from MobileIds on each read. The empty setter lets the data contract serializer
        /// accept the property and discards any incoming value.
        /// </summary>
        [DataMember]
        public bool HasMobileId
        {
            get
            {
                return MobileIds.Count() > 0;
            }
            set { }
        }

        #endregion

        /// <summary>
        /// Every id starts at -1, every flag at false, and every string as empty except Password,
        /// which stays null. The lists start empty.
        /// </summary>
        public UserData()
        {
            UserId = -1;
            SiteId = -1;
            ServerId = -1;
            PhonebookSiteId = -1;
            PhonebookEntryRefId = -1;
            UniqueSiteId = Guid.Empty;

            IsPasswordExpired = false;
            IsSystemAdmin = false;
            IsAuthenticated = false;
            IsMobilityEnabled = false;
            HasMobileLicense = false;
            CanChangeUserPicture = false;
            CanUploadUserPicture = false;
            
            Username = string.Empty;
            UserDescription = string.Empty;
            ServerAddress = string.Empty;
            MailAddress = string.Empty;
            AreaCode = string.Empty;
            CountryCode = string.Empty;
            Plap = string.Empty;
            IntPrefix = string.Empty;
            LongDistPrefix = string.Empty;
            HelpLink = string.Empty;

            MobileIds = new List<string>();
            DeviceData = new UserDeviceData();
            UserNumbers = new List<UserNumberEntry>();
            GroupNumbers = new List<UserNumberEntry>();
            // new Version() is 0.0, which the trace prints as MobileAppVersion until a real
            // version is assigned.
            ApplicationVersion = new Version();
        }

        /// <summary>
        /// Adds internalNumber to GroupNumbers when isGroupNumber is set and to UserNumbers
        /// otherwise; both branches follow the same steps.
        /// </summary>
        public void AddNumber(string internalNumber, string publicNumber, bool isGroupNumber)
        {
            // Holds the index of the matching entry, or -1 while the internal number has not been
            // found in the list.
            int userIndex = -1;

            if (isGroupNumber)
            {
                // The scan does not stop at a match, so it ends holding the last entry with that
                // internal number. The == comparison is ordinal and case-sensitive.
                for (int i = 0; i < GroupNumbers.Count; i++)
                {
                    if (internalNumber == GroupNumbers[i].InternalNumber)
                    {
                        userIndex = i;
                    }
                }

                // Example: if entry "200" holds ["P1"], adding ("200", "P2", true) gives ["P1",
                // "P2"], while adding ("201", "P2", true) appends a new entry "201" holding
                // ["P2"].
                if (userIndex > -1 && !string.IsNullOrEmpty(publicNumber))
                {
                    GroupNumbers[userIndex].PublicNumbers.Add(publicNumber);
                }
                else
                {
                    if (!string.IsNullOrEmpty(publicNumber))
                    {
                        GroupNumbers.Add(new UserNumberEntry(internalNumber, publicNumber));
                    }
                    else
                    {
                        // With no public number, the new entry's list stays empty.
                        GroupNumbers.Add(new UserNumberEntry(internalNumber));
                    }
                }

            }
            else
            {
                // Same steps as the group branch, applied to UserNumbers.
                for (int i = 0; i < UserNumbers.Count; i++)
                {
                    if (internalNumber == UserNumbers[i].InternalNumber)
                    {
                        userIndex = i;
                    }
                }

                if (userIndex > -1 && !string.IsNullOrEmpty(publicNumber))
                {
                    // Nothing checks for an equal public number already in the list, so adding the
                    // same pair twice lists it twice.
                    UserNumbers[userIndex].PublicNumbers.Add(publicNumber);
                }
                else
                {
                    if (!string.IsNullOrEmpty(publicNumber))
                    {
                        UserNumbers.Add(new UserNumberEntry(internalNumber, publicNumber));
                    }
                    else
                    {
                        UserNumbers.Add(new UserNumberEntry(internalNumber));
                    }
                }
            }
        }

        /// <summary>
        /// sessionId is only printed. After the scalar fields come one line per mobile id, then the
        /// numbers, each internal number followed by its public numbers indented by two spaces.
        /// </summary>
        public string GetTraceText(string sessionId)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\r\n----------------------------------------------");

            sb.AppendFormat("Username: {0}", Username).AppendLine();
            sb.AppendFormat("UserId: {0}", UserId).AppendLine();
            sb.AppendFormat("SiteId: {0}", SiteId).AppendLine();
            sb.AppendFormat("UniqueSiteId: {0}", UniqueSiteId).AppendLine();
            sb.AppendFormat("SessionId: {0}", sessionId).AppendLine();
            sb.AppendFormat("IsAuthenticated: {0}", IsAuthenticated).AppendLine();
            sb.AppendFormat("IsPasswordExpired: {0}", IsPasswordExpired).AppendLine();
            sb.AppendFormat("IsMobilityEnabled: {0}", IsMobilityEnabled).AppendLine();
            sb.AppendFormat("HasMobileLicense: {0}", HasMobileLicense).AppendLine();
            // ApplicationVersion is printed under the label MobileAppVersion.
            sb.AppendFormat("MobileAppVersion: {0}", ApplicationVersion).AppendLine();
            sb.AppendFormat("PbRefId: {0}", PhonebookEntryRefId).AppendLine();
            sb.AppendFormat("PhonebookSiteId: {0}", PhonebookSiteId).AppendLine();
            sb.AppendFormat("PhonebookEntryRefId: {0}", PhonebookEntryRefId).AppendLine();
            sb.AppendFormat("UserDescription: {0}", UserDescription).AppendLine();
            sb.AppendFormat("ServerId: {0}", ServerId).AppendLine();
            sb.AppendFormat("ServerAddress: {0}", ServerAddress).AppendLine();
            sb.AppendFormat("MailAddress: {0}", MailAddress).AppendLine();
            sb.AppendFormat("CountryCode: {0}", CountryCode).AppendLine();
            sb.AppendFormat("AreaCode: {0}", AreaCode).AppendLine();
            sb.AppendFormat("IntPrefix: {0}", IntPrefix).AppendLine();
            sb.AppendFormat("LongDistPrefix: {0}", LongDistPrefix).AppendLine();
            sb.AppendFormat("Plap: {0}", Plap).AppendLine();


            // An empty list adds no lines.
            foreach (string mobileId in MobileIds)
            {
                sb.AppendFormat("MobileId: {0}", mobileId).AppendLine();
            }

            foreach (UserNumberEntry entry in UserNumbers)
            {
                sb.AppendFormat("User Internal Number: {0}", entry.InternalNumber).AppendLine();
                foreach (string pubNumber in entry.PublicNumbers)
                {
                    sb.AppendFormat("  Public Number: {0}", pubNumber).AppendLine();
                }
            }

            // Group numbers follow the user numbers and are printed in the same shape.
            foreach (UserNumberEntry entry in GroupNumbers)
            {
                sb.AppendFormat("Group Internal Number: {0}", entry.InternalNumber).AppendLine();
                foreach (string pubNumber in entry.PublicNumbers)
                {
                    sb.AppendFormat("  Public Number: {0}", pubNumber).AppendLine();
                }
            }

            sb.AppendLine("----------------------------------------------");

            return sb.ToString();
        }
    }


}
