namespace IpPbx.WebAccess.Contract
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the login data for the authentication service
    /// </summary>
    [DataContract]
    public class LoginData
    {
        /// <summary>
        /// PBX account
        /// </summary>
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Hashed password
        /// </summary>
        [DataMember]
        public string HashedPassword { get; set; }

        /// <summary>
        /// ServerID for LDAP
        /// </summary>
        [DataMember]
        public int ServerId { get; set; }

        /// <summary>
        /// Current Application Version. Format xx.xx like 20.2
        /// </summary>
        [DataMember]
        public string AppVersion { get; set; }


        /// <summary>
        /// No parameterless constructor; the serializer does not run constructors, so deserialized
        /// values come only from the payload.
        /// </summary>
        public LoginData(string username, string hashedPassword, int serverId, string appVersion)
        {
            this.Username = username;
            this.HashedPassword = hashedPassword;
            this.ServerId = serverId;
            this.AppVersion = appVersion;
        }
    }
}
