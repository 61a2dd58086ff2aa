/*
 * Defines the server list as a serializable collection of IpPbxServerEntry items, each carrying a
 * name, a member number and a data collector version.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.Contract
{
	[CollectionDataContract]
	public class IpPbxServer : Collection<IpPbxServerEntry>
	{
		#region Constructor
		public IpPbxServer() { }
		#endregion

	}

	[DataContract]
	public class IpPbxServerEntry
	{
		#region Properties
		/// <summary>
		/// Address has no DataMember attribute, so it is left out of the serialized form; a
		/// deserialized entry has a null Address, because the data contract serializers do not run
		/// constructors.
		/// </summary>
		public string Address {get; set;}

		[DataMember] public string Name {get; set;}

		[DataMember] public string MemNumber {get; set;}
		
		[DataMember] public string DataCollectorVersion { get; set; }

		#endregion

		#region Constructors

		public IpPbxServerEntry(string name, string serverAddress, string memNumber, string dataCollectorVersion)
		{
			Name = name;
			Address = serverAddress;
			MemNumber = memNumber;
			DataCollectorVersion = dataCollectorVersion;
		}
		#endregion
	}
}
