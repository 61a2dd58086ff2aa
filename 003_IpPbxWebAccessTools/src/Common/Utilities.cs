/*
 * Derives the local machine's fully qualified name from the host and domain names that the IP
 * stack reports.
 */
using System.Net.NetworkInformation;

namespace IpPbx.WebAccess.Tools.Common
{
   public class Utilities
   {
      public static string GetFullyQualifiedDomainName()
      {
         var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
         if (ipGlobalProperties.HostName == ipGlobalProperties.DomainName)
         {
            return null;
         }
         // An empty domain name is contained in every host name, so in that case the bare host
         // name is returned.
         if (ipGlobalProperties.HostName.Contains(ipGlobalProperties.DomainName))
         {
            return ipGlobalProperties.HostName;
         }
         // Example: host srv and domain corp.local give srv.corp.local.
         return string.Format("{0}.{1}", ipGlobalProperties.HostName, ipGlobalProperties.DomainName);
      }
   }
}
