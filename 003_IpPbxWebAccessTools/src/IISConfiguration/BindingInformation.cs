/*
 * Holds one IIS site binding (protocol, IP address, port, host name) and builds the list of URLs
 * where the site can be reached. Both public constructors set the properties and then call
 * SetBindingURLs, which reads them, so the properties must be set first. A binding string is split
 * on colons in IP:port:host order.
 */
using System.Collections.Generic;
using IpPbx.WebAccess.Tools.Common;

namespace IpPbx.WebAccess.Tools.IISConfiguration
{
   public class BindingInformation
   {
      private BindingInformation()
      {
      }

      public BindingInformation(ProtocolType protocol, string bindingString)
      {
         this.ProtocolType = protocol;

         // The string needs at least two colons, or indexing binding[2] throws. An empty IP part,
         // as in ":8080:", becomes the wildcard "*".
         var binding = bindingString.Split(':');

         this.IPAdresse = string.IsNullOrEmpty(binding[0]) ? "*" : binding[0];
         this.Port = binding[1];
         this.Domain = binding[2];

         SetBindingURLs();
      }

      public BindingInformation(ProtocolType protocol, string domain, string ipAdresse, string port)
      {
         this.ProtocolType = protocol;
         this.Domain = domain;
         this.IPAdresse = ipAdresse;
         this.Port = port;

         SetBindingURLs();
      }

      public ProtocolType ProtocolType { get; private set; }

      public string Domain { get; private set; }

      public string IPAdresse { get; private set; }

      public string Port { get; private set; }

      public List<string> URLs { get; private set; }

      public override string ToString()
      {
         string formatedString = "Protocol:{0}, Domain:{1}, IP-Address:{2}, Port:{3}";
         return string.Format(formatedString, this.ProtocolType.ToString(), this.Domain, this.IPAdresse, this.Port);
      }

      private void SetBindingURLs()
      {
         var bindingURL = string.Empty;
         var port = string.Empty;

         this.URLs = new List<string>();

         if (!string.IsNullOrEmpty(this.Port) && this.Port != "80" && this.Port != "443")
         {
            port = string.Format(":{0}", this.Port);
         }

         if (!string.IsNullOrEmpty(Domain))
         {
            bindingURL = string.Format("{0}://", this.ProtocolType.ToString());
            bindingURL = string.Concat(bindingURL, this.Domain, port);
            bindingURL = bindingURL.ToLowerInvariant();
            this.URLs.Add(bindingURL);
         }

         if (!string.IsNullOrEmpty(this.IPAdresse) && this.IPAdresse != "*")
         {
            bindingURL = string.Format("{0}://", this.ProtocolType.ToString());
            bindingURL = string.Concat(bindingURL, this.IPAdresse, port);
            bindingURL = bindingURL.ToLowerInvariant();
            this.URLs.Add(bindingURL);
         }

         // Only when there is no host name and no specific IP does it fall back to the machine
         // name and, if one can be derived, the fully qualified domain name. Example: no host, IP
         // "*" and port 8080 add the machine-name URL with :8080, then the FQDN URL.
         if (string.IsNullOrEmpty(this.Domain))
         {
            if (string.IsNullOrEmpty(this.IPAdresse) || this.IPAdresse == "*")
            {
               bindingURL = string.Format("{0}://", this.ProtocolType.ToString());
               bindingURL = string.Concat(bindingURL, System.Environment.MachineName, port);
               bindingURL = bindingURL.ToLowerInvariant();
               this.URLs.Add(bindingURL);


               var domainName = Utilities.GetFullyQualifiedDomainName();
               if (!string.IsNullOrEmpty(domainName))
               {
                  bindingURL = string.Format("{0}://", this.ProtocolType.ToString());
                  bindingURL = string.Concat(bindingURL, domainName, port);
                  bindingURL = bindingURL.ToLowerInvariant();
                  this.URLs.Add(bindingURL);
               }
            }
         }
      }
   }

}
