using System;
using System.Collections.Generic;
using IpPbx.WebAccess.Tools.Common;

namespace IpPbx.WebAccess.Tools.IIS
{
    /// <summary>
    /// Holds binding relevant information.
    /// </summary>
    public class BindingInformation
    {
        private BindingInformation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BindingInformation"/> class.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <param name="bindingString">The binding string. AdIp:Port:Domain e.g
        /// 10.1.1.1:80:
        /// :80:www.site.example
        /// Any of these params can be empty</param>
        public BindingInformation(ProtocolType protocol, string bindingString)
        {
            this.ProtocolType = protocol;

            // Assumes at least two colons; a binding with fewer parts throws
            // IndexOutOfRangeException. An empty IP means all addresses and is stored as "*".
            var bindingParams = bindingString.Split(':');
            this.IPAdresse = string.IsNullOrEmpty(bindingParams[0]) ? "*" : bindingParams[0];
            this.Port = bindingParams[1];
            this.Domain = bindingParams[2];

            this.SetBindingURLs();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BindingInformation"/> class.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="ipAdresse">The ip adresse.</param>
        /// <param name="port">The port.</param>
        public BindingInformation(ProtocolType protocol, string domain, string ipAdresse, string port)
        {
            this.ProtocolType = protocol;
            this.Domain = domain;
            this.IPAdresse = ipAdresse;
            this.Port = port;

            this.SetBindingURLs();
        }

        /// <summary>
        /// Gets the type of the protocol: http or https.
        /// </summary>
        /// <value>The type of the protocol.</value>
        public ProtocolType ProtocolType { get; private set; }
        /// <summary>
        /// Gets the domain.
        /// </summary>
        /// <value>The domain.</value>
        public string Domain { get; private set; }
        /// <summary>
        /// Gets the ip adresse: 127.20.1.2
        /// </summary>
        /// <value>The ip adresse.</value>
        public string IPAdresse { get; private set; }
        /// <summary>
        /// Gets the port: 80, 443
        /// </summary>
        /// <value>The port.</value>
        public string Port { get; private set; }

        /// <summary>
        /// Gets the URLs for this binding.
        /// </summary>
        public List<string> URLs { get; private set; }

        public override string ToString()
        {
            string output = "Protocol:{0}, Domain:{1}, IP-Address:{2}, Port:{3}";
            return string.Format(output, this.ProtocolType .ToString(), this.Domain, this.IPAdresse, this.Port);
        }

        /// <summary>
        /// Builds one URL for the host name and one for a specific IP; with neither, it uses the
        /// machine name and, if there is one, the fully qualified name. 80 and 443 are left out of
        /// the URL whatever the protocol, so https on port 80 has no port.
        /// </summary>
        private void SetBindingURLs()
        {
            string result = string.Empty;
            string port = string.Empty;

            this.URLs = new List<string>();

            // protocol handling
            if(!string.IsNullOrEmpty(this.Port) && this.Port != "80" && this.Port != "443")
            {                
                port = ":" + this.Port;
            }

            if (!string.IsNullOrEmpty(this.Domain))
            {
                result = this.ProtocolType.ToString() + @"://";
                result += Domain + port;
                result = result.ToLowerInvariant();

                this.URLs.Add(result);
            }
            if (!string.IsNullOrEmpty(this.IPAdresse) && this.IPAdresse != "*")
            {
                result = this.ProtocolType.ToString() + @"://";
                result += IPAdresse + port;
                result = result.ToLowerInvariant();

                this.URLs.Add(result);
            }
            if(string.IsNullOrEmpty(this.Domain))
            {
                if (string.IsNullOrEmpty(IPAdresse) || this.IPAdresse == "*")
                {
                    // add machine name
                    result = this.ProtocolType.ToString() + @"://";
                    result += Environment.MachineName + port;
                    result = result.ToLowerInvariant();

                    this.URLs.Add(result);

                    // add fqdn if possible
                    var domainName = IpPbxUtilities.GetFullyQualifiedDomainName();
                    if (!string.IsNullOrEmpty(domainName))
                    {
                        result = this.ProtocolType.ToString() + @"://";
                        result += domainName + port;
                        result = result.ToLowerInvariant();

                        this.URLs.Add(result);
                    }
                }
            }
        }
    }
}
