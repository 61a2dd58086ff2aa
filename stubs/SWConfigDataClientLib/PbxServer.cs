// Stand-in for the vendor's PBX client library and the PBX server behind it: the server. It runs in
// the caller's process and keeps its whole state in one XML data file, named by the environment
// variable PBX_DATA_FILE (when unset: pbx-data.xml in the application's base directory). Every
// request reads the file; a request that changes the state writes it back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using SWConfigDataSharedLib.Exceptions;

namespace SWConfigDataClientLib
{
    internal static class PbxServer
    {
        private static readonly object Sync = new object();

        internal static string DataFile
        {
            get
            {
                var file = Environment.GetEnvironmentVariable("PBX_DATA_FILE");
                return string.IsNullOrEmpty(file) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx-data.xml") : file;
            }
        }

        /// <summary>Runs one request on the server's state; a changing request saves it afterwards.</summary>
        internal static T Run<T>(bool changes, Func<XElement, T> request)
        {
            lock (Sync)
            {
                var document = XDocument.Load(DataFile);
                var result = request(document.Root);
                if (changes)
                {
                    document.Save(DataFile);
                }
                return result;
            }
        }

        internal static void Run(bool changes, Action<XElement> request)
        {
            Run<object>(changes, pbx => { request(pbx); return null; });
        }

        /// <summary>The server runs on this machine only: any other address is unreachable.</summary>
        internal static void CheckAddress(string address)
        {
            var host = (address ?? string.Empty).Trim();
            if (!host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && host != "127.0.0.1" &&
                !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                !host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                throw new SocketException((int)SocketError.HostUnreachable);
            }
        }

        internal static XElement User(XElement pbx, int userId)
        {
            var user = pbx.Element("users").Elements("user").FirstOrDefault(u => (int)u.Attribute("UserID") == userId);
            if (user == null)
            {
                throw new UserDbException("No user with the id " + userId);
            }
            return user;
        }

        internal static XElement User(XElement pbx, string name)
        {
            var user = pbx.Element("users").Elements("user").FirstOrDefault(u => (string)u.Attribute("Name") == name);
            if (user == null)
            {
                throw new UserDbException("No user named '" + name + "'");
            }
            return user;
        }

        internal static XElement LocalSite(XElement pbx)
        {
            return pbx.Element("sites").Elements("site").First(s => (bool)s.Attribute("IsLocalSite"));
        }

        /// <summary>Marks a phonebook record as changed: it gets the server's next time stamp.</summary>
        internal static void Touch(XElement pbx, XElement record)
        {
            var timeStamp = (long)pbx.Attribute("TimeStamp") + 1;
            pbx.SetAttributeValue("TimeStamp", timeStamp);
            record.SetAttributeValue("TimeStamp", timeStamp);
        }
    }
}
