/*
 * Checks IISManagementServices and WAConfigWizard.ConfigureIIS against a metabase held in an XML
 * file whose path comes from the IIS_METABASE_FILE environment variable. The constructor copies
 * the seed into a fresh temp folder and points the variable at it, and Dispose undoes both. Tests
 * change the metabase through DirectoryEntry and CommitChanges, then read it back through a new
 * IISManagementServices or the Read helper. The wizard tests also set the static
 * WAConfigWizard.ConfigData and IISManager, so that state outlives each test.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IpPbx.WebAccess.Tools.IIS;
using Wizard;
using Xunit;

namespace Tests
{
    /// <summary>Each test works on its own copy of the metabase seed.</summary>
    public class IisTests : IDisposable
    {
        /// <summary>
        /// The site name as the seed stores it; the first test looks it up in lowercase, which
        /// shows that site names are matched without regard to case.
        /// </summary>
        private const string Site = "Default Web Site";
        /// <summary>
        /// The GUID is new for each instance, and xUnit builds one instance per test, so no two
        /// tests share a metabase copy.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "iis-" + Guid.NewGuid().ToString("N"));

        public IisTests()
        {
            Directory.CreateDirectory(_root);
            File.Copy(Repository.PathOf("stubs", "IisMetabase", "metabase-seed.xml"), Path.Combine(_root, "metabase.xml"));
            // Must be set before any IISManagementServices or DirectoryEntry is created, since the
            // test with a missing file shows that the server type follows this variable.
            Environment.SetEnvironmentVariable("IIS_METABASE_FILE", Path.Combine(_root, "metabase.xml"));
        }

        public void Dispose()
        {
            // Cleared before the folder is deleted, so no later read follows a path that no longer
            // exists.
            Environment.SetEnvironmentVariable("IIS_METABASE_FILE", null);
            Directory.Delete(_root, true);
        }


        private static object Read(string key, string property)
        {
            return new DirectoryEntry("IIS://localhost/W3SVC/" + key).Properties[property].Value;
        }

        [Fact]
        public void SitesAndBindingsComeFromTheMetabase()
        {
            var iis = new IISManagementServices();
            Assert.Equal(WebServerType.IIS7, iis.WebServerType);
            var site = Assert.Single(iis.GetWebSites());
            Assert.Equal(Site, site.SiteName);
            Assert.Equal(1, site.SiteId);

            // The lowercase name finds the site, while an unknown site gives an empty result
            // rather than an exception.
            var binding = Assert.Single(iis.GetBindingInformation("default web site"));
            Assert.Equal(ProtocolType.Http, binding.ProtocolType);
            Assert.Equal(new[] { "http://127.0.0.1:8080" }, binding.URLs);
            Assert.Empty(iis.GetBindingInformation("No Such Site"));
        }

        [Fact]
        public void BindingsGiveTheProtocolOfEachUrl()
        {
            var site = new DirectoryEntry("IIS://localhost/W3SVC/1");
            site.Properties["ServerBindings"].Value = new object[] { "127.0.0.1:80:", ":81:www.site.example" };
            site.Properties["SecureBindings"][0] = ":443:www.site.example";
            // Writes the change to the metabase file, which the new IISManagementServices below
            // then reads.
            site.CommitChanges();

            var bindings = new IISManagementServices().GetBindingInformation(Site);
            Assert.Equal(new[] { "http://127.0.0.1", "http://www.site.example:81", "https://www.site.example" }, bindings.SelectMany(b => b.URLs));
            Assert.Equal(new[] { ProtocolType.Http, ProtocolType.Http, ProtocolType.Https }, bindings.Select(b => b.ProtocolType).ToArray());
        }

        [Fact]
        public void AnAlreadyConfiguredMetabaseIsReusedNotDuplicated()
        {
            SetUpWizard(false);
            Assert.True(WAConfigWizard.ConfigureIIS());
            var iis = new IISManagementServices();
            string dataCollector = WAConfigWizard.ConfigData.Directories.DataCollector;

            // Asking for the pool in other casing returns the existing pool under its stored name
            // instead of adding one, so the count stays at two.
            Assert.Equal("IpPbxAppPool", iis.CreateAppPool("IPPBXAPPPOOL").Name);
            Assert.Equal(2, iis.GetApplicationPools().Count);
            // Creating what ConfigureIIS already made throws, and Assert.Throws demands exactly
            // System.Exception, not a subclass.
            Assert.Throws<Exception>(() => iis.CreateVirtualDirectory(Site, "iwa", _root));
            Assert.Throws<Exception>(() => iis.CreateApplicationFromSubDirectory(Site, "iwa", dataCollector, "IpPbxAppPool"));
            // The existing iwa keeps its path under www, not the root passed to the failed create
            // call.
            Assert.Equal(Path.Combine(_root, "www"), iis.FindVirtualDirectory(Site, "iwa").Path);
            Assert.Null(iis.FindVirtualDirectory("No Such Site", "iwa"));
        }

        [Fact]
        public void WithoutAMetabaseTheServerIsUnknownAndHasNoPools()
        {
            Environment.SetEnvironmentVariable("IIS_METABASE_FILE", Path.Combine(_root, "none.xml"));
            var iis = new IISManagementServices();
            // Without a metabase file the server type is Unknown and the pool list is empty, yet
            // listing the sites throws.
            Assert.Equal(WebServerType.Unknown, iis.WebServerType);
            Assert.Empty(iis.GetApplicationPools());
            Assert.ThrowsAny<Exception>(() => iis.GetWebSites());
        }

        /// <summary>The wizard's state for ConfigureIIS: the seed's site, its folders under the test root and the DataCollector's web.config.</summary>
        private string SetUpWizard(bool soap)
        {
            // Config derives its folders from this exe path, so the DataCollector folder lands
            // under the test root and is deleted with it.
            WAConfigWizard.ConfigData = new Config(Path.Combine(_root, "Wizard", "WAConfigWizard.exe")) { SelectedIISWebsite = Site, EnableSoap = soap };
            WAConfigWizard.IISManager = new IISManagementServices();
            Directory.CreateDirectory(WAConfigWizard.ConfigData.Directories.DataCollector);
            string webConfig = Path.Combine(WAConfigWizard.ConfigData.Directories.DataCollector, "web.config");
            // ConfigureIIS rewrites this copy's endpoints to match the site's bindings.
            File.Copy(Repository.PathOf("002_IpPbx", "web.config"), webConfig);
            return webConfig;
        }

        private static string[] Endpoints(string webConfig)
        {
            // Takes the endpoint names of the one service element; Single throws if web.config
            // holds no service or several.
            return XDocument.Load(webConfig).Descendants("service").Single().Elements("endpoint").Select(e => (string)e.Attribute("name")).ToArray();
        }

        [Theory]
        [InlineData(7)]
        [InlineData(10)]
        public void WizardConfiguresIisOnAFreshAndOnAConfiguredMetabase(int iisVersion)
        {
            var info = new DirectoryEntry("IIS://localhost/W3SVC/INFO");
            // Runs with major versions 7 and 10 to check that both lead to the same configuration.
            info.Properties["MajorIISVersionNumber"].Value = iisVersion;
            info.CommitChanges();
            string webConfig = SetUpWizard(false);
            Assert.True(WAConfigWizard.ConfigureIIS());
            var iis = new IISManagementServices();
            Assert.Equal("IpPbxAppPool", iis.GetApplicationPool("ippbxapppool").Name);
            Assert.Equal("v4.0", Read("AppPools/IpPbxAppPool", "ManagedRuntimeVersion"));
            var main = iis.FindVirtualDirectory(Site, "iwa");
            Assert.Equal(Path.Combine(_root, "www"), main.Path);
            // iwa stays a virtual directory in DefaultAppPool, while ippbxdc below it is an
            // application of its own in IpPbxAppPool, with AppRoot set to its metabase path.
            Assert.Equal("DefaultAppPool", main.ApplicationPool);
            var app = iis.FindVirtualDirectory(Site, "ippbxdc");
            Assert.Equal(WAConfigWizard.ConfigData.Directories.DataCollector, app.Path);
            Assert.Equal("IpPbxAppPool", app.ApplicationPool);
            Assert.Equal("iwa", app.ParentDirectory.Name);
            Assert.Equal(Site, app.WebsiteName);
            Assert.Equal("/LM/W3SVC/1/ROOT/iwa/ippbxdc", Read("1/ROOT/iwa/ippbxdc", "AppRoot"));
            // The seed has a single HTTP binding and SOAP is off, so only the web HTTP endpoint
            // remains.
            Assert.Equal(new[] { "webHttpBindingEndpoint" }, Endpoints(webConfig));

            string metabase = File.ReadAllText(Environment.GetEnvironmentVariable("IIS_METABASE_FILE"));
            // A second run on the configured metabase must leave the file byte for byte unchanged.
            Assert.True(WAConfigWizard.ConfigureIIS());
            Assert.Equal(metabase, File.ReadAllText(Environment.GetEnvironmentVariable("IIS_METABASE_FILE")));

            File.Delete(webConfig);
            Assert.False(WAConfigWizard.ConfigureIIS());
        }

        [Theory]
        [InlineData("127.0.0.1:8080:", null, false, "webHttpBindingEndpoint")]
        [InlineData(null, "127.0.0.1:8443:", true, "webHttpsBindingEndpoint basicHttpsBindingEndpoint")]
        [InlineData("127.0.0.1:8080:", "127.0.0.1:8443:", true, "webHttpBindingEndpoint webHttpsBindingEndpoint basicHttpBindingEndpoint basicHttpsBindingEndpoint")]
        [InlineData(null, null, true, null)]
        public void WebConfigEndpointsFollowTheSiteBindings(string http, string https, bool soap, string endpoints)
        {
            var site = new DirectoryEntry("IIS://localhost/W3SVC/1");
            // A null value leaves the site without that kind of binding.
            site.Properties["ServerBindings"].Value = http;
            site.Properties["SecureBindings"].Value = https;
            site.CommitChanges();
            string webConfig = SetUpWizard(soap);
            string before = File.ReadAllText(webConfig);

            Assert.True(WAConfigWizard.ConfigureIIS());
            if (endpoints == null)
            {
                // With no binding, ConfigureIIS still reports success but leaves web.config
                // untouched.
                Assert.Equal(before, File.ReadAllText(webConfig));
                return;
            }
            Assert.Equal(endpoints.Split(' '), Endpoints(webConfig));
            // The serviceMetadata element is present exactly when SOAP is enabled.
            Assert.Equal(soap, XDocument.Load(webConfig).Descendants("serviceMetadata").Any());
        }
    }
}
