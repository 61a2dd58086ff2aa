/*
 * Runs the DataCollector's Main operations end to end inside the test process and checks each
 * result against an XML PBX data file. A class fixture writes a configuration, copies the sample
 * data into a fresh temporary root, calls Main.Init and waits for the workers; its Dispose calls
 * Main.Close and deletes the root. Each test gets its own HttpContext, whose session is filled by
 * Global.Session_Start and then by LogIn, which pulls user data through private members of the
 * first DataWorker. Call runs an operation with that context and an OperationContextScope, then
 * reads back the X-IpPbxResponseCode header. All tests share the running workers and the one data
 * file, so what one test writes stays there for the tests after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Xml.Linq;
using IpPbx.WebAccess.Contract;
using IpPbx.WebAccess.DataCollector;
using IpPbx.WebAccess.DataCollector.Core;
using IpPbx.WebAccess.DataCollector.Interface;
using IpPbx.WebAccess.Tools.Common;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataSharedLib.Types;
using Xunit;
using static IpPbx.WebAccess.Tools.Common.IpPbxWeb;
using States = IpPbx.WebAccess.Contract.PBXPhonebookStateEntry.States;

namespace Tests
{
    /// <summary>
    /// The DataCollector started in this process the way its web application starts it: Main.Init
    /// on a datacollector.config written through Settings (the server on this machine, and a second
    /// one on another machine), a copy of the sample PBX data and the userpics folders. Main.Close
    /// stops it.
    /// </summary>
    public class DataCollectorFixture : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form makes a new folder for each fixture, so two runs never share
        /// userpics or data files. Dispose deletes the folder recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "jobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This channel is never opened. Call uses it only as the IContextChannel that an
        /// OperationContextScope needs.
        /// </summary>
        public readonly IContextChannel Channel;
        /// <summary>
        /// The tests rewrite this copy of the sample data through ChangePbx and read it back
        /// through Pbx; PBX_DATA_FILE points at the same path.
        /// </summary>
        public string DataFile => Path.Combine(Root, "pbx-data.xml");

        public DataCollectorFixture()
        {
            string app = Path.Combine(Root, "ippbxdc");
            Directory.CreateDirectory(Path.Combine(Root, "userpics", "ippbx"));
            Directory.CreateDirectory(Path.Combine(Root, "userpics", "custom"));
            Directory.CreateDirectory(app);
            // web.config goes into the same folder that later becomes the application path and
            // receives datacollector.config.
            File.Copy(Repository.PathOf("002_IpPbx", "web.config"), Path.Combine(app, "web.config"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx-sample.xml"), DataFile);
            // This is set before Main.Init runs, so the variable is already in place when the
            // workers start.
            Environment.SetEnvironmentVariable("PBX_DATA_FILE", DataFile);
            // An IIS worker process has a TEMP folder; the service writes its temporary files there.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TEMP")))
            {
                Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            }

            // A config with one General row, one AppDefault row, two logins, filters and
            // exclusions, serialized by Config.Write.
            var config = new Config();
            Settings settings = config.Settings;
            Settings.GeneralRow general = settings.General.NewGeneralRow();
            general.WebPath = Root;
            // The 5 matches the reload period that WaitForPhonebook waits out.
            general.PBXPhonebookReloadTime = 5;
            general.ConnectionRetryTimeout = 0;
            // The chained assignment sets all three flags to true. The filters and exclusions
            // added below only show their effect because of these flags, and
            // NameFiltersAndExclusionsShapeThePbxPhonebook checks that effect.
            general.UseExclusions = general.UseFiltersForPBXPhonebook = general.UseFiltersForCallerLists = true;
            settings.General.AddGeneralRow(general);
            settings.AppDefault.AddAppDefaultRow(settings.AppDefault.NewAppDefaultRow());
            // Login order sets the server id: index 0 is this machine and index 1 is the other
            // one, which AnUnreachablePbxAnswersNothingAndFails selects by passing serverId 1 to
            // LogIn.
            foreach (string server in new[] { "localhost", "pbx.example.com" })
            {
                Settings.LoginsRow login = settings.Logins.NewLoginsRow();
                login.Name = server;
                login.Username = "administrator";
                login.Password = "Admin#2026";
                login.ServerAddress = server;
                // Only the first login loads the PBX phonebook, so every phonebook test depends on
                // the server at index 0.
                login.LoadPBXPhonebook = server == "localhost";
                settings.Logins.AddLoginsRow(login);
            }
            // Each filter is removed from names wherever it occurs. For example, "Dr. Weber"
            // becomes "Weber", as ApplyNameFilter shows further down.
            settings.Filters.Rows.Add("Dr. ");
            settings.Filters.Rows.Add("Pizzeria ");
            settings.Exclusions.Rows.Add("MEMU");
            settings.Exclusions.Rows.Add("Taxi#");
            settings.Exclusions.Rows.Add("support");
            // The file is written into the folder that .appPath points at below, because that is
            // where Init reads it.
            config.Write(Path.Combine(app, "datacollector.config"));

            // A channel to give the operations an OperationContext; made before any HttpContext.
            Channel = (IContextChannel)new ChannelFactory<IDataCollector>(new WebHttpBinding(), "http://127.0.0.1:9/").CreateChannel();

            // HttpRuntime.AppDomainAppPath, where Init reads its configuration, as the ASP.NET host sets it.
            AppDomain.CurrentDomain.SetData(".appPath", app + "/");
            // Init returns before the workers are ready. The loop polls every 100 ms, at most 300
            // times (30 s), until the phonebook worker is ready and the first DataWorker reports
            // OK. If time runs out, the constructor carries on without an error and tests fail
            // later.
            Main.Init();
            for (int i = 0; i < 300 && !(Main.PhonebookWorker.IsWorkerReady && Main.DataWorkerList[0].WorkerState == IpPbxUtilities.WorkerState.OK); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Teardown runs in the reverse order of setup. Main.Close stops the workers before the app
        /// path, the variable and the folder they use are removed.
        /// </summary>
        public void Dispose()
        {
            Main.Close();
            AppDomain.CurrentDomain.SetData(".appPath", null);
            Environment.SetEnvironmentVariable("PBX_DATA_FILE", null);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Each job through Main's operation in a session that holds what Global.Session_Start and then
    /// Main.Login after its licence check leave there, checked against the PBX data file.
    /// </summary>
    public class DataCollectorJobsTests : IClassFixture<DataCollectorFixture>
    {
        /// <summary>
        /// These are the UserID values of the two sample users that PbxUser looks up in the data
        /// file's users element.
        /// </summary>
        private const int Anna = 2, Marco = 3;
        /// <summary>
        /// The base64 picture that SetUserPicture uploads. Its MD5 and its text are compared with
        /// what the service reports and with what lands in the data file.
        /// </summary>
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        private readonly DataCollectorFixture _fixture;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh request and
        /// session.
        /// </summary>
        private readonly HttpContext _request = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
        /// <summary>
        /// Call sets this after every operation. It is null when the operation set no response-code
        /// header.
        /// </summary>
        private IpPbxResponseCode? _code;

        public DataCollectorJobsTests(DataCollectorFixture fixture)
        {
            _fixture = fixture;
            // Attaches an in-process session to the request: a new session with a random id, a
            // 20-minute timeout and cookie mode, writable.
            SessionStateUtility.AddHttpSessionStateToContext(_request, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // Session_Start is non-public, so it is invoked by reflection. HttpContext.Current is
            // set just for the call so that it writes into this session, then cleared again so the
            // context does not leak to other code.
            var application = new Global();
            HttpContext.Current = _request;
            typeof(Global).GetMethod("Session_Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(application, new object[] { this, EventArgs.Empty });
            HttpContext.Current = null;
        }

        /// <summary>
        /// The UserData that Login gets back once the licence check has passed (CDSlib.GetUserData on
        /// the DataWorker's connection), completed and kept in the session the way Main.Login does.
        /// </summary>
        private UserData LogIn(string name, int serverId = 0)
        {
            // Always reads through the first DataWorker, whatever serverId is, so the user data
            // comes from the local server. GetUserData is private and receives the configuration
            // view of the user id looked up by name.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var cds = (CDSlib)typeof(DataWorker).GetField("_cdsLib", Private).GetValue(Main.DataWorkerList[0]);
            var facade = (PhoneClientFacade)typeof(CDSlib).GetField("_phoneClientFacade", Private).GetValue(cds);
            var user = (UserData)typeof(CDSlib).GetMethod("GetUserData", Private)
                .Invoke(cds, new object[] { facade.GetPhoneClientConfigurationView(facade.GetUserIdByUserName(name)) });
            // The server id goes into the session and decides which DataWorker later operations
            // use. Passing 1 points them at the second login.
            user.ServerId = serverId;
            // The site and reference id come from the loaded phonebook, so the fixture must have
            // waited for the phonebook worker. For the first sample user the tests expect
            // reference id 20.
            user.PhonebookSiteId = Main.PhonebookWorker.GetPhonebookSiteId(user.UniqueSiteId);
            user.PhonebookEntryRefId = Main.PhonebookWorker.Phonebook.GetRefIdByEntityIdAndSiteId(user.UserId, user.PhonebookSiteId, PBXPhonebook.EntityType.User);
            user.ApplicationVersion = new Version(9, 20, 0, 0).ToString();
            // These are the session keys the operations read. The same UserData object is stored,
            // so a later change to the returned object, such as
            // AnUnknownUserGetsNoDataAndItsChangesFail setting UserId, is seen by later
            // operations.
            _request.Session["ServerId"] = user.ServerId;
            _request.Session["IsAuthenticated"] = user.IsAuthenticated;
            _request.Session["UserData"] = user;
            return user;
        }

        /// <summary>Runs an operation in the session's request; _code is the response code it set, if any.</summary>
        private T Call<T>(Func<Main, T> operation)
        {
            // The context is cleared in finally, even when the operation throws, so no other test
            // runs with this session.
            HttpContext.Current = _request;
            try
            {
                // The scope gives WebOperationContext.Current to the operation, and the header is
                // read inside the scope after the operation returns.
                using (new OperationContextScope(_fixture.Channel))
                {
                    // Every call gets a new Main, so anything carried from one call to the next
                    // must sit in the session or in Main's static members.
                    T result = operation(new Main());
                    string code = WebOperationContext.Current.OutgoingResponse.Headers["X-IpPbxResponseCode"];
                    // A header that is not a name or number of IpPbxResponseCode makes Enum.Parse
                    // throw, which fails the test.
                    _code = code == null ? (IpPbxResponseCode?)null : (IpPbxResponseCode)Enum.Parse(typeof(IpPbxResponseCode), code);
                    return result;
                }
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        /// <summary>
        /// Wraps the action in a Func that returns 0 and returns only the response code.
        /// </summary>
        private IpPbxResponseCode? Call(Action<Main> operation)
        {
            Call(main => { operation(main); return 0; });
            return _code;
        }

        private XElement Pbx()
        {
            // The file is reloaded on every call, so reads always see the latest ChangePbx or
            // service write.
            return XDocument.Load(_fixture.DataFile).Root;
        }

        private XElement PbxUser(int userId)
        {
            // Single throws if no user, or more than one user, has that UserID.
            return Pbx().Element("users").Elements("user").Single(u => (int)u.Attribute("UserID") == userId);
        }

        /// <summary>Changes the PBX data as its administrator does, in one step; a changed phonebook record gets the next time stamp.</summary>
        private void ChangePbx(Func<XElement, XElement> change)
        {
            // The delegate edits the document in place and returns the changed phonebook record.
            // If it returns null, no time stamp changes and the phonebook worker has nothing new
            // to pick up.
            XElement pbx = Pbx(), record = change(pbx);
            if (record != null)
            {
                // The root TimeStamp goes up by one and the record takes the same value. For
                // example, root 100 becomes 101 and the record gets "101".
                pbx.SetAttributeValue("TimeStamp", (long)pbx.Attribute("TimeStamp") + 1);
                record.SetAttributeValue("TimeStamp", pbx.Attribute("TimeStamp").Value);
            }
            // The document is written to a side file and then swapped in with File.Replace, so the
            // data file is never seen half-written. The null argument means no backup is kept.
            pbx.Save(_fixture.DataFile + ".new");
            File.Replace(_fixture.DataFile + ".new", _fixture.DataFile, null);
        }

        /// <summary>Waits until the phonebook worker, reloading every 5 s, has the PBX data as it is now.</summary>
        private void WaitForPhonebook()
        {
            // Polls every 100 ms, at most 200 times (20 s), until the worker's ServerTimeStamp
            // reaches the file's root TimeStamp. The assert then fails if the worker never got
            // there or went past it.
            long timeStamp = (long)Pbx().Attribute("TimeStamp");
            for (int i = 0; i < 200 && Main.PhonebookWorker.Phonebook.ServerTimeStamp < timeStamp; i++)
            {
                Thread.Sleep(100);
            }
            lock (Main.PhonebookWorker.Phonebook)
            {
                Assert.Equal(timeStamp, Main.PhonebookWorker.Phonebook.ServerTimeStamp);
            }
        }

        private static string Md5(byte[] data)
        {
            // Lowercase hex of the MD5, the form compared with PictureHash and FileHash.
            return string.Concat(MD5.Create().ComputeHash(data).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void UserDataIsTheUsersAndSetUserDataChangesThePassword()
        {
            LogIn("anna.keller");
            // Device data must be sent before other operations that need it. The language "de"
            // comes back as "de-de", and a DeviceAppId in Guid form is assigned.
            UserData user = Call(main => main.GetUserData(new UserDeviceData { Name = "Phone", Language = "de", TimeZoneOffset = 60 }));

            Assert.Equal(new[] { "201", "+41445552201", "300", "+41445552300", "+41791112201" },
                new[] { user.UserNumbers.Single().InternalNumber, user.UserNumbers[0].PublicNumbers.Single(),
                        user.GroupNumbers.Single().InternalNumber, user.GroupNumbers[0].PublicNumbers.Single(), user.MobileIds.Single() });
            Assert.Equal(new[] { "41", "44", "0", "00", "0" }, new[] { user.CountryCode, user.AreaCode, user.Plap, user.IntPrefix, user.LongDistPrefix });
            Assert.True(user.IsMobilityEnabled && user.CanChangeUserPicture && user.CanUploadUserPicture && !user.IsPasswordExpired);
            Assert.Equal(20, user.PhonebookEntryRefId);
            Assert.Equal("de-de", user.DeviceData.Language);
            Assert.True(Guid.TryParse(user.DeviceData.DeviceAppId, out _));

            // The new password is checked in the data file's user record, not through the service.
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetUserData("Anna#2027")));
            Assert.Equal("Anna#2027", (string)PbxUser(Anna).Attribute("Password"));
        }

        [Fact]
        public void PhonebookIsBuiltAndItsChangesComeAsStatesAndANewChecksum()
        {
            LogIn("anna.keller");
            WaitForPhonebook();
            // A session that has never fetched the full phonebook gets no single entry; the answer
            // is RetrieveFullPhonebook instead.
            Assert.Null(Call(main => main.GetPhonebookEntry(20, "")));
            Assert.Equal(IpPbxResponseCode.RetrieveFullPhonebook, _code);

            // Checksum 0 asks for the whole phonebook. The keys include the sample entries and two
            // reference ids above a million.
            PBXPhonebook full = Call(main => main.GetPhonebook(true, true, true, true, 0, 0));
            Assert.Equal(new long[] { 10, 20, 30, 40, 60, 70, 1000001, 1000002 }, full.Data.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "201", "+41445552201" }, full.Data[20].Numbers.Values.SelectMany(n => new[] { n.InternalNumber }.Concat(n.PublicNumbers.Values)));
            // Sending back the current checksum yields null, because nothing changed for this
            // session.
            Assert.Null(Call(main => main.GetPhonebook(true, true, true, true, full.Checksum, 0)));

            PBXPhonebookEntry entry = Call(main => main.GetPhonebookEntry(20, ""));
            // The expected picture is the first file element of the sample data, read from the
            // pristine copy in the test output folder.
            byte[] picture = Convert.FromBase64String(XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx-sample.xml"))
                .Root.Element("files").Element("file").Value);
            Assert.Equal(new[] { "anna.keller", Md5(picture), Convert.ToBase64String(picture) }, new[] { entry.Name, entry.PictureHash, entry.PictureData });

            // Two separate ChangePbx calls each raise the time stamp: one adds a phonebook entry
            // with RefID 73, the other sets DoNotDisturb false on another user's record.
            ChangePbx(pbx =>
            {
                pbx.Element("phonebook").Add(new XElement("entry", new XAttribute("EntryID", 4), new XAttribute("RefID", 73),
                    new XAttribute("Name", "Hotel Adler"), new XAttribute("DialNumber", "+41445550104"), new XAttribute("Description", "")));
                return pbx.Element("phonebook").Elements("entry").Last();
            });
            ChangePbx(pbx =>
            {
                XElement lea = pbx.Element("users").Elements("user").Single(u => (string)u.Attribute("Name") == "lea.meier");
                lea.SetAttributeValue("DoNotDisturb", false);
                return lea;
            });
            WaitForPhonebook();

            // The states arrive once, as reference id and state pairs: the new entry as Unknown
            // and the changed user (reference 40) as Busy. A second call right away has none and
            // answers NoContent.
            PBXPhonebookStates changes = Call(main => main.GetPhonebookStates());
            Assert.Equal(new[] { "40:" + (int)States.Busy, "73:" + (int)States.Unknown },
                changes.Data.Select(s => s.PhonebookRefId + ":" + s.StateId).OrderBy(s => s));
            Assert.Null(Call(main => main.GetPhonebookStates()));
            Assert.Equal(IpPbxResponseCode.NoContent, _code);

            // With the checksum from before the changes, a new checksum and the new entry come
            // back.
            PBXPhonebook changed = Call(main => main.GetPhonebook(true, true, true, true, full.Checksum, 0));
            Assert.NotEqual(full.Checksum, changed.Checksum);
            Assert.Equal("+41445550104", changed.Data[73].PhonebookNumber);

            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.Logout()));
            LogIn("anna.keller");
            // After logging out and in again, a fresh session gets a phonebook back even for a
            // checksum that is current, unlike the earlier call with the unchanged checksum, and
            // the checksum is the same.
            Assert.Equal(changed.Checksum, Call(main => main.GetPhonebook(true, true, true, true, changed.Checksum, 0)).Checksum);
        }

        [Fact]
        public void PersonalPhonebookHoldsTheUsersContacts()
        {
            LogIn("anna.keller");
            PersonalPhonebook contacts = Call(main => main.GetPersonalPhonebook());
            // The contacts must come in file order. Each side concatenates id, name, number and
            // hide flag, with bools printed as True or False on both sides.
            Assert.Equal(PbxUser(Anna).Elements("contact").Select(c => (string)c.Attribute("EntryID") + (string)c.Attribute("Name") + (string)c.Attribute("SearchNumber") + (bool)c.Attribute("Hide")),
                contacts.Select(c => c.Id + c.Name + c.Number + c.IsHidden));
        }

        [Fact]
        public void CallerAndRedialListsComeAfterATimestampAndAreCleared()
        {
            LogIn("anna.keller");
            // The time zone offset of 60 minutes is why DateString shows local time one hour later
            // than the entry's UTC timestamp.
            Call(main => main.GetUserData(new UserDeviceData { Language = "de", TimeZoneOffset = 60 }));
            // Only entries after this Unix-seconds timestamp are returned. The list's Timestamp is
            // that of its newest entry.
            long after = new DateTimeOffset(2026, 3, 2, 8, 15, 0, TimeSpan.Zero).ToUnixTimeSeconds();

            CallJournal calls = Call(main => main.GetCallerList(after));
            CallJournalEntry call = calls.Entries.Single();
            Assert.Equal(new DateTimeOffset(2026, 3, 3, 13, 40, 0, TimeSpan.Zero).ToUnixTimeSeconds(), calls.Timestamp);
            Assert.Equal(new[] { "Roma", "+41445550101", "201", "03.03.2026 14:40" }, new[] { call.CallingName, call.CallingNumber, call.CalledNumber, call.DateString });

            CallJournal redials = Call(main => main.GetRedialList(after));
            // Redials come in the expected order shown here, and the list's Timestamp equals the
            // first entry's.
            Assert.Equal(new[] { "Taxi Zentrale:+41445550102", "Lea Meier:203" }, redials.Entries.Select(e => e.CalledName + ":" + e.CalledNumber));
            Assert.Equal(redials.Entries[0].DateTimestamp, redials.Timestamp);

            // Timestamp 0 returns the whole journal, which mixes the types 1 and 2. Passing the
            // journal's own timestamp back leaves the Timestamp unchanged.
            CallJournal journal = Call(main => main.GetCallJournal(0));
            Assert.Equal(new short[] { 2, 1, 2, 1, 1 }, journal.Entries.Select(e => e.Type));
            Assert.Equal(redials.Timestamp, journal.Timestamp);
            Assert.Equal(journal.Timestamp, Call(main => main.GetCallJournal(journal.Timestamp)).Timestamp);

            // ClearRedialList removes only the redial elements, so the three call elements remain
            // until ClearCallJournal removes those too.
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.ClearRedialList()));
            Assert.Equal(new[] { 0, 3 }, new[] { PbxUser(Anna).Elements("redial").Count(), PbxUser(Anna).Elements("call").Count() });
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.ClearCallJournal()));
            Assert.Empty(PbxUser(Anna).Elements("call"));
            Assert.Empty(Call(main => main.GetCallJournal(0)).Entries);
        }

        [Fact]
        public void EachForwardingIsSetAndReadBack()
        {
            LogIn("marco.rossi");
            // Busy (0), NoReply (1) and Unconditional (2), in that order
            Assert.Equal(new[] { "0:False:True::0", "1:False:True::15", "2:True:True::0" },
                Call(main => main.GetForwardings()).Select(f => (int)f.TypeId + ":" + f.Enabled + ":" + f.ToVoicemail + ":" + f.Number + ":" + f.WaitTime));

            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetForwarding(new ForwardingEntry(ForwardingEntry.Type.Busy, "+41791112202", false, true))));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetForwarding(new ForwardingEntry(ForwardingEntry.Type.NoReply, "203", 25, false, true))));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetForwarding(new ForwardingEntry(ForwardingEntry.Type.Unconditional, "203", true, false))));
            // A number that is not digits is refused with BadRequest, and the Busy forwarding set
            // just before stays as it was.
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SetForwarding(new ForwardingEntry(ForwardingEntry.Type.Busy, "reception", false, true))));

            Assert.Equal(new[] { "0:True:False:+41791112202:0", "1:True:False:203:25", "2:False:True::0" },
                Call(main => main.GetForwardings()).Select(f => (int)f.TypeId + ":" + f.Enabled + ":" + f.ToVoicemail + ":" + f.Number + ":" + f.WaitTime));
            // Read from the data file's user record after the changes above.
            Assert.Equal("voicemail", (string)PbxUser(Marco).Attribute("DefaultFwdNumber"));
        }

        [Fact]
        public void DestinationNumberIsAnsweredOnceForTheMobileIdUntilItExpires()
        {
            LogIn("anna.keller");
            // The stored number is answered once for the user's mobile id; the second query gets
            // null and BadRequest.
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetDestinationNumber("203")));
            Assert.Equal("203", Call(main => main.GetDestinationNumber("+41791112201")));
            Assert.Null(_code);
            Assert.Null(Call(main => main.GetDestinationNumber("+41791112201")));
            Assert.Equal(IpPbxResponseCode.BadRequest, _code);

            int timeout = Main.ConfigData.Settings.General[0].DestinationNumberTimeout;
            // A timeout of -1 makes a newly set number already expired. The setting is shared by
            // all tests, so finally puts the old value back.
            Main.ConfigData.Settings.General[0].DestinationNumberTimeout = -1;
            try
            {
                Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetDestinationNumber("203")));
                Assert.Null(Call(main => main.GetDestinationNumber("+41791112201")));
                Assert.Equal(IpPbxResponseCode.BadRequest, _code);
            }
            finally
            {
                Main.ConfigData.Settings.General[0].DestinationNumberTimeout = timeout;
            }
        }

        [Fact]
        public void PresenceStateTextAndPictureAreSetAndSeen()
        {
            LogIn("marco.rossi");
            // The device data is sent first, before the presence changes are made.
            Call(main => main.GetUserData(new UserDeviceData { Name = "Phone", Language = "en" }));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetUserState((int)IpPbxUtilities.UserState.DoNotDisturb)));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetUserFreeText("At lunch")));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SetUserPicture(Png)));
            // Presence is read through the phonebook, so the test waits for the reload that the
            // changes cause.
            WaitForPhonebook();

            UserPresenceDataEntry presence = Call(main => main.GetUserPresenceData(""));
            Assert.True(presence.IsDND && !presence.IsAway);
            Assert.Equal((int)States.DoNotDisturb, presence.StateId);
            Assert.Equal("At lunch", presence.CurrentText);
            Assert.Equal(Md5(Convert.FromBase64String(Png)), presence.PictureHash);
            Assert.NotEmpty(presence.PictureData);
            // When the caller already has the current hash, the picture data comes back empty.
            Assert.Empty(Call(main => main.GetUserPresenceData(presence.PictureHash)).PictureData);
            // The upload is stored in the data file as a file element for this user with Category
            // user_folder.
            Assert.Equal(Png, Pbx().Element("files").Elements("file").Single(f => (int)f.Attribute("UserID") == Marco && (string)f.Attribute("Category") == "user_folder").Value);

            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.RemoveUserPicture()));
            presence = Call(main => main.GetUserPresenceData(""));
            Assert.Equal(new[] { "", "" }, new[] { presence.PictureHash, presence.PictureData });
            // After the picture is gone, a second removal answers NotFound.
            Assert.Equal(IpPbxResponseCode.NotFound, Call(main => main.RemoveUserPicture()));
        }

        [Fact]
        public void PictureWorkerCopiedThePbxUserPicturesIntoUserpics()
        {
            XElement file = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pbx-sample.xml")).Root.Element("files").Element("file");
            // The picture worker's copy of the sample picture, under the file name s1e2.png, must
            // hold the same bytes, and its recorded hash must be the MD5 of them.
            byte[] copy = File.ReadAllBytes(Path.Combine(_fixture.Root, "userpics", "ippbx", "s1e2.png"));
            Assert.Equal(file.Value, Convert.ToBase64String(copy));
            Assert.Equal(Md5(copy), Main.UserPictureWorker.UserPictures.GetUserPictureEntry(Anna, 1, "anna.keller").FileHash);
        }

        [Fact]
        public void MobileDevicesAreRegisteredAndUnregistered()
        {
            LogIn("anna.keller");
            // Reread from the data file each time it is called.
            Func<IEnumerable<string>> devices = () => PbxUser(Anna).Elements("device").Select(d => (string)d.Attribute("Name"));
            // RegisterMobileDevice registers the device named in the latest GetUserData, so each
            // registration follows its own device data.
            Call(main => main.GetUserData(new UserDeviceData { Name = "First", Language = "en" }));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.RegisterMobileDevice()));
            Call(main => main.GetUserData(new UserDeviceData { Name = "Second", Language = "en" }));
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.RegisterMobileDevice()));
            Assert.Equal(new[] { "Desk phone", "First", "Second" }, devices());

            // Unregistering removes only the current device ("Second"). UnregisterAllMobileDevices
            // keeps the pre-existing desk phone, and UnregisterAllUserDevices removes that one
            // too.
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.UnregisterMobileDevice()));
            Assert.Equal(new[] { "Desk phone", "First" }, devices());
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.UnregisterAllMobileDevices()));
            Assert.Equal(new[] { "Desk phone" }, devices());
            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.UnregisterAllUserDevices()));
            Assert.Empty(devices());
        }

        [Fact]
        public void MobileAppLogIsWrittenToTheTraceFolder()
        {
            LogIn("anna.keller");
            Call(main => main.GetUserData(new UserDeviceData { Name = "Phone", Language = "en" }));
            // beside the DataCollector's own traces
            string traces = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvodex", "Traces")).FullName;
            // Matching log files already in the folder are listed first, so the one new file can
            // be told apart from them.
            string[] before = Directory.GetFiles(traces, "IpPbxMobile_anna-*.log");
            var log = new List<LogEntry> { new LogEntry { Timestamp = "10:00:01", Level = "INFO", Message = "Started" },
                                           new LogEntry { Timestamp = "10:00:02", Level = "ERROR", Message = "Sync failed" } };

            Assert.Equal(IpPbxResponseCode.OK, Call(main => main.SendMobileAppLog(log)));
            string file = Directory.GetFiles(traces, "IpPbxMobile_anna-*.log").Except(before).Single();
            string[] lines = File.ReadAllLines(file);
            // The file is deleted before the asserts, so a failing assert still leaves nothing
            // behind.
            File.Delete(file);
            Assert.Contains("Username: anna.keller", lines);
            Assert.Contains("Device Name: Phone", lines);
            // The last two lines are the entries, each written as timestamp, level and message.
            Assert.Equal(new[] { "10:00:01 INFO Started", "10:00:02 ERROR Sync failed" }, lines.Skip(lines.Length - 2));
        }

        [Fact]
        public void NameFiltersAndExclusionsShapeThePbxPhonebook()
        {
            LogIn("anna.keller");
            PBXPhonebook phonebook = Call(main => main.GetPhonebook(true, true, true, true, 0, 0));
            string[] names = phonebook.Data.Values.Select(e => e.Name).ToArray();
            // The excluded names and the names that still carry a filter are missing, while their
            // filtered forms are present.
            Assert.Empty(names.Intersect(new[] { "MEMU", "Taxi Zentrale", "Pizzeria Roma", "Dr. Weber", "Old supplier" }));
            Assert.Equal(4, names.Intersect(new[] { "Roma", "Weber", "Support", "marco.rossi" }).Count());
            // Every occurrence of each filter is removed, and the trailing space after "Roma" is
            // kept.
            Assert.Equal("Weber Roma ", PBXPhonebookWorker.ApplyNameFilter("Dr. Weber Pizzeria Roma Dr. "));
        }

        [Theory]
        [InlineData(PhonebookStatus.Online, States.Available)]
        [InlineData(PhonebookStatus.Offline, States.Offline)]
        [InlineData(PhonebookStatus.OnThePhone, States.Busy)]
        [InlineData(PhonebookStatus.Away, States.Away)]
        [InlineData(PhonebookStatus.DoNotDisturb, States.DoNotDisturb)]
        [InlineData(PhonebookStatus.Meeting, States.InMeeting)]
        public void PhonebookStatusMapsToItsState(PhonebookStatus status, States state)
        {
            // ResolveState gives the state as an int, so the enum is cast before comparing.
            Assert.Equal((int)state, Main.PhonebookWorker.ResolveState(status));
        }

        [Fact]
        public void NumbersBecomeCanonicalByTheUsersPrefixes()
        {
            // Each key is a number as dialed and each value is the form the caller list returns.
            // For example, "05550101" gains country and area code to become "+41445550101". An
            // international number and an address with @ pass through unchanged.
            var numbers = new Dictionary<string, string>
            {
                { "000390612345", "+390612345" }, { "00445550101", "+41445550101" }, { "05550101", "+41445550101" },
                { "0112", "112" }, { "202", "202" }, { "+41791112201", "+41791112201" }, { "0203@example.com", "0203@example.com" }
            };
            ChangePbx(pbx =>
            {
                XElement marco = pbx.Element("users").Elements("user").Single(u => (int)u.Attribute("UserID") == Marco);
                // Call i gets minute i, so the later entries are newer and the list, returned
                // newest first, is compared with the values reversed.
                marco.Add(numbers.Keys.Select((number, i) => new XElement("call", new XAttribute("DateTimeUTC", new DateTime(2026, 3, 4, 8, i, 0, DateTimeKind.Utc)),
                    new XAttribute("CallingName", ""), new XAttribute("CallingNumber", number), new XAttribute("CalledName", ""), new XAttribute("CalledNumber", "202"),
                    new XAttribute("State", 1), new XAttribute("CallbackState", 0), new XAttribute("Viewed", true))));
                // Null means no time stamp is raised, because only call records change.
                return null;
            });
            LogIn("marco.rossi");
            Assert.Equal(numbers.Values.Reverse(), Call(main => main.GetCallerList(0)).Entries.Select(e => e.CallingNumber));
        }

        [Fact]
        public void EmptyOrInvalidParametersAreRefused()
        {
            // The administrator account exists on the server, so these answers come from parameter
            // checks and not from a missing user.
            LogIn("administrator");
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SetUserData(" ")));
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SetUserFreeText(null)));
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SetUserPicture("")));
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SetUserState((int)IpPbxUtilities.UserState.Ringing)));
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SetDestinationNumber("")));
            // A valid number is still refused for this user, with NumberSetupDenied rather than
            // BadRequest.
            Assert.Equal(IpPbxResponseCode.NumberSetupDenied, Call(main => main.SetDestinationNumber("203")));
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => { main.GetDestinationNumber(""); }));
            Assert.Equal(IpPbxResponseCode.BadRequest, Call(main => main.SendMobileAppLog(null)));
            // A null log is BadRequest, while an empty list is NoContent. Likewise, a phonebook
            // request that asks for no parts is NoContent.
            Assert.Equal(IpPbxResponseCode.NoContent, Call(main => main.SendMobileAppLog(new List<LogEntry>())));
            Assert.Equal(IpPbxResponseCode.NoContent, Call(main => { main.GetPhonebook(false, false, false, false, 0, 0); }));
        }

        [Fact]
        public void AnUnknownUserGetsNoDataAndItsChangesFail()
        {
            // The UserId is changed on the object already stored in the session, so the operations
            // look up user 99, who is not in the data.
            LogIn("anna.keller").UserId = 99;
            Assert.Null(Call(main => main.GetForwardings()));
            Assert.Null(Call(main => main.GetCallerList(0)));
            Assert.Equal(IpPbxResponseCode.InternalServerError, Call(main => main.SetUserFreeText("x")));
            Assert.Equal(IpPbxResponseCode.InternalServerError, Call(main => main.ClearRedialList()));
        }

        [Fact]
        public void AnUnreachablePbxAnswersNothingAndFails()
        {
            // Server id 1 selects the second login, the one configured for another machine, which
            // the fixture never reached.
            LogIn("anna.keller", 1);
            Assert.Null(Call(main => main.GetPersonalPhonebook()));
            Assert.Null(Call(main => main.GetForwardings()));
            Assert.Equal(IpPbxResponseCode.InternalServerError, Call(main => main.ClearCallerList()));
            // Removing the picture reports ServerConnectionLost, while clearing the caller list
            // reports InternalServerError.
            Assert.Equal(IpPbxResponseCode.ServerConnectionLost, Call(main => main.RemoveUserPicture()));
        }
    }
}
