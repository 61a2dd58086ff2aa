using System;

namespace IpPbx.WebAccess.Tools.IIS
{
    /// <summary>
    /// A plain description of an IIS virtual directory; Path is a file system path for a found
    /// directory and a metabase path for a parent built by CreateVirtualDirectoryFromEntry.
    /// </summary>
    public class VirtualDirectory
    {
        public VirtualDirectory(string name, string path) : this(name, path, string.Empty, null) { }

        public VirtualDirectory(string name, string path, string appPool) : this(name, path, appPool, null) { }

        public VirtualDirectory(string name, string path, string appPool, VirtualDirectory parentDirectory)
        {
            this.Name = name;
            this.Path = path;
            this.ApplicationPool = appPool;
            this.ParentDirectory = parentDirectory;
        }

        /// <summary>
        /// Throws when Name is null. RegisterAspNetVersion uses this on the parent to decide
        /// whether the site can be searched directly.
        /// </summary>
        public bool IsRootDirectory
        {
            get { return this.Name.Equals("ROOT", StringComparison.OrdinalIgnoreCase);}
        }

        /// <summary>
        /// Only set inside this assembly; FindVirtualDirectory and the create methods fill it from
        /// the site's ServerComment.
        /// </summary>
        public string WebsiteName { get; internal set; }

        /// <summary>
        /// The name of this directory.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// The file system path this virtual directory points to.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; private set; }

        /// <summary>
        /// If this virtual directory is an IIS application, this is the application pool.
        /// </summary>
        /// <value>The application pool.</value>
        public string ApplicationPool { get; private set; }

        /// <summary>
        /// The parent virtual directory.
        /// </summary>
        /// <value>The parent directory.</value>
        public VirtualDirectory ParentDirectory { get; internal set; }
    }
}
