/*
 * Carries a user's session profile between server and client as a data contract, with device
 * details and the user's internal and public numbers nested inside. Only members marked DataMember
 * are serialized, so control properties such as Password, SiteId, MobileIds and both number lists
 * stay with whoever filled them. The constructor sets -1 for ids not yet known and empty strings
 * or lists elsewhere, so AddNumber and GetTraceText can work on a new object directly. AddNumber
 * groups public numbers under their internal number, and GetTraceText renders the whole state as a
 * framed multi-line block for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace IpPbx.WebAccess.Contract
{
	[DataContract]
	public class UserData
	{
		#region UserData Configuration

		[DataMember] public int UserId { get; set; }

		[DataMember] public string Username { get; set; }

		/// <summary>
		/// Not a data member, unlike ServerId, so the site id is not serialized.
		/// </summary>
		public int SiteId { get; set; }

		[DataMember] public int ServerId { get; set; }

		[DataMember] public string ServerAddress { get; set; }

		[DataMember] public string MailAddress { get; set; }

		[DataMember] public string AreaCode { get; set; }

		[DataMember] public string CountryCode { get; set; }

		[DataMember] public string Plap { get; set; }

		[DataMember] public string IntPrefix { get; set; }

		[DataMember] public string LongDistPrefix { get; set; }

		[DataMember] public string HelpLink { get; set; }

		[DataMember] public UserDeviceData DeviceData { get; set; }

		/// <summary>
		/// Serialized under the key Defaults instead of the property name.
		/// </summary>
		[DataMember(Name = "Defaults")] public WebAppDefaultConfig AppDefaultConfig { get; set; }

		[DataMember] public bool IsMobilityEnabled { get; set; }
		[DataMember] public bool CanChangeUserPicture { get; set; }
		[DataMember] public bool CanUploadUserPicture { get; set; }
		/// <summary>
		/// HasMobileId is computed from MobileIds, and its empty setter only lets the serializer
		/// accept the member. A value read back on deserialization is dropped, and MobileIds, which
		/// is not a data member, is never restored, so reading this property on a deserialized
		/// object gives false.
		/// </summary>
		[DataMember] public bool HasMobileId { get { return MobileIds != null && MobileIds.Count() > 0; } set { } }
		[DataMember] public int MaxRedialListLength { get; set; }
		[DataMember] public int MaxCallerListLength { get; set; }

		#endregion


		#region Control Properties

		public int PhonebookSiteId { get; set; }

		/// <summary>
		/// Serialized under the short key PbRefId; PhonebookSiteId next to it is not serialized.
		/// </summary>
		[DataMember(Name = "PbRefId")] public long PhonebookEntryRefId { get; set; }
		
		public Guid UniqueSiteId { get; set; }

		/// <summary>
		/// Not a data member, so the password never appears in serialized output, and GetTraceText
		/// leaves it out as well.
		/// </summary>
		public string Password { get; set; }

		public string UserDescription { get; set; }

		public bool IsAuthenticated { get; set; }

		public bool IsSystemAdmin { get; set; }

		public bool IsPasswordExpired { get; set; }

		public bool IsPasswordPolicyEnabled { get; set; }

		/// <summary>
		/// Not serialized; clients see only whether it has items, through HasMobileId.
		/// </summary>
		public List<string> MobileIds { get; set; }

		/// <summary>
		/// Filled through AddNumber, one entry per internal number with its public numbers; like
		/// GroupNumbers it is not serialized.
		/// </summary>
		public List<UserNumberEntry> UserNumbers { get; set; }

		public List<UserNumberEntry> GroupNumbers { get; set; }

		public string ApplicationVersion { get; set; }

		#endregion

		

		#region Constructors

		/// <summary>
		/// The data contract serializers do not run this constructor, so on a deserialized object
		/// the lists that are not data members (MobileIds, UserNumbers, GroupNumbers) stay null, as
		/// do the other properties it sets that are not serialized.
		/// </summary>
		public UserData()
		{
			UserId = -1;
			SiteId = -1;
			ServerId = -1;
			PhonebookSiteId = -1;
			PhonebookEntryRefId = -1;
			// Both list limits default to 20 and are serialized, so a client receives them even
			// when the server never changes them.
			MaxCallerListLength = 20;
			MaxRedialListLength = 20;

			UniqueSiteId = Guid.Empty;
			IsPasswordExpired = false;
			IsPasswordPolicyEnabled = false;
			IsSystemAdmin = false;
			IsAuthenticated = false;
			IsMobilityEnabled = false;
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
			ApplicationVersion = string.Empty;
		}
		#endregion

		#region Methods

		/// <summary>
		/// Adds a public number under an internal number in the group list or the user list. A
		/// non-empty public number is appended to the existing entry with that internal number, or
		/// starts a new entry when none matches. An empty or null public number always adds a new
		/// entry with no public numbers, even if the internal number is already listed. Example:
		/// GroupNumbers holds "200" with ["0301"]; AddNumber("200", "0302", true) leaves ["0301",
		/// "0302"] in that entry. Duplicate public numbers are not checked.
		/// </summary>
		public void AddNumber(string internalNumber, string publicNumber, bool isGroupNumber)
		{
			int numberIdx = -1;

			if (isGroupNumber)
			{
				// The loop has no break, so when the internal number occurs more than once, the
				// last matching index is used.
				for (int i = 0; i < GroupNumbers.Count; i++)
				{
					// Ordinal, case-sensitive string equality, where null matches null.
					if (internalNumber == GroupNumbers[i].InternalNumber)
					{
						numberIdx = i;
					}
				}

				if ((numberIdx > -1) && (!string.IsNullOrEmpty(publicNumber)))
				{
					GroupNumbers[numberIdx].PublicNumbers.Add(publicNumber);
				}
				else if (!string.IsNullOrEmpty(publicNumber))
				{
					GroupNumbers.Add(new UserNumberEntry(internalNumber, publicNumber));
				}
				else
				{
					GroupNumbers.Add(new UserNumberEntry(internalNumber));
				}
			}
			else
			{
				// Same matching as the group branch: the last entry with the same internal number
				// wins.
				for (int i = 0; i < UserNumbers.Count; i++)
				{
					if (internalNumber == UserNumbers[i].InternalNumber)
					{
						numberIdx = i;
					}
				}

				if ((numberIdx > -1) && (!string.IsNullOrEmpty(publicNumber)))
				{
					UserNumbers[numberIdx].PublicNumbers.Add(publicNumber);
				}
				else if (!string.IsNullOrEmpty(publicNumber))
				{
					UserNumbers.Add(new UserNumberEntry(internalNumber, publicNumber));
				}
				else
				{
					UserNumbers.Add(new UserNumberEntry(internalNumber));
				}
			}
		}

		/// <summary>
		/// The session id is passed in because the object does not hold one. The block starts with
		/// a line break and is framed by dashed lines, so it stands apart in a log. Iterating the
		/// lists requires MobileIds, UserNumbers and GroupNumbers to be non-null.
		/// </summary>
		public string GetTraceText(string sessionId)
		{
			var traceLine = new StringBuilder();

			traceLine.AppendLine("\r\n----------------------------------------------");
			traceLine.AppendFormat("Username: {0}", Username).AppendLine();
			traceLine.AppendFormat("UserId: {0}", UserId).AppendLine();
			traceLine.AppendFormat("SiteId: {0}", SiteId).AppendLine();
			traceLine.AppendFormat("UniqueSiteId: {0}", UniqueSiteId).AppendLine();
			traceLine.AppendFormat("SessionId: {0}", sessionId).AppendLine();

			traceLine.AppendFormat("IsAuthenticated: {0}", IsAuthenticated).AppendLine();
			traceLine.AppendFormat("IsPasswordExpired: {0}", IsPasswordExpired).AppendLine();
			traceLine.AppendFormat("IsPasswordPolicyEnabled: {0}", IsPasswordPolicyEnabled).AppendLine();
			traceLine.AppendFormat("IsMobilityEnabled: {0}", IsMobilityEnabled).AppendLine();
			// ApplicationVersion is printed under the label MobileAppVersion.
			traceLine.AppendFormat("MobileAppVersion: {0}", ApplicationVersion).AppendLine();

			// PhonebookEntryRefId is printed twice, under its serialized key and under its
			// property name.
			traceLine.AppendFormat("PbRefId: {0}", PhonebookEntryRefId).AppendLine();
			traceLine.AppendFormat("PhonebookSiteId: {0}", PhonebookSiteId).AppendLine();
			traceLine.AppendFormat("PhonebookEntryRefId: {0}", PhonebookEntryRefId).AppendLine();
			traceLine.AppendFormat("UserDescription: {0}", UserDescription).AppendLine();
			
			traceLine.AppendFormat("ServerId: {0}", ServerId).AppendLine();
			traceLine.AppendFormat("ServerAddress: {0}", ServerAddress).AppendLine();
			traceLine.AppendFormat("MailAddress: {0}", MailAddress).AppendLine();

			traceLine.AppendFormat("CountryCode: {0}", CountryCode).AppendLine();
			traceLine.AppendFormat("AreaCode: {0}", AreaCode).AppendLine();
			traceLine.AppendFormat("IntPrefix: {0}", IntPrefix).AppendLine();
			traceLine.AppendFormat("LongDistPrefix: {0}", LongDistPrefix).AppendLine();
			traceLine.AppendFormat("Plap: {0}", Plap).AppendLine();

			foreach (var mobileId in MobileIds)
			{
				traceLine.AppendFormat("MobileId: {0}", mobileId).AppendLine();
			}

			foreach (var userNumberEntry in UserNumbers)
			{
				traceLine.AppendFormat("User Internal Number: {0}", userNumberEntry.InternalNumber).AppendLine();
				foreach (var publicNumber in userNumberEntry.PublicNumbers)
				{
					// The two leading spaces indent each public number under its internal number.
					traceLine.AppendFormat("  Public Number: {0}", publicNumber).AppendLine();
				}
			}

			foreach (var groupNumberEntry in GroupNumbers)
			{
				traceLine.AppendFormat("Group Internal Number: {0}", groupNumberEntry.InternalNumber).AppendLine();
				foreach (var publicNumber in groupNumberEntry.PublicNumbers)
				{
					traceLine.AppendFormat("  Public Number: {0}", publicNumber).AppendLine();
				}
			}

			traceLine.AppendLine("----------------------------------------------");

			return traceLine.ToString();
		}

		#endregion
	}

	/// <summary>
	/// Device details for the user's session; HostAddress, HostName and HostAgent are not data
	/// members, so they stay with whoever filled them.
	/// </summary>
	[DataContract]
	public class UserDeviceData
	{
		[DataMember] public string Name { get; set; }

		[DataMember] public string OperatingSystem { get; set; }

		[DataMember] public string OperatingSystemVersion { get; set; }

		public string HostAddress { get; set; }

		public string HostName { get; set; }

		public string HostAgent { get; set; }

		[DataMember] public string Language { get; set; }

		[DataMember] public string DeviceAppId { get; set; }

		/// <summary>
		/// Defaults to 0 in the constructor and is serialized as a plain integer.
		/// </summary>
		[DataMember] public int TimeZoneOffset { get; set; }

		#region Constructor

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
		#endregion

		#region Methods

		/// <summary>
		/// The username and user id are passed in because this class does not hold them, so a
		/// device trace can be matched to its user.
		/// </summary>
		public string GetTraceText(string username, int userId)
		{
			var traceLine = new StringBuilder();

			traceLine.AppendLine("\r\n----------------------------------------------");
			traceLine.AppendFormat("Username: {0}", username).AppendLine();
			traceLine.AppendFormat("UserID: {0}", userId).AppendLine();

			traceLine.AppendFormat("Device Name: {0}", Name).AppendLine();
			traceLine.AppendFormat("OS Name: {0}", OperatingSystem).AppendLine();
			traceLine.AppendFormat("OS Version: {0}", OperatingSystemVersion).AppendLine();
			traceLine.AppendFormat("HostAddress: {0}", HostAddress).AppendLine();
			traceLine.AppendFormat("HostName: {0}", HostName).AppendLine();
			traceLine.AppendFormat("HostAgent: {0}", HostAgent).AppendLine();
			traceLine.AppendFormat("Language: {0}", Language).AppendLine();
			traceLine.AppendFormat("TimeZoneOffset: {0}", TimeZoneOffset).AppendLine();
			traceLine.AppendFormat("DeviceAppId: {0}", DeviceAppId).AppendLine();

			traceLine.AppendLine("----------------------------------------------");

			return traceLine.ToString();
		}

		#endregion
	}

	/// <summary>
	/// Serialized with the short keys INum and PNums; every constructor starts PublicNumbers as a
	/// new list.
	/// </summary>
	[DataContract]
	public class UserNumberEntry
	{
		[DataMember(Name="INum")] public string InternalNumber { get; set; }

		[DataMember(Name = "PNums")] public List<string> PublicNumbers { get; set; }

		#region Constructor

		public UserNumberEntry()
		{
			InternalNumber = string.Empty;
			PublicNumbers = new List<string>();
		}

		public UserNumberEntry(string internalNumber)
		{
			InternalNumber = internalNumber;
			PublicNumbers = new List<string>();
		}

		/// <summary>
		/// Stores the given public number as the first item without checking it; AddNumber calls
		/// this overload only with a non-empty public number.
		/// </summary>
		public UserNumberEntry(string internalNumber, string publicNumber)
		{
			InternalNumber = internalNumber;
			PublicNumbers = new List<string>();
			PublicNumbers.Add(publicNumber);
		}
		#endregion
	}

}
