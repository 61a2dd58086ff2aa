/*
 * Describes the device a user connects from and formats it for tracing. Only DeviceAppId is a data
 * member, so it is the one property that appears in serialized output. The other properties are
 * still printed by GetTraceText.
 */
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [DataContract]
    public class UserDeviceData
    {
        public string Name
        {
            get;
            set;
        }

        public string OperatingSystem
        {
            get;
            set;
        }

        public string OperatingSystemVersion
        {
            get;
            set;
        }

        public string HostAddress
        {
            get;
            set;
        }

        public string HostName
        {
            get;
            set;
        }

        public string HostAgent
        {
            get;
            set;
        }

        public string Language
        {
            get;
            set;
        }

        public int TimeZoneOffset
        {
            get;
            set;
        }

        [DataMember]
        public string DeviceAppId
        {
            get;
            set;
        }

        /// <summary>
        /// Every string starts empty and TimeZoneOffset starts at 0, so a fresh instance has no
        /// null fields.
        /// </summary>
        public UserDeviceData()
        {
            Name = string.Empty;
            OperatingSystem = string.Empty;
            OperatingSystemVersion = string.Empty;
            HostAddress = string.Empty;
            HostName = string.Empty;
            HostAgent = string.Empty;
            Language = string.Empty;
            DeviceAppId = string.Empty;
            TimeZoneOffset = 0;
        }

        /// <summary>
        /// The caller supplies username and userId because the device record holds neither. The
        /// block opens with a CR-LF so it starts on its own line after whatever the log has already
        /// written. It is framed by dashed lines, with each field on its own line as "Label:
        /// value".
        /// </summary>
        public string GetTraceText(string username, int userId)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("\r\n----------------------------------------------");

            sb.AppendFormat("Username: {0}", username).AppendLine();
            sb.AppendFormat("UserID: {0}", userId).AppendLine();
            sb.AppendFormat("Device Name: {0}", Name).AppendLine();
            sb.AppendFormat("OS Name: {0}", OperatingSystem).AppendLine();
            sb.AppendFormat("OS Version: {0}", OperatingSystemVersion).AppendLine();
            sb.AppendFormat("HostAddress: {0}", HostAddress).AppendLine();
            sb.AppendFormat("HostName: {0}", HostName).AppendLine();
            sb.AppendFormat("HostAgent: {0}", HostAgent).AppendLine();
            sb.AppendFormat("Language: {0}", Language).AppendLine();
            sb.AppendFormat("TimeZoneOffset: {0}", TimeZoneOffset).AppendLine();
            // AppendFormat returns the same builder, so the chained AppendLine ends the line it
            // has just written.
            sb.AppendFormat("DeviceAppId: {0}", DeviceAppId).AppendLine();

            sb.AppendLine("----------------------------------------------");

            return sb.ToString();
        }
    }
}
