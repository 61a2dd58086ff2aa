/*
 * Runs the built DataCollector web service in a child mono process on a loopback port and calls it
 * over HTTP. DataCollectorHost copies the build output and the sample PBX data into a temp root,
 * points the copy's WebPath there, starts the host process and polls until GetServerList answers
 * OK. Each test class gets one host through IClassFixture, and all its tests share it.
 * SoapDataCollectorHost is a second fixture type whose host first has the wizard rewrite
 * web.config with SOAP enabled. Those tests call the SOAP endpoint at main.svc/soap and the REST
 * endpoint of the same host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Wizard;
using Xunit;
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;

namespace Tests
{
    /// <summary>
    /// The IIS stand-in on a free loopback port, serving a copy of the built DataCollector folder
    /// (build/www/ippbxdc) with its WebPath moved to the copy, on a copy of the sample PBX data.
    /// </summary>
    public class DataCollectorHost : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "dc-" + Guid.NewGuid().ToString("N"));
        private readonly Process _host;
        public readonly string Url;

        public DataCollectorHost() : this(false)
        {
        }

        /// <param name="soap">The wizard's Finish rewrites the copy's web.config with SOAP enabled.</param>
        protected DataCollectorHost(bool soap)
        {
            string built = Repository.PathOf("build", "www", "ippbxdc");
            string www = Path.Combine(_root, "www"), app = Path.Combine(www, "ippbxdc");
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the path below the build folder, with its leading separator;
                // /r/build/www/ippbxdc/bin/a.dll becomes <app>/bin/a.dll.
                string copy = app + file.Substring(built.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Directory.CreateDirectory(Path.Combine(www, "userpics", "ippbx"));
            Directory.CreateDirectory(Path.Combine(www, "userpics", "custom"));
            var config = new XmlDocument();
            config.Load(Path.Combine(app, "datacollector.config"));
            // Redirects WebPath to the temp www, so the service writes its files, such as
            // userpics, under the temp root and not in the repository.
            config.SelectSingleNode("/Settings/General/WebPath").InnerText = www;
            config.Save(Path.Combine(app, "datacollector.config"));
            // The host gets a private copy of the sample data, so changes it makes stay in the
            // temp root.
            File.Copy(Repository.PathOf("stubs", "SWConfigDataClientLib", "pbx-sample.xml"), Path.Combine(_root, "pbx-data.xml"));
            if (soap)
            {
                // ConfigData is static wizard state, set here before WriteWebConfig is called for
                // HTTP.
                WAConfigWizard.ConfigData = new Config(Path.Combine(_root, "Wizard", "WAConfigWizard.exe")) { EnableSoap = true };
                WAConfigWizard.WriteWebConfig(WAConfigWizard.WebProtocolConfig.HTTP);
            }

            // Port 0 lets the OS pick a free port. The listener is stopped at once so the host
            // process can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port + "/iwa/ippbxdc/main.svc/";

            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}",
                Repository.PathOf("stubs", "IisHost", "bin", "Debug", "net48", "IisHost.exe"), app, port));
            start.UseShellExecute = false;
            // The path of the copied sample data reaches the host process through this environment
            // variable.
            start.EnvironmentVariables["PBX_DATA_FILE"] = Path.Combine(_root, "pbx-data.xml");
            _host = Process.Start(start);

            // The service answers ServiceUnavailable until its workers have started.
            for (int i = 0; i < 120 && Get(new HttpClient(), "GetServerList").StatusCode != HttpStatusCode.OK; i++)
            {
                // At most 120 tries one second apart. After that the constructor returns anyway,
                // and the tests then fail on their own requests.
                Thread.Sleep(1000);
            }
        }

        public HttpResponseMessage Get(HttpClient client, string call)
        {
            try
            {
                // .Result wraps a refused connection in AggregateException. Get maps that to
                // ServiceUnavailable, so the startup loop keeps polling while nothing listens yet.
                return client.GetAsync(Url + call).Result;
            }
            catch (AggregateException)
            {
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
        }

        public void Dispose()
        {
            _host.Kill();
            // Waiting for the exit lets the process release the copied files before the folder is
            // deleted.
            _host.WaitForExit();
            Directory.Delete(_root, true);
        }
    }

    public class DataCollectorHttpTests : IClassFixture<DataCollectorHost>
    {
        private readonly DataCollectorHost _host;

        public DataCollectorHttpTests(DataCollectorHost host)
        {
            _host = host;
        }

        /// <summary>A client that keeps its session cookie across requests.</summary>
        internal static HttpClient Session()
        {
            // Login compares against the nonce fetched earlier, which is only possible if both
            // requests carry the same session cookie.
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        }

        private static IpPbxResponseCode Code(HttpResponseMessage response)
        {
            // Single throws if the header is missing or repeated, and Enum.Parse throws on a name
            // the enum lacks, so either fails the test.
            return (IpPbxResponseCode)Enum.Parse(typeof(IpPbxResponseCode), response.Headers.GetValues("X-IpPbxResponseCode").Single());
        }

        private HttpResponseMessage Login(HttpClient session, string hashedPassword, string appVersion)
        {
            // The JSON is built by concatenation, so the arguments must not contain quotes.
            // ServerId 0 names the first configured server.
            string json = "{\"Username\":\"administrator\",\"HashedPassword\":\"" + hashedPassword +
                          "\",\"ServerId\":0,\"AppVersion\":\"" + appVersion + "\"}";
            return session.PostAsync(_host.Url + "Login", new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        internal static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        internal static string Hash(string text)
        {
            // SHA-256 of the UTF-8 bytes as 64 lower-case hex digits; callers hash the nonce
            // followed by the password.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        [Fact]
        public void ServerListNamesTheConfiguredServer()
        {
            HttpResponseMessage response = _host.Get(new HttpClient(), "GetServerList");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<Name>IpPbx</Name>", Text(response));
        }

        [Fact]
        public void LoginChecksNonceVersionAndPasswordBeforeTheLicence()
        {
            HttpClient session = Session();
            // No nonce has been fetched in this session yet, so the request is refused as
            // BadRequest.
            Assert.Equal(IpPbxResponseCode.BadRequest, Code(Login(session, Hash("x"), "9.20.0.0")));
            // Same request, older version: the answer is UnsupportedAppVersion rather than
            // BadRequest, so the version is checked before the nonce.
            Assert.Equal(IpPbxResponseCode.UnsupportedAppVersion, Code(Login(session, Hash("x"), "9.19.0.0")));

            var nonce = new XmlDocument();
            nonce.LoadXml(Text(_host.Get(session, "GetNonce")));
            // A hash over the right nonce with a wrong password gives e470.
            Assert.Equal(IpPbxResponseCode.e470, Code(Login(session, Hash(nonce.InnerText + "wrong"), "9.20.0.0")));
            // The correct password passes the password check; the service then refuses with e475
            // and HTTP 400.
            HttpResponseMessage refused = Login(session, Hash(nonce.InnerText + "Admin#2026"), "9.20.0.0");
            Assert.Equal(IpPbxResponseCode.e475, Code(refused));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        }

        [Fact]
        public void DestinationNumberAnswersTheTestIdAndRefusesAnUnknownOne()
        {
            HttpResponseMessage test = _host.Get(new HttpClient(), "GetDestinationNumber?id=test");
            Assert.Equal(HttpStatusCode.OK, test.StatusCode);
            Assert.Equal(IpPbxResponseCode.OK, Code(test));
            // An id the service doesn't know is refused with BadRequest.
            Assert.Equal(IpPbxResponseCode.BadRequest, Code(_host.Get(new HttpClient(), "GetDestinationNumber?id=unknown")));
        }

        [Fact]
        public void CallsBehindLoginAnswerUnauthorizedWithoutIt()
        {
            // A fresh session that never logged in gets HTTP 401 together with the Unauthorized
            // response code.
            HttpResponseMessage response = _host.Get(Session(), "GetForwardings");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal(IpPbxResponseCode.Unauthorized, Code(response));
        }
    }

    /// <summary>
    /// A separate fixture type makes xUnit build a second host, the only one using the protected
    /// SOAP constructor.
    /// </summary>
    public class SoapDataCollectorHost : DataCollectorHost
    {
        public SoapDataCollectorHost() : base(true)
        {
        }
    }

    public class DataCollectorSoapTests : IClassFixture<SoapDataCollectorHost>
    {
        private readonly DataCollectorHost _host;

        public DataCollectorSoapTests(SoapDataCollectorHost host)
        {
            _host = host;
        }

        /// <summary>A SOAP 1.1 call of the basicHttpBinding endpoint at main.svc/soap.</summary>
        private HttpResponseMessage Soap(HttpClient session, string operation, string body)
        {
            var content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + body + "</s:Body></s:Envelope>",
                Encoding.UTF8, "text/xml");
            // basicHttpBinding picks the operation from this quoted SOAPAction, made of the
            // contract namespace, the interface and the operation name.
            content.Headers.Add("SOAPAction", "\"http://tempuri.org/IDataCollector/" + operation + "\"");
            return session.PostAsync(_host.Url + "soap", content).Result;
        }

        private static string Result(HttpResponseMessage response, string element)
        {
            // Matching on the local name ignores namespaces. Single throws unless exactly one such
            // element exists.
            return XDocument.Parse(DataCollectorHttpTests.Text(response)).Descendants().Single(e => e.Name.LocalName == element).Value;
        }

        [Fact]
        public void WizardWrittenSoapEndpointAnswersBesideTheRestOne()
        {
            HttpClient session = DataCollectorHttpTests.Session();
            Assert.Equal("IpPbx", Result(Soap(session, "GetServerList", "<GetServerList xmlns=\"http://tempuri.org/\"/>"), "Name"));

            string nonce = Result(Soap(session, "GetNonce", "<GetNonce xmlns=\"http://tempuri.org/\"/>"), "GetNonceResult");
            // The loginData members are in alphabetical order, the order DataContractSerializer
            // expects by default.
            HttpResponseMessage login = Soap(session, "Login", "<Login xmlns=\"http://tempuri.org/\"><loginData xmlns:a=\"http://schemas.datacontract.org/2004/07/IpPbx.WebAccess.Contract\">" +
                "<a:AppVersion>9.20.0.0</a:AppVersion><a:HashedPassword>" + DataCollectorHttpTests.Hash(nonce + "Admin#2026") +
                "</a:HashedPassword><a:ServerId>0</a:ServerId><a:Username>administrator</a:Username></loginData></Login>");
            // The numeric code comes in the X-IpPbxResponseCodeId header; 475 is the same refusal
            // the REST login gets.
            Assert.Equal("475", login.Headers.GetValues("X-IpPbxResponseCodeId").Single());

            // After the SOAP calls, the REST endpoint of this host still answers OK.
            Assert.Equal(HttpStatusCode.OK, _host.Get(new HttpClient(), "GetServerList").StatusCode);
        }
    }
}
