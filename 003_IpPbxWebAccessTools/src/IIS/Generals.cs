/*
 * Enums for the binding protocol and the detected IIS major version.
 */
using System.DirectoryServices;

namespace IpPbx.WebAccess.Tools.IIS
{
    public enum ProtocolType
    {
        Http,
        Https
    }
	public enum WebServerType
	{
        Unknown = 1,
		/// <summary>
		/// Values equal the IIS major version number they are cast from.
		/// </summary>
		IIS5 = 5,
		IIS6 = 6,
        IIS7 = 7
	}
}
