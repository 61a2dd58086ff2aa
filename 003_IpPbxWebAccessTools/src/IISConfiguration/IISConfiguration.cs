/*
 * Plain data types that describe IIS web sites, virtual directories, binding protocols and server
 * versions; the management class in the same assembly builds them and fills them in from metabase
 * entries.
 */
using System;

namespace IpPbx.WebAccess.Tools.IISConfiguration
{
    public class WebSiteEntry
    {
        public string Comment { get; set; }
        public string IISPath { get; set; }
        public string SiteName { get; set; }

        public int SiteId { get; set; }
    }

    public class VirtualDirectory
    {

        /// <summary>
        /// The shorter constructors chain to the full one, giving an empty application pool and no
        /// parent.
        /// </summary>
        public VirtualDirectory(string name, string path)
            : this(name, path, String.Empty, null) { }

        public VirtualDirectory(string name, string path, string appPool)
            : this(name, path, appPool, null) { }

        public VirtualDirectory(string name, string path, string appPool, VirtualDirectory parentDirectory)
        {
            Name = name;
            Path = path;
            ApplicationPool = appPool;
            ParentDirectory = parentDirectory;
        }

        public bool IsRootDirectory
        {
            // Matches "ROOT", "Root" or "root" alike; a null Name throws here.
            get { return Name.Equals("ROOT", StringComparison.OrdinalIgnoreCase); }
        }

        public string WebsiteName { get; internal set; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string ApplicationPool { get; private set; }
        public VirtualDirectory ParentDirectory { get; internal set; }
    }



    public enum ProtocolType
    {
        Http = 0,
        Https = 1
    }

    public enum WebServerType
    {
        /// <summary>
        /// Each version member equals the IIS major version number, so a version read from the
        /// server can be cast straight to this type.
        /// </summary>
        Unknown = 1,
        IIS5 = 5,
        IIS6 = 6,
        IIS7 = 7
    }
}
