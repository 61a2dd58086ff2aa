using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.IO;

namespace IpPbx.WebAccess.Tools.IIS
{
    /// <summary>
    /// Provides Access to the IIS
    /// </summary>
    public class IISManagementServices
    {
        /// <summary>
        /// Gets the given domain. Domain name might be the name of the Computer or a host name
        /// </summary>
        /// <value>The domain.</value>
        public string Domain { get; private set; }

        public WebServerType WebServerType { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IISManagementServices"/> class.
        /// </summary>
        public IISManagementServices() : this("localhost") { }

        /// <summary>
        /// Initializes a new instance of the <see cref="IISManagementServices"/> class.
        /// </summary>
        /// <param name="domain">The domain.</param>
        public IISManagementServices(string domain)
        {
            this.Domain = domain;
            // The server type is read once here; CreateAppPool reads it again from the metabase
            // instead of using this property.
            this.WebServerType = GetIISServerType(domain);
        }

        /// <summary>
        /// Returns Unknown whenever the INFO node cannot be read or has no integer version, so a
        /// missing IIS or a remote access failure never throws from the constructor.
        /// </summary>
        private static WebServerType GetIISServerType(string domainName)
        {
            var result = WebServerType.Unknown;
            string metabasePath = "IIS://" + domainName + "/W3SVC/INFO";

            DirectoryEntry entry = null;
            try
            {
                entry = new DirectoryEntry(metabasePath);
                var version = (int)entry.Properties["MajorIISVersionNumber"].Value;

                // The major version number maps straight onto the enum values 5 and 6; version 7
                // and any higher version such as 8 map to IIS7.
                result = version >= 7 ? WebServerType.IIS7 : (WebServerType)version;
            }
            catch (Exception)
            {
            }

            return result;        
        }

        /// <summary>
        /// Builds the plain VirtualDirectory description from a metabase entry, including the
        /// owning site's friendly name and a parent that carries only name and metabase path.
        /// </summary>
        private VirtualDirectory CreateVirtualDirectoryFromEntry(DirectoryEntry virtualDirectoryEntry)
        {
            string directoryPath = virtualDirectoryEntry.Properties["Path"][0] as string;
            // Throws if AppPoolId is not set on the entry, so this is only safe for entries that
            // carry an application pool id.
            string appPoolName = virtualDirectoryEntry.Properties["AppPoolId"].Value.ToString();
            DirectoryEntry webSiteEntry = virtualDirectoryEntry.FindWebSite();
            string webSiteName = webSiteEntry.Properties["ServerComment"].Value as string;
            
            VirtualDirectory virtualDirectory = new VirtualDirectory(virtualDirectoryEntry.Name, directoryPath, appPoolName);
            virtualDirectory.WebsiteName = webSiteName;
            
            if(virtualDirectoryEntry.Parent != null)
            {
                string parentName = virtualDirectoryEntry.Parent.Name;
                string parentPath = virtualDirectoryEntry.Parent.Path;
                VirtualDirectory parent = new VirtualDirectory(parentName, parentPath);
                virtualDirectory.ParentDirectory = parent;
            }

            return virtualDirectory;
        }

        private DirectoryEntry GetDirectoryEntry(string metabasePath)
        {
            DirectoryEntry result = null;
            try
            {
                result = new DirectoryEntry(metabasePath);
            }
            catch
            {
                // The original exception is dropped; callers only see this generic message.
                throw new Exception("IIS Node could not be accessed.");
            }
            return result;
        }

        private DirectoryEntry FindWebSite(string webSiteName)
        {
            string iisPath = string.Format("IIS://{0}/W3SVC", this.Domain);
            using (DirectoryEntry w3svc = new DirectoryEntry(iisPath))
            {
                foreach (DirectoryEntry child in w3svc.Children)
                {
                    // Value.Equals throws when a site has no ServerComment, and the match is case
                    // sensitive, unlike GetWebSiteId which compares ignoring case.
                    if (child.SchemaClassName == "IIsWebServer" && child.Properties["ServerComment"].Value.Equals(webSiteName))
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ROOT virtual directory of the named site; throws when no site with that
        /// ServerComment exists.
        /// </summary>
        private DirectoryEntry GetDirectoryEntryOfTheWebSite(string webSiteName)
        {
            // Create the Full Text Query for the rest of the Metabase Path -> /Root
            int webId = GetWebSiteId(webSiteName);
            if (webId == -1)
            {
                throw new Exception("No Webseite");
            }

            string format = @"IIS://{0}/W3SVC/{1}/ROOT";

            string rootPath = string.Format(format, Domain, webId);

            DirectoryEntry root = GetDirectoryEntry(rootPath);

            return root;
        }

        /// <summary>
        /// Replaces an existing web directory of the same name with a new virtual directory, so the
        /// new entry always starts with fresh properties.
        /// </summary>
        private DirectoryEntry CreateVirtualDirectory(DirectoryEntry parentEntry, string virtualDirectoryName, string physicalPath)
        {
            var existingEntry = FindVirtualDirectoryEntry(parentEntry, virtualDirectoryName, true);
            // Only web directories are removed first; an existing virtual directory with that name
            // makes Children.Add below fail.
            if (existingEntry != null && existingEntry.IsWebDirectory())
            {
                parentEntry.Children.Remove(existingEntry);
                parentEntry.CommitChanges();
            }

            DirectoryEntry newDir = null;
            try
            {
                newDir = parentEntry.Children.Add(virtualDirectoryName, "IISWebVirtualDir");
            }
            catch (Exception ex)
            {
                throw new Exception("Virtual Directory could not be created.", ex);
            }

            // The parent must be committed before the new child, otherwise the child does not
            // exist in the metabase yet.
            parentEntry.CommitChanges();
            newDir.CommitChanges();

            PropertyCollection properties = newDir.Properties;

            try
            {
                // GetFullPath turns a relative path into an absolute one against the current
                // working directory.
                properties["Path"].Value = Path.GetFullPath(physicalPath);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid Path is provided " + ex.Message);
            }

            newDir.Properties["AccessScript"][0] = true;
            newDir.Properties["AppFriendlyName"].Value = virtualDirectoryName;
            newDir.Properties["AspEnableParentPaths"][0] = true;
            newDir.CommitChanges();

            return newDir;
        }

        /// <summary>
        /// The parent and the child are both searched without web directories.
        /// </summary>
        private DirectoryEntry FindSubVirtualDirectoryEntry(string webSiteName, string parentDirectoryName, string subDirectoryEntryName, bool shouldIncludeWebDirectories)
        {
            DirectoryEntry parent = FindVirtualDirectoryEntry(webSiteName, parentDirectoryName, false);
            var result = FindVirtualDirectoryEntry(parent, subDirectoryEntryName, false);
            return result;
        }

        private void SetVirtualDirectoryAsApplication(DirectoryEntry virtualDirectoryEntry, string appPoolName)
        {
            if (virtualDirectoryEntry != null)
            {
                // The pool is created first so AppPoolId never points to a missing pool;
                // CreateAppPool returns the existing pool when the name is already taken.
                this.CreateAppPool(appPoolName);
                virtualDirectoryEntry.Properties["AppPoolId"].Value = appPoolName;
                // AppCreate with true creates the application in its own process space.
                virtualDirectoryEntry.Invoke("AppCreate", new object[] { true }); // IIS5 & IIS6
                virtualDirectoryEntry.CommitChanges();
            }
        }
	
        /// <summary>
        /// Depth-first search under container, matching names case sensitively. Virtual directories
        /// are always searched; web directories only match when shouldIncludeWebDirectories is set,
        /// though they are always descended into.
        /// </summary>
        private DirectoryEntry FindVirtualDirectoryEntry(DirectoryEntry container, string virtualDirectoryName, bool shouldIncludeWebDirectories)
        {
            if (container == null)
            {
                return null;
            }
  
            if (container.IsVirtualDirectory() && container.Name == virtualDirectoryName)
            {
                return container;
            }
            if (shouldIncludeWebDirectories && container.IsWebDirectory() && container.Name == virtualDirectoryName)
            {
                return container;
            }

            DirectoryEntry result = null;
            foreach (DirectoryEntry child in container.Children)
            {
                if (child.IsVirtualDirectory())
                {
                    if (child.Name == virtualDirectoryName)
                    {
                        result = child;
                        break;
                    }

                    // The search goes into the grandchildren rather than calling itself on child,
                    // so child itself is not tested twice.
                    foreach (DirectoryEntry nestedChild in child.Children)
                    {
                        var temp = FindVirtualDirectoryEntry(nestedChild, virtualDirectoryName, shouldIncludeWebDirectories);
                        if (temp != null)
                        {
                            result = temp;
                            break;
                        }
                    }

                    if (result != null)
                    {
                        break;
                    }
                }

                if (child.IsWebDirectory())
                {
                    if (shouldIncludeWebDirectories && child.Name == virtualDirectoryName)
                    {
                        result = child;
                        break;
                    }

                    var temp = FindVirtualDirectoryEntry(child, virtualDirectoryName, shouldIncludeWebDirectories);
                    if (temp != null)
                    {
                        result = temp;
                        break;
                    }
                }
            }

            return result;
        }

        private int GetWebSiteId(string webSiteName)
        {
            // -1 means no site has this ServerComment; the name comparison ignores case.
            int result = -1;
            var w3svc = new DirectoryEntry(string.Format("IIS://{0}/w3svc", this.Domain));

            foreach (DirectoryEntry entry in w3svc.Children)
            {
                if (entry.Properties["ServerComment"] != null &&
                    entry.Properties["ServerComment"].Value != null &&
                    string.Equals(entry.Properties["ServerComment"].Value.ToString(), webSiteName, StringComparison.OrdinalIgnoreCase))
                {
                    // Site ids are numeric and may exceed 65535, as generated ids often do.
                    result = Convert.ToInt32(entry.Name);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the requested virtual directory underneath the specified web site.
        /// </summary>
        /// <param name="webSite">The web site name.</param>
        /// <param name="virtualDirectoryName">Name of the virtual directory to find.</param>
        /// <returns></returns>
        private DirectoryEntry FindVirtualDirectoryEntry(string webSite, string virtualDirectoryName, bool shouldIncludeWebDirectories)
        {
            DirectoryEntry result = null;
            DirectoryEntry webSiteEntry = null, appRootEntry = null;

            try
            {
                // A missing site makes FindWebSite return null, the next line throws, and the
                // catch turns that into a null result.
                webSiteEntry = this.FindWebSite(webSite);
                appRootEntry = webSiteEntry.Children.Find("ROOT", "IIsWebVirtualDir");
                result = FindVirtualDirectoryEntry(appRootEntry, virtualDirectoryName, shouldIncludeWebDirectories);
            }
            catch (Exception)
            {
                // Any failure during the search, including a missing ROOT, is reported as not
                // found.
                return null;
            }
            finally
            {
                if (webSiteEntry != null)
                {
                    // The found entry is a descendant of appRootEntry and stays usable after both
                    // are disposed here.
                    webSiteEntry.Dispose(); 
                }
                if (appRootEntry != null)
                {
                    appRootEntry.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// All WebSites are returned from the specified domain
        /// </summary>
        /// <returns></returns>
        public List<WebSiteEntry> GetWebSites()
        {
            List<WebSiteEntry> result = new List<WebSiteEntry>();
            string metabasePath = @"IIS://" + this.Domain + @"/W3SVC";

            using (DirectoryEntry root = this.GetDirectoryEntry(metabasePath))
            {
                if (root == null)
                {
                    throw new Exception("Root Node of the IIS could not be accessed");
                }

                // Children without a ServerComment, such as AppPools or Filters, are skipped, and
                // any child that fails to read is silently left out.
                foreach (DirectoryEntry website in root.Children)
                {
                    var properties = website.Properties;
                    try
                    {
                        var comment = (string) properties["ServerComment"].Value;
                        if (string.IsNullOrEmpty(comment))
                        {
                            continue;
                        }

                        WebSiteEntry entry = new WebSiteEntry();
                        entry.SiteName = comment;
                        // This looks up the id again by name, so two sites whose names differ only
                        // in case both get the first one's id.
                        entry.SiteId = GetWebSiteId(entry.SiteName);
                        entry.IISPath = website.Path;
                        result.Add(entry);
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the application pool.
        /// </summary>
        /// <param name="appPoolName">Name of the app pool.</param>
        /// <returns>returns the specified application pool, null is returned if application pool could not be accessed.</returns>
        public ApplicationPool GetApplicationPool(string appPoolName)
        {
            ApplicationPool result = null;
            var path = "IIS://" + this.Domain + "/W3SVC/AppPools/" + appPoolName;
            // Exists is checked first because constructing a DirectoryEntry does not bind, so
            // GetDirectoryEntry alone would not detect a missing pool.
            if (DirectoryEntry.Exists(path))
            {
                var pool = this.GetDirectoryEntry("IIS://" + this.Domain + "/W3SVC/AppPools/" + appPoolName);
                result = new ApplicationPool(pool.Name);
            }
            return result;
        }

        /// <summary>
        /// Returns a List of all Application Pools installed on the local machine
        /// </summary>
        /// <returns></returns>
        public List<ApplicationPool> GetApplicationPools()
        {
            List<ApplicationPool> appPools = new List<ApplicationPool>();

            try
            {
                // An empty list can mean that there are no pools or that the AppPools node could
                // not be read; callers cannot tell which.
                DirectoryEntry root = this.GetDirectoryEntry("IIS://" + this.Domain + "/W3SVC/AppPools");

                if (root == null)
                {
                    return appPools;    
                }

                foreach (DirectoryEntry appPool in root.Children)
                {
                    var poolId = appPool.Name;
                    var ourPool = new ApplicationPool(poolId);
                    appPools.Add(ourPool);
                }
            }
            catch (Exception) { } // if it blows chunks, return an empty list. assume nothing installed or at least nothing we have access to.

            return appPools;
        }

        /// <summary>
        /// Creates the app pool.
        /// </summary>
        /// <param name="appPoolName">Name of the app pool that should be created.</param>
        /// <returns>returns the specified application pool, null is returned if application pool could not be created.</returns>
        /// <exception cref="ApplicationException">Thrown when the application pool cannot be created. see InnerException.</exception>
        public ApplicationPool CreateAppPool(string appPoolName)
        {
            // Returns the existing pool, matched ignoring case, without changing its settings.
            ApplicationPool result = null;

            string metabasePath = @"IIS://" + this.Domain + @"/W3SVC/AppPools";
            var appPools = new DirectoryEntry(metabasePath);
            {
                foreach (DirectoryEntry appPool in appPools.Children)
                {
                    if (string.Equals(appPool.Name, appPoolName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = new ApplicationPool(appPool.Name);
                        return result;
                    }
                }

                // Create the App pool.
                DirectoryEntry apppool = appPools.Children.Add(appPoolName, "IIsApplicationPool");
                apppool.CommitChanges();

                // Set the Managed Runtime Version. It's a property of the App pool.
                apppool = new DirectoryEntry(metabasePath + "/" + appPoolName);
                // The runtime version, idle timeout and pipeline mode are only set on IIS7; on
                // other versions the pool keeps the server defaults.
                if (GetIISServerType(this.Domain) == WebServerType.IIS7)
                {
                    apppool.Properties["ManagedRuntimeVersion"].Value = ApplicationPool.DefaultRuntimeVersion;
                    apppool.Properties["IdleTimeout"].Value = ApplicationPool.DefaultIdleTime;
                    // Pipeline mode 0 is written through InvokeSet instead of the Properties
                    // collection.
                    apppool.InvokeSet("ManagedPipelineMode", 0);
                    apppool.CommitChanges();
                }

                result = new ApplicationPool(appPoolName);

                return result;
            }
        }

        /// <summary>
        /// Creates a virtual directory from a sub directory. The sub directory is given through the path.
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        /// <param name="parentDirectoryName">Name of the parent directory.</param>
        /// <param name="subDirectoryPath">The sub directory path.</param>
        /// <returns></returns>
        public VirtualDirectory CreateVirtualDirectoryFromASubDirectory(string webSiteName, string parentDirectoryName, string subDirectoryPath)
        {
            // Find is case insensitive and throws when the parent does not exist directly under
            // ROOT.
            DirectoryEntry root = this.GetDirectoryEntryOfTheWebSite(webSiteName);
            DirectoryEntry parentDirectory = root.Children.Find(parentDirectoryName, "IIsWebVirtualDir");

            int webId = this.GetWebSiteId(webSiteName);
            if (webId == -1)
            {
                throw new Exception("No Website");
            }

            // Sub directory is the last directory in the path.
            var subDirectoryInfo = new DirectoryInfo(subDirectoryPath);
            var subDirectoryName = subDirectoryInfo.Name;

            DirectoryEntry createdVirtualDirectory = this.CreateVirtualDirectory(parentDirectory, subDirectoryName, subDirectoryPath);
            VirtualDirectory result = this.CreateVirtualDirectoryFromEntry(createdVirtualDirectory);
            return result;
        }

        /// <summary>
        /// Creates the virtual directory.
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        /// <param name="virtualDirectoryName">Name of the virtual directory.</param>
        /// <param name="physicalPath">The physical path.</param>
        /// <returns>returns the specified virtual directory, null is returned if virtual directory could not be created.</returns>
        /// <exception cref="ApplicationException">Thrown when the virtual directory cannot be created. see InnerException.</exception>
        public VirtualDirectory CreateVirtualDirectory(string webSiteName, string virtualDirectoryName, string physicalPath)
        {
            DirectoryEntry root = this.GetDirectoryEntryOfTheWebSite(webSiteName);
            DirectoryEntry createdVirtualDirectory = this.CreateVirtualDirectory(root, virtualDirectoryName, physicalPath);
            VirtualDirectory result = this.CreateVirtualDirectoryFromEntry(createdVirtualDirectory);

            return result;
        }

        /// <summary>
        /// Creates the application from directory.
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        /// <param name="directoryName">Name of the directory, gets finally the AppFriendlyName of the IIS Virtual Directory. If the virtual directory exists already the virtual directory is used rather than to create a new one.</param>
        /// <param name="directoryPath">The directory path. This is only considered when the virtual directory must be created.</param>
        /// <param name="appPoolName">Name of the app pool on which this application should appear.</param>
        /// <returns></returns>
        public VirtualDirectory CreateApplicationFromDirectory(string webSiteName, string directoryName, string directoryPath, string appPoolName)
        {
            VirtualDirectory result = null;
            
            // An existing directory is reused and its physical path is left unchanged;
            // directoryPath is only used when it is missing.
            DirectoryEntry directoryEntry = this.FindVirtualDirectoryEntry(webSiteName, directoryName, false);
            if (directoryEntry == null)
            {
                result = this.CreateVirtualDirectory(webSiteName, directoryName, directoryPath);
            }

            // Searching again gives the committed entry with the pool set, since the
            // VirtualDirectory from the create call carries no metabase entry.
            directoryEntry = this.FindVirtualDirectoryEntry(webSiteName, directoryName, false); // find again now
            if(directoryEntry != null)
            {
                this.SetVirtualDirectoryAsApplication(directoryEntry, appPoolName);
                result = this.CreateVirtualDirectoryFromEntry(directoryEntry);
            }
            return result;
        }

        /// <summary>
        /// Finds the virtual directory.
        /// </summary>
        /// <param name="webSite">The web site.</param>
        /// <param name="virtualDirectoryName">Name of the virtual directory.</param>
        /// <returns>returns the found virtual directory, null is returned if virtual directory could not be found.</returns>
        /// <exception cref="ApplicationException">Thrown when the virtual directory cannot be found. see InnerException.</exception>
        public VirtualDirectory FindVirtualDirectory(string webSite, string virtualDirectoryName)
        {
            VirtualDirectory result = null;
            DirectoryEntry virtualDirectoryEntry = this.FindVirtualDirectoryEntry(webSite, virtualDirectoryName, false);
            if (virtualDirectoryEntry != null)
            {
                result = this.CreateVirtualDirectoryFromEntry(virtualDirectoryEntry);
            }

            return result;
        }

        /// <summary>
        /// Creates the application from sub directory.
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        /// <param name="parentDirectoryName">Name of the parent directory.</param>
        /// <param name="subDirectoryPath">The sub directory path.</param>
        /// <param name="appPoolName">Name of the app pool.</param>
        /// <returns>returns the created Application, null otherwise </returns>
        public VirtualDirectory CreateApplicationFromSubDirectory(string webSiteName, string parentDirectoryName, string subDirectoryPath, string appPoolName)
        {
            VirtualDirectory subDirectory = this.CreateVirtualDirectoryFromASubDirectory(webSiteName, parentDirectoryName, subDirectoryPath);
            // Finds the new entry again through its parent so the application is set on the
            // directory just created.
            DirectoryEntry subDirectoryEntry = this.FindSubVirtualDirectoryEntry(webSiteName, parentDirectoryName, subDirectory.Name, false);
            this.SetVirtualDirectoryAsApplication(subDirectoryEntry, appPoolName);
            // The model is read again so that it carries the assigned application pool.
            if (subDirectoryEntry != null)
            {
                subDirectory = this.CreateVirtualDirectoryFromEntry(subDirectoryEntry);
            }

            // Any server type other than IIS7, including Unknown, goes on to
            // rewrite the script maps.
            if (this.WebServerType != WebServerType.IIS7)
            {
                // IIS 7 has no script maps, so we need to register only for IIS6
                this.RegisterAspNetVersion(subDirectory);    
            }
            
            return subDirectory;
        }

        /// <summary>
        /// Registers the specified virtual directory with IIS.
        /// </summary>
        /// <param name="virtualDirectory">The virtual directory that should be registered with IIS.</param>
        public void RegisterAspNetVersion(VirtualDirectory virtualDirectory)
        {
            if (this.WebServerType == WebServerType.IIS7)
            {
                // no ScriptMaps in IIS 7
                return;    
            }

            if (string.IsNullOrEmpty(virtualDirectory.ApplicationPool))
            {
                // This message has no placeholder, so the directory name is never shown.
                throw new ArgumentException(string.Format("The given Virtual Directory is not specified as an IIS Application", virtualDirectory.Name));
            }

            /* 
             * The given virtual directory is a web application as we have an application pool defined.
             * The asp.net version has to be set to the same version as the framework version running in the app pool
             * In this case we set it to the service's framework version.
             */
            try
            {
                DirectoryEntry virtualDirectoryEntry = null;

                // ParentDirectory is always set by CreateVirtualDirectoryFromEntry; a
                // VirtualDirectory built by hand without one throws here and is reported through
                // the wrapping exception.
                if (virtualDirectory.ParentDirectory.IsRootDirectory)
                {
                    virtualDirectoryEntry = FindVirtualDirectoryEntry(virtualDirectory.WebsiteName, virtualDirectory.Name, false);
                }
                else
                {
                    DirectoryEntry parentDirectory = FindVirtualDirectoryEntry(virtualDirectory.WebsiteName, virtualDirectory.ParentDirectory.Name, true);
                    virtualDirectoryEntry = FindVirtualDirectoryEntry(parentDirectory, virtualDirectory.Name, false);
                }

                PropertyValueCollection scriptProperty = virtualDirectoryEntry.Properties["ScriptMaps"];
                Array currentScripts = (Array)scriptProperty.Value;
                object[] newScripts = new object[currentScripts.Length];

                string oldServicesFramworkVersion = "v1.1.4322";
                string oldAsp11FrameworkVersion = "v2.0.50727";
                string serviceFramworkVersion = "v4.0.30319";

                // Only string entries that mention v1.1.4322 or v2.0.50727 are rewritten to
                // v4.0.30319; order and length stay the same, so extension mappings keep their
                // positions.
                for (int i = 0; i < currentScripts.Length; i++)
                {
                    if (currentScripts.GetValue(i) is string)
                    {
                        var currentVersionString = currentScripts.GetValue(i) as string;
                        if (currentVersionString.Contains(oldServicesFramworkVersion) || currentVersionString.Contains(oldAsp11FrameworkVersion))
                        {
                            // replace with new asp.net version
                            newScripts[i] = currentVersionString.Replace(oldServicesFramworkVersion, serviceFramworkVersion).Replace(oldAsp11FrameworkVersion, serviceFramworkVersion); // replace the service's version with the new one
                        }
                        else
                        {
                            // no asp.net script map --> set the current value
                            newScripts[i] = currentScripts.GetValue(i);
                        }
                    }
                    else
                    {
                        // no asp.net script map --> set the current value
                        newScripts[i] = currentScripts.GetValue(i);
                    }
                }

                scriptProperty.Value = newScripts;
                virtualDirectoryEntry.CommitChanges();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("The ASP.NET Version of the Application {0} could not be registered.", virtualDirectory.Name), ex);
            }
        }

        /// <summary>
        /// Creates the web site.
        /// </summary>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="physicalPath">The physical path.</param>
        public void CreateWebSite(string siteName, string physicalPath)
        {
            // The new id is one above the highest existing site id, e.g. sites 1 and 3 give 4;
            // with no sites at all Max throws.
            string siteId = (this.GetWebSites().Max(itm=>itm.SiteId) + 1).ToString();

            object[] serverBindings = new object[]
                                      {
                                          "127.0.1.1:80:",
                                          "127.0.1.1:80:www.",
                                          ":70:mydomain.com",
                                          ":170:"
                                      };

            var sslBindings = new object[]
                              {
                                  "127.0.1.1:180:",
                                  ":270:mydomain2.com"
                              };

            string serviceClass;
            
            string metabasePath = string.Concat("IIS://", Domain, "/W3SVC");
            using (DirectoryEntry w3svc = this.GetDirectoryEntry(metabasePath))
            {
                // Create the string to define the Web server object
                serviceClass = w3svc.SchemaClassName.ToString();
                // Returns silently, creating nothing, when the W3SVC node is not a service class.
                if (!serviceClass.EndsWith("Service"))
                    return;

                // Return an object for the virtual server
                // (either "IIs(type)Server:##" or "IIs(type)Server/##")
                DirectoryEntries entries = w3svc.Children;
                // IIsWebService becomes IIsWebServer, the class used for a site node.
                DirectoryEntry newSite = entries.Add(siteId, serviceClass.Replace("Service", "Server"));

                // Set the server comment (friendly name in IIS Admin MMC)
                newSite.Properties["ServerComment"][0] = siteName;

                // Set the server bindings (IP address, port, and host header or FQDN)
                newSite.Properties["ServerBindings"].Value = serverBindings;

                // Set the SSL bindings
                newSite.Properties["SecureBindings"].Value = sslBindings;

                // Ensure automatic starting of website
                newSite.Invoke("Put", new object[] { "ServerAutoStart", 1 });

                newSite.Invoke("Put", new object[] { "ServerSize", 1 });
                newSite.CommitChanges();

                // Create a new virtual directory under the server that was just created
                DirectoryEntry newVdir = newSite.Children.Add("Root", "IIsWebVirtualDir");

                // Set the virtual directory's physical path -> That's where all our Web Applications should be located.
                newVdir.Properties["Path"][0] = physicalPath;

                // Allow index
                newVdir.Properties["EnableDefaultDoc"][0] = true;
                newVdir.Properties["DefaultDoc"].Value = "default.aspx";

                // The application is handled inside of a seperate Process. Portions of the webserver
                // continue to process requests, even if one application stops.
                // Possible settings are
                //	0	no app isolation	The Web site will be run in IIS so an application error might breaken the server, causing it to stop responding and possibly causing it to shut down altogether
                //	1	medium app isolation	The Web site will be run as part of a pooled IIS process that can serve multiple Web sites. If any application misbehaves, only one of the sites goes down, not the whole combined process. The rest IIS will stay up.
                //	2	high app isolation (default)	The Web site will use its own WAM (Web Application Manager) which will run out of process with IIS. This option is the most secure, because if it's configured properly and an application error occurs, only the application will be shut down and not IIS.
                newVdir.Properties["AppIsolated"][0] = 2;
                newVdir.Properties["AccessRead"][0] = true;
                newVdir.Properties["AccessWrite"][0] = false;
                newVdir.Properties["AccessScript"][0] = true;
                // 513 sets the read flag (1) and the script flag (512) in one value, which matches
                // the separate AccessRead and AccessScript settings above.
                newVdir.Properties["AccessFlags"].Value = 512 + 1;
                // AppRoot has to name this site's id and its Root node, e.g. /LM/W3SVC/4/Root.
                newVdir.Properties["AppRoot"][0] = "/LM/W3SVC/" + siteId.ToString() + "/Root";
                newVdir.Properties["AuthNTLM"][0] = true;
                newVdir.Properties["AuthAnonymous"][0] = true;

                // Commit and close  
                newVdir.CommitChanges();
            } // using
        }

        /// <summary>
        /// Deletes the web site.
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        public void DeleteWebSite(string webSiteName)
        {
            DirectoryEntry rootEntry = this.GetDirectoryEntryOfTheWebSite(webSiteName);

            string metabasePath = @"IIS://" + this.Domain + @"/W3SVC";
            using (DirectoryEntry w3svc = this.GetDirectoryEntry(metabasePath))
            {
                // The root's parent is the site node itself, so the whole site with all its
                // directories is removed.
                w3svc.Children.Remove(rootEntry.Parent);
                w3svc.CommitChanges();
            }
        }

        /// <summary>
        /// Deletes the virtual directory.
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        /// <param name="directoryName">Name of the director.</param>
        public void DeleteVirtualDirectory(string webSiteName, string directoryName)
        {
            DirectoryEntry rootEntry = this.GetDirectoryEntryOfTheWebSite(webSiteName);
            using (DirectoryEntry vDir = this.FindVirtualDirectoryEntry(rootEntry, directoryName, true))
            {
                // Removal goes through the found directory's own parent; a missing name removes nothing.
                if (vDir != null)
                {
                    DirectoryEntry parentEntry = vDir.Parent;
                    parentEntry.Children.Remove(vDir);
                    parentEntry.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Deletes the application pool.
        /// </summary>
        /// <param name="appPoolName">Name of the app pool.</param>
        public void DeleteApplicationPool(string appPoolName)
        {
            // The entry to remove is opened by path; a missing pool only shows up when Remove
            // runs.
            DirectoryEntry appPoolEntry = this.GetDirectoryEntry("IIS://" + Domain + "/W3SVC/AppPools/" + appPoolName);

            using (DirectoryEntry appPools = this.GetDirectoryEntry("IIS://" + Domain + "/W3SVC/AppPools"))
            {
                appPools.Children.Remove(appPoolEntry);
                appPools.CommitChanges();
            }
        }

        /// <summary>
        /// Gets the web site binding information. See http://msdn.microsoft.com/de-de/library/ms525144.aspx
        /// </summary>
        /// <param name="webSiteName">Name of the web site.</param>
        /// <returns>a list of <see cref="BindingInformation"/></returns>
        public List<BindingInformation> GetBindingInformation(string webSiteName)
        {
            List<BindingInformation> result = new List<BindingInformation>();
            
            var webSiteId = this.GetWebSiteId(webSiteName);
            // An unknown site gives an empty list rather than an error.
            if (webSiteId == -1)
            {
                return result;
            }
            
            string format = "IIS://{0}/w3svc/{1}";

            var directoryEntry = new DirectoryEntry( string.Format(format, this.Domain, webSiteId));
            var bindings = directoryEntry.Properties["ServerBindings"];
            var secureBindings = directoryEntry.Properties["SecureBindings"];

            foreach (string binding in bindings)
            {
                BindingInformation info = new BindingInformation(ProtocolType.Http, binding);
                result.Add(info);
            }

            foreach (string binding in secureBindings)
            {
                BindingInformation info = new BindingInformation(ProtocolType.Https, binding);
                result.Add(info);
            }

            return result;
        }
    }
}
