/*
 * Describes one user's presence (state id, away and do-not-disturb flags, picture, forwarding and
 * status text) as a data contract, with a trace method for logging. UserId is not a data member,
 * so the serialized form does not say which user it belongs to.
 */
using System.Runtime.Serialization;
using System.Text;

namespace IpPbx.WebAccess.Contract
{
	[DataContract]
	public class UserPresenceDataEntry
	{
		#region Properties

		public int UserId { get; set; }

		[DataMember] public int StateId { get; set; }

		[DataMember] public bool IsAway { get; set; }

		[DataMember] public bool IsDND { get; set; }

		[DataMember] public string PictureData { get; set; }

		[DataMember] public string PictureHash { get; set; }

		/// <summary>
		/// Serialized under the short key Fwd.
		/// </summary>
		[DataMember(Name = "Fwd")] public string Forwarding { get; set; }

		[DataMember(Name="CurrentText")] public string CurrentText { get; set; }
		#endregion

		#region Constructors

		public UserPresenceDataEntry()
		{
			// Both constructors set StateId to -1 and none takes it as an argument, so it stays -1
			// until the property is set.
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
		/// Takes only the user id, the two flags and the status text; the picture fields and
		/// Forwarding start empty.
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
		#endregion

		#region Methods

		public string GetTraceText()
		{
			var traceLine = new StringBuilder();

			traceLine.AppendLine("\r\n----------------------------------------------");
			traceLine.AppendFormat("UserId: {0}", UserId).AppendLine();
			traceLine.AppendFormat("StateId: {0}", StateId).AppendLine();
			traceLine.AppendFormat("IsAway: {0}", IsAway).AppendLine();
			traceLine.AppendFormat("IsDND: {0}", IsDND).AppendLine();
			// The full PictureData string is written into the trace, so a large picture makes the
			// trace block large.
			traceLine.AppendFormat("PictureData: {0}", PictureData).AppendLine();
			traceLine.AppendFormat("PictureHash: {0}", PictureHash).AppendLine();
			traceLine.AppendFormat("CurrentText: {0}", CurrentText).AppendLine();
			traceLine.AppendFormat("Forwarding: {0}", Forwarding).AppendLine();

			traceLine.AppendLine("----------------------------------------------");

			return traceLine.ToString();
		}

		#endregion
	}

}
