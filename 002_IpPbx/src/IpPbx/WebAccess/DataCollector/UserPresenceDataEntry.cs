/*
 * Carries one user's presence: state id, away and do-not-disturb flags, picture data and hash,
 * forwarding and current text. UserId is not a data member, so it shows up only in the trace text,
 * and Forwarding is serialized as "Fwd".
 */
using System.Text;
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class UserPresenceDataEntry
    {
        public int UserId
        {
            get;
            set;
        }

        /// <summary>
        /// Both constructors set this to -1, and nothing in this class derives it from IsAway or
        /// IsDND.
        /// </summary>
        [DataMember]
        public int StateId { get; set; }

        [DataMember]
        public bool IsAway
        {
            get;
            set;
        }

        [DataMember]
        public bool IsDND
        {
            get;
            set;
        }

        [DataMember]
        public string PictureData
        {
            get;
            set;
        }

        [DataMember]
        public string PictureHash
        {
            get;
            set;
        }

        [DataMember(Name="Fwd")]
        public string Forwarding
        {
            get;
            set;
        }

        [DataMember(Name = "CurrentText")]
        public string CurrentText
        {
            get;
            set;
        }

        /// <summary>
        /// Strings start empty rather than null, so the serialized form carries empty values until
        /// they are filled in.
        /// </summary>
        public UserPresenceDataEntry()
        {
            StateId = -1;
            UserId = -1;
            IsAway = false;
            IsDND = false;
            PictureData = string.Empty;
            PictureHash = string.Empty;
            CurrentText = string.Empty;
            Forwarding = string.Empty;
        }

        /// <summary>
        /// PictureData, PictureHash and Forwarding start empty and StateId stays -1. CurrentText is
        /// stored as given, null included.
        /// </summary>
        public UserPresenceDataEntry(int userId, bool isAway, bool isDnd, string currentText)
        {
            StateId = -1;
            UserId = userId;
            IsAway = isAway;
            IsDND = isDnd;
            PictureData = string.Empty;
            PictureHash = string.Empty;
            CurrentText = currentText;
            Forwarding = string.Empty;
        }

        /// <summary>
        /// Lists every property, UserId included, one "Label: value" line each between dashed
        /// lines. PictureData is printed in full, so a large picture makes a long trace.
        /// </summary>
        public string GetTraceText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\r\n----------------------------------------------");
            sb.AppendFormat("UserId: {0}", UserId).AppendLine();
            sb.AppendFormat("StateId: {0}", StateId).AppendLine();
            sb.AppendFormat("IsAway: {0}", IsAway).AppendLine();
            sb.AppendFormat("IsDND: {0}", IsDND).AppendLine();
            sb.AppendFormat("PictureData: {0}", PictureData).AppendLine();
            sb.AppendFormat("PictureHash: {0}", PictureHash).AppendLine();
            sb.AppendFormat("CurrentText: {0}", CurrentText).AppendLine();
            sb.AppendFormat("Forwarding: {0}", Forwarding).AppendLine();
            sb.AppendLine("----------------------------------------------");

            return sb.ToString();
        }
    }
}
