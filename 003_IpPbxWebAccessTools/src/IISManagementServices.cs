using System;
using System.DirectoryServices;
using System.IO;
using System.Collections.Generic;
using IpPbx.WebAccess.Tools.Common;
using System.Linq;
using IpPbx.WebAccess.Tools.IISConfiguration;

namespace IpPbx.WebAccess.Tools
{
    public class IISManagementServices
    {
        public string Domain { get; private set; }

        public WebServerType WebServerType { get; private set; }

        public IISManagementServices() : this("localhost") { }

        public IISManagementServices(string domain)
        {
            Domain = domain;
            // The server type is read once, in the constructor, and decides later whether script
            // maps are rewritten. CreateAppPool reads the version again instead of using this
            // value.
            WebServerType = GetIISServerType(domain);
        }

        /// <summary>
        /// Reads MajorIISVersionNumber from W3SVC/INFO and casts it straight to WebServerType. Any
        /// failure (no IIS, no access, missing property) is swallowed and gives Unknown.
        /// </summary>
        private static WebServerType GetIISServerType(string domainName){
            WebServerType serverType = WebServerType.Unknown;

            string schemaQuery = "IIS://" + domainName + "/W3SVC/INFO";

            DirectoryEntry dEntry = null;
            try
            {
                dEntry = new DirectoryEntry(schemaQuery);

                int versionNum = (int)dEntry.Properties["MajorIISVersionNumber"].Value;
                // Versions above 7 share the IIS 7 configuration model, so they are mapped to IIS7.
                serverType = versionNum > 7 ? WebServerType.IIS7 : (WebServerType)versionNum;
            }
            catch
            {
            }

            return serverType;
        }


        /// <summary>
        /// Builds the VirtualDirectory model from a metabase entry. The parent is recorded with
        /// only its name and ADSI path, so the parent's own parent and pool are not filled in.
        /// </summary>
        private VirtualDirectory CreateVirtualDirectoryFromEntry(DirectoryEntry virtualDirectoryEntry)
        {
            string path = virtualDirectoryEntry.Properties["Path"][0] as string;
            // Value.ToString() throws if the entry has no AppPoolId, so this expects an entry that
            // carries one.
            string appPoolName = virtualDirectoryEntry.Properties["AppPoolId"].Value.ToString();

            // FindWebSite here is an extension on DirectoryEntry, not the private method of the
            // same name below.
            DirectoryEntry websiteEntry = virtualDirectoryEntry.FindWebSite();
            string websiteName = websiteEntry.Properties["ServerComment"].Value as string;


            VirtualDirectory directory = new VirtualDirectory(virtualDirectoryEntry.Name, path, appPoolName);
            directory.WebsiteName = websiteName;

            if (virtualDirectoryEntry.Parent != null)
            {
                string parentName = virtualDirectoryEntry.Parent.Name;
                string parentPath = virtualDirectoryEntry.Parent.Path;

                VirtualDirectory parentDirectory = new VirtualDirectory(parentName, parentPath);
                directory.ParentDirectory = parentDirectory;
            }


            return directory;
        }


        /// <summary>
        /// DirectoryEntry binds lazily, so a wrong path usually fails on first property or child
        /// access rather than here. In practice this method never returns null, which makes the
        /// callers' null checks dead branches.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string metabasePath)
        {
            DirectoryEntry entry = null;
            try
            {
                entry = new DirectoryEntry(metabasePath);
            }
            catch
            {
                throw new Exception("IIS Node could not be accessed.");
            }
            return entry;
            
        }


        /// <summary>
        /// Compares ServerComment using Equals on the object, so the match is case-sensitive.
        /// GetWebSiteId matches the same name ignoring case, so the two lookups can disagree.
        /// </summary>
        private DirectoryEntry FindWebSite(string webSiteName)
        {
            string currentServerPath = string.Format("IIS://{0}/W3SVC", Domain);

            using (DirectoryEntry currentServer = new DirectoryEntry(currentServerPath))
            {
                foreach (DirectoryEntry websiteEntry in currentServer.Children)
                {
                    // A child whose SchemaClassName is IIsWebServer but which has no ServerComment
                    // would throw a NullReferenceException here.
                    if (websiteEntry.SchemaClassName == "IIsWebServer" && websiteEntry.Properties["ServerComment"].Value.Equals(webSiteName))
                    {
                        // The matching entry is returned from inside the using block, which
                        // disposes only the parent server entry. The caller owns the returned
                        // entry.
                        return websiteEntry;
                    }
                }
            }

            return null;
        }

        /// <summary>Die DirectoryEntry der Webseite, die die überordnete Directory von allen VirtualDirectories ist</summary>
        private DirectoryEntry GetDirectoryEntryOfTheWebSite(string webSiteName)
        {
            // The lookup matches ServerComment ignoring case. The result is the site's ROOT node,
            // not the site node itself, and DeleteWebSite depends on that.
            int webSiteId = GetWebSiteId(webSiteName);

            if (webSiteId == -1)
            {
                throw new Exception("No Webseite");
            }

            //This creates a DirectoryEntry for the Site
            string metabasePath = "IIS://{0}/W3SVC/{1}/ROOT";
            string metabasePathFull = string.Format(metabasePath, Domain, webSiteId);



            DirectoryEntry webSiteEntry = GetDirectoryEntry(metabasePathFull);

            return webSiteEntry;
        }


        /// <summary>
        /// Replaces, not merges. An existing entry with the same name that IsWebDirectory() accepts
        /// is removed first, then a fresh IISWebVirtualDir is added.
        /// </summary>
        private DirectoryEntry CreateVirtualDirectory(DirectoryEntry parentEntry, string virtualDirectoryName, string physicalPath)
        {
            //Virtual DirectoryEntry suchen ob sie schon erstellt wurde
            DirectoryEntry existEntry = FindVirtualDirectoryEntry(parentEntry, virtualDirectoryName, true);
            // The existing entry is removed only when it IsWebDirectory(). A same-named entry that
            // is only IsVirtualDirectory() stays, and the Add below then fails with "could not be
            // created".
            if (existEntry != null && existEntry.IsWebDirectory()) //Existiert
            {
                parentEntry.Children.Remove(existEntry);
                parentEntry.CommitChanges();
            }

            //Create New Virtual Directory

            DirectoryEntry virtualDirectoryEntry = null;
            try
            {
                virtualDirectoryEntry = parentEntry.Children.Add(virtualDirectoryName, "IISWebVirtualDir");
            }
            catch (Exception ex)
            {
                throw new Exception("Virtual Directory could not be created.", ex);
            }

            // The new child must be committed through the parent before its own properties can be
            // written and saved.
            parentEntry.CommitChanges();
            virtualDirectoryEntry.CommitChanges();

            //Set the Properties
            PropertyCollection virtDirProperties = virtualDirectoryEntry.Properties;

            try
            {
                // GetFullPath turns a relative path into an absolute one against the process's
                // current directory. For example, "web" run from C:\inst becomes C:\inst\web. It
                // throws on an empty or malformed path.
                virtDirProperties["Path"].Value = Path.GetFullPath(physicalPath);
            }
            catch(Exception ex)
            {
                throw new Exception("Invalid Path is provided " + ex.Message);
            }

            virtualDirectoryEntry.Properties["AccessScript"][0] = true;

            virtualDirectoryEntry.Properties["AppFriendlyName"].Value = virtualDirectoryName;	//Well - whatever that's for
            virtualDirectoryEntry.Properties["AspEnableParentPaths"][0] = true; //Used to enable the Use Parent Path option in the File/Directory Dialog Pages in the Directory Properties

            virtualDirectoryEntry.CommitChanges();


            return virtualDirectoryEntry;
        }


        /// <summary>
        /// The shouldIncludeWebDirectories argument is ignored. Both lookups pass false, so the
        /// parent and the child must both be virtual directories.
        /// </summary>
        private DirectoryEntry FindSubVirtualDirectoryEntry(string webSiteName, string parentDirectoryName, string subDirectoryEntryName, bool shouldIncludeWebDirectories)
        {
            DirectoryEntry parentVirtualDirEntry = FindVirtualDirectoryEntry(webSiteName, parentDirectoryName, false);

            // If the parent is not found, null is passed in and the recursive lookup returns null
            // for it.
            DirectoryEntry subVirtualDirEntry = FindVirtualDirectoryEntry(parentVirtualDirEntry, subDirectoryEntryName, false);

            return subVirtualDirEntry;
        }

        /// <summary>
        /// The pool is created or reused before AppPoolId is assigned, so the id always names an
        /// existing pool. AppCreate(true) makes the directory an in-process application. A null
        /// entry is silently ignored.
        /// </summary>
        private void SetVirtualDirectoryAsApplication(DirectoryEntry virtualDirectoryEntry, string appPoolName)
        {
            if (virtualDirectoryEntry != null)
            {
                CreateAppPool(appPoolName);

                virtualDirectoryEntry.Properties["AppPoolId"].Value = appPoolName;
                virtualDirectoryEntry.Invoke("AppCreate", new object[] { true });
                virtualDirectoryEntry.CommitChanges();
            }
        }

        /// <summary>
        /// Depth-first search. The container itself is checked first, then its children. Under a
        /// virtual-directory child, the search recurses into that child's children. Under a
        /// web-directory child, it recurses into the child itself. The first match in enumeration
        /// order wins, so a duplicate name deeper in the tree is never reached.
        /// </summary>
        private DirectoryEntry FindVirtualDirectoryEntry(DirectoryEntry container, string virtualDirectoryName, bool shouldIncludeWebDirectories)
        {

            if (container == null)
            {
                return null;
            }

            //Check if the root entry matches the virtual directory name
            if (container.IsVirtualDirectory() && container.Name == virtualDirectoryName)
            {
                return container;
            }

            //Check if the root entry matches the web directory name
            if (shouldIncludeWebDirectories && container.IsWebDirectory() && container.Name == virtualDirectoryName)
            {
                return container;
            }


            //Check the children
            foreach (DirectoryEntry entry in container.Children)
            {
                if (entry.IsVirtualDirectory())
                {
                    if (entry.Name == virtualDirectoryName)
                    {
                        return entry;
                    }

                    foreach (DirectoryEntry subEntry in entry.Children)
                    {
                        var virtualDirectory = FindVirtualDirectoryEntry(subEntry, virtualDirectoryName, shouldIncludeWebDirectories);
                        if (virtualDirectory != null)
                        {
                            return virtualDirectory;
                        }
                    }
                }

                if (entry.IsWebDirectory())
                {
                    if (shouldIncludeWebDirectories && entry.Name == virtualDirectoryName)
                    {
                        return entry;
                    }

                    var virtualDirectory = FindVirtualDirectoryEntry(entry, virtualDirectoryName, shouldIncludeWebDirectories);
                    if (virtualDirectory != null)
                    {
                        return virtualDirectory;
                    }
                }
            }

            return null;
        }




        /// <summary>
        /// Get's the IIS Generated website Id for the specified website name
        /// </summary>
        /// <param name="webSiteName">Name of the web site</param>
        /// <returns>IIS generated website id</returns>
        private int GetWebSiteId(string webSiteName)
        {
            int iWebSiteId = -1;

            //get a reference to the w3svc, and iterate through its children
            DirectoryEntry w3svc = new DirectoryEntry(string.Format("IIS://{0}/w3svc", Domain));

            foreach (DirectoryEntry child in w3svc.Children)
            {
                //if this child has a servercomment property, and it is set to our target web site
                //grab the key for this element, remove the computer name from the front of it and we are done
                if (child.Properties["ServerComment"] != null
                    && child.Properties["ServerComment"].Value != null
                    && String.Equals(child.Properties["ServerComment"].Value.ToString(), webSiteName, StringComparison.OrdinalIgnoreCase))
                {
                    // Metabase site keys are numeric, for example "3". Convert.ToInt32 throws on
                    // a non-numeric name, and that exception is not caught here.
                    iWebSiteId = Convert.ToInt32(child.Name);
                    break;
                }
            }

            return iWebSiteId;
        }

        /// <summary>
        /// Any failure, including a site that does not exist (FindWebSite returns null), gives
        /// null. The site and ROOT entries are disposed, but the returned entry may be one of their
        /// descendants, and it is still used by callers afterwards.
        /// </summary>
        private DirectoryEntry FindVirtualDirectoryEntry(string webSite, string virtualDirectoryName, bool shouldIncludeWebDirectories)
        {
            DirectoryEntry entry = null;

            DirectoryEntry webSiteEntry = null;
            DirectoryEntry rootEntry = null;

            try
            {
                //Find the WebSite
                webSiteEntry = FindWebSite(webSite);

                //Get the ROOT directory. All Virtual Directories are placed here
                rootEntry = webSiteEntry.Children.Find("ROOT", "IIsWebVirtualDir");

                //Find the virtual Directory recursively
                entry = FindVirtualDirectoryEntry(rootEntry, virtualDirectoryName, shouldIncludeWebDirectories);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (webSiteEntry != null)
                {
                    webSiteEntry.Dispose();
                }
                if (rootEntry != null)
                {
                    rootEntry.Dispose();
                }
            }


            return entry;
        }




        /// <summary>
        /// Lists children of W3SVC that have a non-empty ServerComment. Children without one, or
        /// whose read throws, are skipped quietly.
        /// </summary>
        public List<WebSiteEntry> GetWebSites()
        {
            List<WebSiteEntry> webSiteEntries = new List<WebSiteEntry>();

            string metabasePath = string.Format("IIS://{0}/W3SVC", Domain);

            using (DirectoryEntry root = GetDirectoryEntry(metabasePath))
            {
                if (root == null)
                {
                    throw new Exception("Root Node of the IIS could not be accessed");
                }

                foreach (DirectoryEntry e in root.Children)
                {
                    var props = e.Properties;

                    try
                    {
                        string siteName = (string)props["ServerComment"].Value;
                        if (string.IsNullOrEmpty(siteName)) { continue; }

                        WebSiteEntry webSiteEntry = new WebSiteEntry();
                        webSiteEntry.SiteName = siteName;
                        // This looks up the site again by name for each site found, so the number
                        // of metabase scans grows with the square of the number of sites. If two
                        // sites share a comment, both get the first one's id.
                        webSiteEntry.SiteId = GetWebSiteId(webSiteEntry.SiteName);
                        webSiteEntry.IISPath = e.Path;

                        webSiteEntries.Add(webSiteEntry);
                    }
                    catch
                    {

                    }
                }
            }

            return webSiteEntries;
        }

        /// <summary>
        /// Returns Application Pool having the specified name
        /// </summary>
        /// <param name="appPoolName">Name of the Application Pool</param>
        /// <returns>Instance of <see cref="ApplicationPool"/> or null</returns>
        public ApplicationPool GetApplicationPool(string appPoolName)
        {
            ApplicationPool appPool = null;

            // The pool name is concatenated into the path without escaping, so a name containing
            // "/" points at a different node.
            if (DirectoryEntry.Exists("IIS://" + Domain + "/W3SVC/AppPools/" + appPoolName))
            {
                DirectoryEntry appPoolItem = GetDirectoryEntry("IIS://" + Domain + "/W3SVC/AppPools/" + appPoolName);
                appPool = new ApplicationPool(appPoolItem.Name);
            }

            return appPool;
        }


        /// <summary>
        /// Any error while listing returns the pools gathered so far, which is an empty list if the
        /// AppPools node cannot be read.
        /// </summary>
        public List<ApplicationPool> GetApplicationPools()
        {
            List<ApplicationPool> appPools = new List<ApplicationPool>();

            try
            {
                DirectoryEntry appPoolsEntry = GetDirectoryEntry("IIS://" + Domain + "/W3SVC/AppPools");
                if (appPoolsEntry == null)
                {
                    return appPools;
                }

                foreach (DirectoryEntry appPoolEntry in appPoolsEntry.Children)
                {
                    var props = appPoolEntry.Properties;

                    string name = appPoolEntry.Name;
                    ApplicationPool appPool = new ApplicationPool(name);
                    appPools.Add(appPool);
                }
            }
            catch
            {
                //Do nothing when no AppPools were found
            }


            return appPools;
        }




        /// <summary>
        /// Creates an Application Pool with the specified name here, if no application pool
        /// with the same name exists. If application pool already exists returns the same.
        /// </summary>
        public ApplicationPool CreateAppPool(string appPoolName)
        {
            ApplicationPool appPool = null;

            string appPoolPath = "IIS://" + Domain + "/W3SVC/AppPools";

            try
            {
                DirectoryEntry appPoolEntries = new DirectoryEntry(appPoolPath);

                foreach (DirectoryEntry entry in appPoolEntries.Children)
                {
                    if (String.Equals(entry.Name, appPoolName, StringComparison.OrdinalIgnoreCase))
                    {
                        appPool = new ApplicationPool(entry.Name);
                        return appPool;
                    }
                }

                //Add the app pool
                DirectoryEntry newAppPool = appPoolEntries.Children.Add(appPoolName, "IIsApplicationPool");
                newAppPool.CommitChanges();

                // The entry is rebound by path after the commit so the new properties are set on a
                // freshly loaded node.
                newAppPool = new DirectoryEntry(appPoolPath + "/" + appPoolName);
                // Only IIS 7 gets the runtime version and pipeline mode. Mode 0 is the integrated
                // pipeline in the IIS 7 enum. On IIS 5 and 6 the pool keeps its defaults, and
                // RegisterAspNetVersion then handles the runtime per application.
                if (GetIISServerType(Domain) == WebServerType.IIS7)
                {
                    newAppPool.Properties["ManagedRuntimeVersion"].Value = ApplicationPool.DefaultRuntimeVersion;
                    newAppPool.InvokeSet("ManagedPipelineMode", new object[] { 0 });
                    newAppPool.CommitChanges();
                }

                appPool = new ApplicationPool(appPoolName);
            }
            catch
            {
                throw;
            }


            return appPool;
        }



        /// <summary>Erstellt ein neues VirtualDirectory</summary>
        /// <param name="webSiteName">webSiteName</param>
        /// <param name="parentDirectoryName">VirtualDirectoryName, in dem das Directory eingehängt wird</param>
        /// <param name="subDirectoryPath">Hängt die physikalische SubDirectory in das VirtualDirectory ein</param>
        /// <returns></returns>
        public VirtualDirectory CreateVirtualDirectoryFromASubDirectory(string webSiteName, string parentDirectoryName, string subDirectoryPath)
        {
            //Get DirectoryEntry of the web site
            DirectoryEntry websiteRootEntry = GetDirectoryEntryOfTheWebSite(webSiteName);

            // Find throws if ROOT has no direct virtual-directory child with this name. Nested
            // parents are not searched.
            DirectoryEntry vDirEntryParent = websiteRootEntry.Children.Find(parentDirectoryName, "IIsWebVirtualDir");


            //Erstellen des VirtualDirectories

            int webSiteId = GetWebSiteId(webSiteName);
            if (webSiteId == -1)
            {
                throw new Exception("No Website");
            }

            DirectoryInfo dirInfo = new DirectoryInfo(subDirectoryPath);
            string vDirEntryName = dirInfo.Name;

            DirectoryEntry newVirtualDirectory = CreateVirtualDirectory(vDirEntryParent, vDirEntryName, subDirectoryPath);
            VirtualDirectory virtualDirectory = CreateVirtualDirectoryFromEntry(newVirtualDirectory);

            return virtualDirectory;
        }


        /// <summary>Erstellt ein virtuelles Verzeichnis. Neues Directory enthält das physische Directory in den Websiteroot eingehängt</summary>
        /// <param name="webSiteName">webSiteName</param>
        /// <param name="virtualDirectoryName">Name des virtuellen Directories</param>
        /// <param name="physicalPath">Physikalischer Pfad</param>
        /// <returns></returns>
        public VirtualDirectory CreateVirtualDirectory(string webSiteName, string virtualDirectoryName, string physicalPath)
        {
            DirectoryEntry websiteEntryRoot = GetDirectoryEntryOfTheWebSite(webSiteName);

            DirectoryEntry createdVirtualEntry = CreateVirtualDirectory(websiteEntryRoot, virtualDirectoryName, physicalPath);

            VirtualDirectory directory = CreateVirtualDirectoryFromEntry(createdVirtualEntry);

            return directory;
        }


        /// <summary>
        /// Reuses an existing virtual directory of that name anywhere under the site, in which case
        /// directoryPath is ignored. The second lookup is needed because the creation path returns
        /// only the model, not the entry that SetVirtualDirectoryAsApplication needs.
        /// </summary>
        public VirtualDirectory CreateApplicationFromDirectory(string webSiteName, string directoryName, string directoryPath, string appPoolName)
        {
            VirtualDirectory virtualDirectory = null;

            //Search if directory is already exists
            DirectoryEntry virtualDirectoryEntry = FindVirtualDirectoryEntry(webSiteName, directoryName, false);
            if (virtualDirectoryEntry == null)
            {
                virtualDirectory = CreateVirtualDirectory(webSiteName, directoryName, directoryPath);
            }

            //Make the directory as application
            virtualDirectoryEntry = FindVirtualDirectoryEntry(webSiteName, directoryName, false);
            if (virtualDirectoryEntry != null)
            {
                SetVirtualDirectoryAsApplication(virtualDirectoryEntry, appPoolName);
                virtualDirectory = CreateVirtualDirectoryFromEntry(virtualDirectoryEntry);
            }

            return virtualDirectory;
        }

        public VirtualDirectory FindVirtualDirectory(string webSite, string virtualDirectoryName)
        {
            VirtualDirectory virtualDirectory = null;

            //Search if directory is already exists
            DirectoryEntry virtualDirectoryEntry = FindVirtualDirectoryEntry(webSite, virtualDirectoryName, false);
            if (virtualDirectoryEntry != null)
            {
                virtualDirectory = CreateVirtualDirectoryFromEntry(virtualDirectoryEntry);
            }

            return virtualDirectory;
        }


        /// <summary>
        /// The order matters. The model returned by the first call holds an empty AppPoolId read
        /// before the pool is assigned, but RegisterAspNetVersion needs ApplicationPool to be
        /// non-empty. The second lookup returns a fresh entry for the assignment.
        /// </summary>
        public VirtualDirectory CreateApplicationFromSubDirectory(string webSiteName, string parentDirectoryName, string subDirectoryPath, string appPoolName)
        {
            //Create a Directory from the sub directory
            VirtualDirectory virtualDirectory = CreateVirtualDirectoryFromASubDirectory(webSiteName, parentDirectoryName, subDirectoryPath);

            //Find the sub directory from parent
            DirectoryEntry newVirtualDirectoryEntry = FindSubVirtualDirectoryEntry(webSiteName, parentDirectoryName, virtualDirectory.Name, false);

            //Make the sub directory as application
            SetVirtualDirectoryAsApplication(newVirtualDirectoryEntry, appPoolName);

            //Rebuild the model so it carries the assigned application pool
            if (newVirtualDirectoryEntry != null)
            {
                virtualDirectory = CreateVirtualDirectoryFromEntry(newVirtualDirectoryEntry);
            }

            //Specific only to IIS 5.0/6.0. IIS 7.0 has .net version already taken care off by Default AppPool settings
            if(WebServerType != WebServerType.IIS7){
                RegisterAspNetVersion(virtualDirectory);
            }

            return virtualDirectory;
        }

        /// <summary>
        /// Rewrites the application's ScriptMaps so that handlers pointing at the 1.1 or 2.0
        /// framework folders point at the 4.0 folder instead. IIS 7 is skipped.
        /// </summary>
        public void RegisterAspNetVersion(VirtualDirectory virtualDirectory)
        {
            if (WebServerType == WebServerType.IIS7)
            {
                return;
            }

            if (String.IsNullOrEmpty(virtualDirectory.ApplicationPool))
            {
                throw new System.ArgumentException(String.Format("The given Virtual Directory is not specified as an IIS Application", virtualDirectory.Name));
            }

            try
            {
                DirectoryEntry virtualDirectoryEntry = null;

                //Find the virtual directory entry. Handle differently if it is in root folder or subfolder
                if (virtualDirectory.ParentDirectory.IsRootDirectory)
                {
                    virtualDirectoryEntry = FindVirtualDirectoryEntry(virtualDirectory.WebsiteName, virtualDirectory.Name, false);
                }
                else
                {
                    // The parent may be a plain web directory, so web directories are included
                    // here. The child itself must be a virtual directory.
                    DirectoryEntry parentDirectory = FindVirtualDirectoryEntry(virtualDirectory.WebsiteName, virtualDirectory.ParentDirectory.Name, true);
                    virtualDirectoryEntry = FindVirtualDirectoryEntry(parentDirectory, virtualDirectory.Name, false);
                }

                //Get the Script Maps
                var scriptMapsProp = virtualDirectoryEntry.Properties["ScriptMaps"];
                var scriptMaps = (object[])scriptMapsProp.Value;

                //Create a new script maps to handle the .net version
                var newScriptMaps = new object[scriptMaps.Length];

                var net1Version = @"v1.1.4322";
                var net2Version = @"v2.0.50727";
                var net4Version = @"v4.0.30319";


                for (int i = 0; i < scriptMaps.Length; i++)
                {
                    if (scriptMaps[i] is string)
                    {
                        var strScriptPath = scriptMaps[i] as string;

                        //If it is .net 1/2 File Path, just replace with .net 4 path
                        if (strScriptPath.Contains(net1Version) || strScriptPath.Contains(net2Version))
                        {
                            // For example, "...\Framework\v2.0.50727\aspnet_isapi.dll" becomes
                            // "...\Framework\v4.0.30319\aspnet_isapi.dll". Entries that are not
                            // strings, or that name no old version, are copied unchanged.
                            newScriptMaps[i] = strScriptPath.Replace(net1Version, net4Version).Replace(net2Version, net4Version);
                        }
                        else
                        {
                            newScriptMaps[i] = scriptMaps[i];
                        }
                    }
                    else
                    {
                        newScriptMaps[i] = scriptMaps[i];
                    }

                }

                //Re assign the property value
                scriptMapsProp.Value = newScriptMaps;
                virtualDirectoryEntry.CommitChanges();
            }
            catch (Exception ex)
            {
                throw new System.Exception(String.Format("The ASP.NET Version of the Application {0} could not be registered.", virtualDirectory.Name), ex);
            }
        }

        /// <summary>
        /// Creates a web site in the IIS Server
        /// </summary>
        /// <param name="siteName">Name of the web site</param>
        /// <param name="physicalPath">Root directory of the web site</param>
        public void CreateWebSite(string siteName, string physicalPath)
        {
            // The new id is one more than the highest existing SiteId. For example, with ids 1 and
            // 3 the new id is 4. Max throws InvalidOperationException when no sites are listed.
            string webSiteId = (this.GetWebSites().Max(itm => itm.SiteId) + 1).ToString();

            //We need  to pass these parameters to the Invoke method,
            //which does the actual adding of the website to the IIS,
            //so we put these in object[] which specifies the binding info for the website to be created

            //Note: See the MSDN help on the Invoke method for the site
            //create and other methods to understand what I am trying to do here
            var serverBindings = new object[4];
            serverBindings[0] = @"127.0.1.1:80:";
            serverBindings[1] = @"127.0.1.1:80:www.";
            serverBindings[2] = @":70:mydomain.com";
            serverBindings[3] = @":170:";

            var securebindings = new object[] { @"127.0.1.1:180:", @":270:mydomain2.com" };

            //first get a reference to the w3svc
            using (DirectoryEntry w3svc = GetDirectoryEntry("IIS://" + Domain + "/W3SVC"))
            {
                // W3SVC's class is IIsWebService. Replacing "Service" gives the child class
                // IIsWebServer. Anything else ends the method silently without creating a site.
                string schemaClassName = w3svc.SchemaClassName.ToString();

                if (!schemaClassName.EndsWith("Service"))
                {
                    return;
                }
                
                DirectoryEntries webSites = w3svc.Children;

                //Create the new web site object
                DirectoryEntry website = webSites.Add(webSiteId, schemaClassName.Replace("Service", "Server"));

                website.Properties["ServerComment"][0] = siteName;
                website.Properties["ServerBindings"].Value = serverBindings;
                website.Properties["SecureBindings"].Value = securebindings;


                //set the auto start and page size
                //You can find documentation on these and other properties here:
                //http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iisref/html/psdk/iis/ie59igtf.asp
                //http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iisref/html/psdk/iis/ie59cpd1.asp
                website.Invoke("Put", new object[] { "ServerAutoStart", 1 });
                website.Invoke("Put", new object[] { "ServerSize", 1 });
                website.CommitChanges();

                //Add the new root virtual directory
                DirectoryEntry vDirectory = website.Children.Add("Root", "IIsWebVirtualDir");

                //Set the properties of the virtual directory
                //You can find more documentation on these properties here:
                //http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iisref/html/psdk/iis/fn_createvirtualdir_params.asp
                vDirectory.Properties["Path"][0] = physicalPath;
                vDirectory.Properties["EnableDefaultDoc"][0] = true;
                vDirectory.Properties["DefaultDoc"].Value = @"default.aspx";
                vDirectory.Properties["AppIsolated"][0] = 2;
                vDirectory.Properties["AccessRead"][0] = true;
                vDirectory.Properties["AccessWrite"][0] = false;
                vDirectory.Properties["AccessScript"][0] = true;
                vDirectory.Properties["AccessFlags"].Value = (513);
                // AppRoot must name this site's own metabase path. It is built from the same id
                // used as the key above.
                vDirectory.Properties["AppRoot"][0] = @"/LM/W3SVC/" + webSiteId.ToString() + @"/Root";
                vDirectory.Properties["AuthNTLM"][0] = true;
                vDirectory.Properties["AuthAnonymous"][0] = true;
                vDirectory.CommitChanges();
            }
        }


        /// <summary>
        /// Deletes the site containing the web site name as in its ServerComment Property
        /// </summary>
        /// <param name="webSiteName">Name of the Web Site</param>
        public void DeleteWebSite(string webSiteName)
        {
            // GetDirectoryEntryOfTheWebSite returns ROOT, so its Parent is the site node being
            // removed. An unknown name throws "No Webseite".
            DirectoryEntry webSiteEntry = GetDirectoryEntryOfTheWebSite(webSiteName);

            using (DirectoryEntry w3svc = GetDirectoryEntry("IIS://" + Domain + "/W3SVC"))
            {
                w3svc.Children.Remove(webSiteEntry.Parent);
                w3svc.CommitChanges();
            }
        }

        public void DeleteVirtualDirectory(string webSiteName, string directoryName)
        {
            DirectoryEntry webSiteEntry = GetDirectoryEntryOfTheWebSite(webSiteName);

            // Search starts at the site's ROOT, and the match is removed from its own parent, so
            // nested entries are handled. A missing one (null) leaves nothing to remove.
            using (DirectoryEntry virtualDirectoryEntry = FindVirtualDirectoryEntry(webSiteEntry, directoryName, true))
            {
                if (virtualDirectoryEntry != null)
                {
                    DirectoryEntry parentEntry = virtualDirectoryEntry.Parent;
                    parentEntry.Children.Remove(virtualDirectoryEntry);
                    parentEntry.CommitChanges();
                }
            }
        }

        public void DeleteApplicationPool(string appPoolName)
        {
            DirectoryEntry appPoolEntry = GetDirectoryEntry("IIS://" + Domain + "/W3SVC/AppPools/" + appPoolName);
            using (DirectoryEntry appPoolsEntry = GetDirectoryEntry("IIS://" + Domain + "/W3SVC/AppPools"))
            {
                appPoolsEntry.Children.Remove(appPoolEntry);
                appPoolsEntry.CommitChanges();
            }
        }


        /// <summary>
        /// Returns the ServerBindings for a specified website name
        /// </summary>
        /// <param name="webSiteName">ServerComment identifying a website uniquely</param>
        /// <returns></returns>
        public List<BindingInformation> GetBindingInformation(string webSiteName)
        {
            List<BindingInformation> bindingInformations = new List<BindingInformation>();

            int webSiteId = GetWebSiteId(webSiteName);
            if (webSiteId == -1)
            {
                return bindingInformations;
            }

            string metabasePath = @"IIS://{0}/w3svc/{1}";

            DirectoryEntry site = new DirectoryEntry(string.Format(metabasePath, Domain, webSiteId));
            PropertyValueCollection serverBindingsCollection = site.Properties["ServerBindings"];
            PropertyValueCollection secureBindingsCollection = site.Properties["SecureBindings"];

            foreach (string s in serverBindingsCollection)
            {
                BindingInformation binding = new BindingInformation(ProtocolType.Http, s);
                bindingInformations.Add(binding);
            }

            foreach (string s in secureBindingsCollection)
            {
                BindingInformation binding = new BindingInformation(ProtocolType.Https, s);
                bindingInformations.Add(binding);
            }


            return bindingInformations;
        }
    }
}
