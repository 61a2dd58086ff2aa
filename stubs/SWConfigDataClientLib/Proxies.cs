// Stand-in for the vendor's PBX client library and the PBX server behind it: the library's
// manager and proxies. A proxy is handed out only for this machine's server and a known user
// with the right password; each call is a request on the server's state (PbxServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SWConfigDataClientLib.Data;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.ComplexDataTypes;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataClientLib.Proxies.InternalNumbers;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.UserPhoneBook;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataClientLib.WSPhoneClientFacade;
using SWConfigDataClientLib.WSUserPhoneBook;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Types;
using SWConfigDataSharedLib.Utilities;

namespace SWConfigDataClientLib
{
    /// <summary>A proxy to the server, signed in as one user until FreeForReuse hands it back.</summary>
    public abstract class SProxyObject
    {
        public enum AuthenticationMode
        {
            UsernameAndPassword,
            SSOTFromSWxSec,
            Windows,
            Implicit
        }

        public enum BaseProtocol
        {
            Http,
            http = Http
        }

        private int? _userId;

        internal int UserId
        {
            get
            {
                if (_userId == null)
                {
                    throw new InvalidOperationException("The proxy has been freed.");
                }
                return _userId.Value;
            }
            set { _userId = value; }
        }

        public void FreeForReuse()
        {
            _userId = null;
        }

        internal static XElement Snapshot(int userId)
        {
            return PbxServer.Run(false, pbx => new XElement(PbxServer.User(pbx, userId)));
        }
    }

    /// <summary>
    /// Creates the proxies. Each one signs in with Username and Password at WSBaseUrl, which must
    /// be this machine; there are no Windows accounts, so a sign-in without them is refused.
    /// </summary>
    public class LibManager
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string WSBaseUrl { get; set; }
        public SProxyObject.AuthenticationMode AuthenticationMode { get; set; }
        public SProxyObject.BaseProtocol BaseProtocol { get; set; }

        public AdminFacade GetAdminFacade() { return SignIn(new AdminFacade()); }
        public PhoneClientFacade GetPhoneClientFacade() { return SignIn(new PhoneClientFacade()); }
        public FilesFacade GetFilesFacade() { return SignIn(new FilesFacade()); }
        public UserPhoneBookEnum GetUserPhoneBookEnum() { return SignIn(new UserPhoneBookEnum()); }
        public UserEnum GetUserEnum() { return SignIn(new UserEnum()); }
        public InternalNumberEnum GetInternalNumberEnum() { return SignIn(new InternalNumberEnum()); }
        public GlobalConfigItems GetGlobalConfigItems() { return SignIn(new GlobalConfigItems()); }

        /// <summary>The manager holds nothing between requests.</summary>
        public void FreeForReuse()
        {
        }

        private T SignIn<T>(T proxy) where T : SProxyObject
        {
            PbxServer.CheckAddress(WSBaseUrl);
            proxy.UserId = PbxServer.Run(false, pbx =>
            {
                var user = pbx.Element("users").Elements("user").FirstOrDefault(u => (string)u.Attribute("Name") == Username);
                if (user == null || string.IsNullOrEmpty(Password) || (string)user.Attribute("Password") != Password)
                {
                    throw new SSecurityAccessException("Wrong user name or password.");
                }
                return (int)user.Attribute("UserID");
            });
            return proxy;
        }
    }
}

namespace SWConfigDataClientLib.Proxies.Admin
{
    public class AdminFacade : SProxyObject
    {
        public SCollection<ConnectedSiteEntry, ConnectedSiteEntrySortableCollection> GetConnectedSites()
        {
            return PbxServer.Run(false, pbx => new SCollection<ConnectedSiteEntry, ConnectedSiteEntrySortableCollection>(
                pbx.Element("sites").Elements("site").Select(s => new ConnectedSiteEntry
                {
                    ConnectedIpPbxID = (int)s.Attribute("ConnectedIpPbxID"),
                    SiteGUID = (Guid)s.Attribute("SiteGUID"),
                    IsLocalSite = (bool)s.Attribute("IsLocalSite")
                }).ToList()));
        }

        /// <summary>Logs the user off every device, mobile or not.</summary>
        public void ForceLogoffUser(int userId)
        {
            PbxServer.Run(true, pbx => PbxServer.User(pbx, userId).Elements("device").Remove());
        }
    }
}

namespace SWConfigDataClientLib.Proxies.PhoneClient
{
    public class PhoneClientFacade : SProxyObject
    {
        public int GetCurrentUserID()
        {
            return UserId;
        }

        public bool HasRole(BuildInRoles role)
        {
            return Snapshot(UserId).Elements("role").Any(r => r.Value == role.ToString());
        }

        /// <summary>0 when there is no such user.</summary>
        public int GetUserIdByUserName(string userName)
        {
            return PbxServer.Run(false, pbx => pbx.Element("users").Elements("user")
                .Where(u => (string)u.Attribute("Name") == userName).Select(u => (int)u.Attribute("UserID")).FirstOrDefault());
        }

        public PhoneClientViewEntry GetPhoneClientConfigurationView(int userId)
        {
            return PbxServer.Run(false, pbx => new PhoneClientViewEntry(PbxServer.User(pbx, userId)));
        }

        /// <summary>
        /// The client proves the password with a hash: the lower-case hex SHA-256 of the nonce
        /// followed by the password (UTF-8). A match clears the failed attempts.
        /// </summary>
        public int CheckIpPbxUserAuthenticationEx(string userName, string hashedPassword, string nonce)
        {
            return PbxServer.Run(true, pbx =>
            {
                var user = PbxServer.User(pbx, userName);
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(nonce + (string)user.Attribute("Password")));
                    if (BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() != hashedPassword)
                    {
                        throw new SSecurityAccessException("The password does not match.");
                    }
                }
                user.SetAttributeValue("FailedLoginAttempts", 0);
                return (int)user.Attribute("UserID");
            });
        }

        /// <summary>Counts a failed login; at the server's limit the account is locked.</summary>
        public void IncreaseFailedLoginAttempts(string userName, out bool accountLocked)
        {
            accountLocked = PbxServer.Run(true, pbx =>
            {
                var user = PbxServer.User(pbx, userName);
                var attempts = ((int?)user.Attribute("FailedLoginAttempts") ?? 0) + 1;
                user.SetAttributeValue("FailedLoginAttempts", attempts);
                if (attempts >= (int)pbx.Attribute("MaxFailedLoginAttempts"))
                {
                    user.SetAttributeValue("bLocked", true);
                }
                return (bool?)user.Attribute("bLocked") ?? false;
            });
        }

        /// <summary>Fills in whether each feature is enabled for the user. No feature is licensed (see Feature).</summary>
        public void CheckFeatureList(int userId, FeatureList features)
        {
            var user = Snapshot(userId);
            foreach (var feature in features.Values)
            {
                feature.Enabled = user.Elements("feature").Any(f => f.Value == feature.Name);
            }
        }

        public int GetLocalSiteId()
        {
            return PbxServer.Run(false, pbx => (int)PbxServer.LocalSite(pbx).Attribute("ConnectedIpPbxID"));
        }

        public SCollection<UserNumberMappingEntry, List<UserNumberMappingEntry>> GetUserAndGroupMappings(int userId)
        {
            return PbxServer.Run(false, pbx =>
            {
                var user = PbxServer.User(pbx, userId);
                var groups = pbx.Element("groups").Elements("group").Where(g => g.Elements("member").Any(m => (int)m == userId));
                return new SCollection<UserNumberMappingEntry, List<UserNumberMappingEntry>>(
                    new[] { user }.Concat(groups).SelectMany(owner => owner.Elements("internal")).SelectMany(number =>
                        number.Elements("public").Select(p => (string)p.Attribute("Number")).DefaultIfEmpty(string.Empty)
                            .Select(publicNumber => new UserNumberMappingEntry
                            {
                                InternalNumber = (string)number.Attribute("Number"),
                                PublicNumber = publicNumber,
                                GroupNumber = number.Parent.Name == "group"
                            })).ToList());
            });
        }

        /// <summary>The user's mobile numbers.</summary>
        public SStringList GetUserMINs(int userId)
        {
            var list = new SStringList();
            list.AddRange(Snapshot(userId).Elements("mobile").Select(m => (string)m.Attribute("Number")));
            return list;
        }

        /// <summary>The asked elements the user's profile has.</summary>
        public Dictionary<string, UserProfileElement> GetUserProfileElements(int userId, SStringList names)
        {
            return Snapshot(userId).Elements("profile").Where(p => names.Contains((string)p.Attribute("Name")))
                .ToDictionary(p => (string)p.Attribute("Name"), p => new UserProfileElement { ValueInt = (int)p.Attribute("ValueInt") });
        }

        public void SetPassword(int userId, string newPassword, bool mustChangePassword)
        {
            PbxServer.Run(true, pbx =>
            {
                var user = PbxServer.User(pbx, userId);
                user.SetAttributeValue("Password", newPassword);
                user.SetAttributeValue("PasswordExpired", mustChangePassword);
            });
        }

        /// <summary>Writes the fields set on the entry; the user's phonebook state changes with them.</summary>
        public void UpdateUser(int userId, UserEntry userEntry)
        {
            PbxServer.Run(true, pbx =>
            {
                var user = PbxServer.User(pbx, userId);
                foreach (var field in userEntry.SetFields)
                {
                    user.SetAttributeValue(field.Key, field.Value);
                }
                PbxServer.Touch(pbx, user);
            });
        }

        /// <summary>The user's calls, newest first.</summary>
        public SCollection<UserPhoneCallListEntry, UserPhoneCallListEntrySortableCollection> GetUserPhoneCallList(int userId, bool onlyNotViewed)
        {
            return new SCollection<UserPhoneCallListEntry, UserPhoneCallListEntrySortableCollection>(Snapshot(userId).Elements("call")
                .Where(c => !onlyNotViewed || !(bool)c.Attribute("Viewed"))
                .Select(c => new UserPhoneCallListEntry
                {
                    DateTimeUTC = new SDateTime((DateTime)c.Attribute("DateTimeUTC")),
                    CallingName = (string)c.Attribute("CallingName"),
                    CallingNumber = (string)c.Attribute("CallingNumber"),
                    CalledName = (string)c.Attribute("CalledName"),
                    CalledNumber = (string)c.Attribute("CalledNumber"),
                    State = (int)c.Attribute("State"),
                    CallbackState = (int)c.Attribute("CallbackState"),
                    Viewed = (bool)c.Attribute("Viewed")
                }).OrderByDescending(c => c.DateTimeUTC.DateTime));
        }

        public void DeleteUserPhoneCalls(int userId)
        {
            PbxServer.Run(true, pbx => PbxServer.User(pbx, userId).Elements("call").Remove());
        }

        /// <summary>The numbers the user dialled, newest first.</summary>
        public SCollection<RedialItemEntry, RedialItemEntrySortableCollection> GetRedialItems(int userId)
        {
            return new SCollection<RedialItemEntry, RedialItemEntrySortableCollection>(Snapshot(userId).Elements("redial")
                .Select(r => new RedialItemEntry
                {
                    Id = (int)r.Attribute("Id"),
                    DateTimeUTC = new SDateTime((DateTime)r.Attribute("DateTimeUTC")),
                    Name = (string)r.Attribute("Name"),
                    Number = (string)r.Attribute("Number")
                }).OrderByDescending(r => r.DateTimeUTC.DateTime));
        }

        public void DeleteRedialItems(int userId)
        {
            PbxServer.Run(true, pbx => PbxServer.User(pbx, userId).Elements("redial").Remove());
        }

        /// <summary>Away and do-not-disturb hold until their expiration; the result is the free text.</summary>
        public string GetUserPresenceDataEx(int userId, out bool isAway, out bool isDnd, out SDateTime expiration)
        {
            var user = Snapshot(userId);
            isAway = IsActive(user, "Away");
            isDnd = IsActive(user, "DoNotDisturb");
            expiration = new SDateTime((DateTime?)user.Attribute("PresenceExpiration") ?? DateTime.MaxValue);
            return (string)user.Attribute("FreeText") ?? string.Empty;
        }

        internal static bool IsActive(XElement user, string state)
        {
            return ((bool?)user.Attribute(state) ?? false) &&
                   ((DateTime?)user.Attribute("PresenceExpiration") ?? DateTime.MaxValue) > DateTime.UtcNow;
        }

        public void SetUserPresenceData(int userId, bool isAway, bool isDnd, SDateTime expiration)
        {
            SetUserAttributes(userId, true, "Away", isAway, "DoNotDisturb", isDnd, "PresenceExpiration", expiration.DateTime);
        }

        /// <summary>Takes the user's devices out of their own away state.</summary>
        public void ResetDeviceAwayState(int userId)
        {
            PbxServer.Run(true, pbx =>
            {
                foreach (var device in PbxServer.User(pbx, userId).Elements("device"))
                {
                    device.SetAttributeValue("Away", false);
                }
            });
        }

        public void SetUserFreeText(int userId, string freeText)
        {
            SetUserAttributes(userId, true, "FreeText", freeText);
        }

        public string GetUserAppointmentText(int userId, out SDateTime expiration)
        {
            var user = Snapshot(userId);
            expiration = new SDateTime((DateTime?)user.Attribute("AppointmentExpiration") ?? DateTime.MinValue);
            return (string)user.Attribute("AppointmentText") ?? string.Empty;
        }

        public void SetUserAppointmentText(int userId, string text, SDateTime expiration)
        {
            SetUserAttributes(userId, false, "AppointmentText", text, "AppointmentExpiration", expiration.DateTime);
        }

        /// <summary>Registers a mobile device by its session id; registering it again updates it.</summary>
        public void RegisterMobileDevice(int userId, string deviceName, string deviceSessionId, string ipAddress, string pushToken,
                                         string version, string language, string os, string osVersion)
        {
            PbxServer.Run(true, pbx =>
            {
                var user = PbxServer.User(pbx, userId);
                user.Elements("device").Where(d => (string)d.Attribute("SessionId") == deviceSessionId).Remove();
                user.Add(new XElement("device", new XAttribute("SessionId", deviceSessionId), new XAttribute("Name", deviceName ?? ""),
                    new XAttribute("Mobile", true), new XAttribute("IpAddress", ipAddress ?? ""), new XAttribute("PushToken", pushToken ?? ""),
                    new XAttribute("Version", version ?? ""), new XAttribute("Language", language ?? ""),
                    new XAttribute("OS", os ?? ""), new XAttribute("OSVersion", osVersion ?? "")));
            });
        }

        public void UnregisterMobileDevice(int userId, string deviceSessionId)
        {
            PbxServer.Run(true, pbx => PbxServer.User(pbx, userId).Elements("device")
                .Where(d => (string)d.Attribute("SessionId") == deviceSessionId).Remove());
        }

        public void UnregisterAllMobileDevices(int userId)
        {
            PbxServer.Run(true, pbx => PbxServer.User(pbx, userId).Elements("device").Where(d => (bool)d.Attribute("Mobile")).Remove());
        }

        /// <summary>Sets attributes (name, value pairs) of a user; phonebook state changes mark the user changed.</summary>
        private static void SetUserAttributes(int userId, bool phonebookState, params object[] namesAndValues)
        {
            PbxServer.Run(true, pbx =>
            {
                var user = PbxServer.User(pbx, userId);
                for (var i = 0; i < namesAndValues.Length; i += 2)
                {
                    user.SetAttributeValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
                if (phonebookState)
                {
                    PbxServer.Touch(pbx, user);
                }
            });
        }
    }
}

namespace SWConfigDataClientLib.Proxies.Files
{
    /// <summary>
    /// The server's files. A file stored in a user's folder is named by the site and the user:
    /// &lt;siteId&gt;AS&lt;userId&gt; with the extension of the name it was added with. Local
    /// copies go to the folder pbx-files beside the data file.
    /// </summary>
    public class FilesFacade : SProxyObject
    {
        /// <summary>
        /// The files of a category whose names match the filter (% matches anything): only_user
        /// gives the files of the given user, with_user those of every user. The last flag is not
        /// interpreted.
        /// </summary>
        public SCollection<FileListEntry, FileListEntrySortableCollection> GetFileList(string filter, FileScope scope, PreDefinedFileCategory category, int userId, bool flag)
        {
            var pattern = new Regex("^" + Regex.Escape(filter).Replace("%", ".*") + "$", RegexOptions.IgnoreCase);
            return PbxServer.Run(false, pbx => new SCollection<FileListEntry, FileListEntrySortableCollection>(
                pbx.Element("files").Elements("file")
                    .Where(f => (string)f.Attribute("Category") == category.ToString() && pattern.IsMatch((string)f.Attribute("Name")) &&
                                (scope != FileScope.only_user || (int)f.Attribute("UserID") == userId))
                    .Select(f => new FileListEntry
                    {
                        FileID = (int)f.Attribute("FileID"),
                        Name = (string)f.Attribute("Name"),
                        UserID = (int)f.Attribute("UserID"),
                        Scope = (FileScope)Enum.Parse(typeof(FileScope), (string)f.Attribute("Scope")),
                        LastModificationUTC = new SDateTime((DateTime)f.Attribute("LastModificationUTC"))
                    }).ToList()));
        }

        /// <summary>Writes the file's content to the local copy folder and returns that path.</summary>
        public string GetIpPbxFile(FileListEntry fileEntry)
        {
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PbxServer.DataFile)), "pbx-files");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileEntry.FileID + "_" + fileEntry.Name);
            File.WriteAllBytes(path, Content(fileEntry.FileID));
            return path;
        }

        public void GetIpPbxFileCopy(FileListEntry fileEntry, string targetPath, bool overwrite, bool createFolder)
        {
            if (createFolder)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            }
            if (!overwrite && File.Exists(targetPath))
            {
                throw new IOException("The file exists: " + targetPath);
            }
            File.WriteAllBytes(targetPath, Content(fileEntry.FileID));
        }

        /// <summary>Adds the content of sourceFile; the flags and texts besides the description are not kept.</summary>
        public int AddIpPbxFile(string name, FileScope scope, PreDefinedFileCategory category, int userId, bool isPublic, bool isSelectable,
                                string description, bool isReadOnly, bool isHidden, string comment, string sourceFile, bool overwrite)
        {
            var content = Convert.ToBase64String(File.ReadAllBytes(sourceFile));
            return PbxServer.Run(true, pbx =>
            {
                var files = pbx.Element("files");
                var fileId = files.Elements("file").Select(f => (int)f.Attribute("FileID")).DefaultIfEmpty(0).Max() + 1;
                if (category == PreDefinedFileCategory.user_folder)
                {
                    name = PbxServer.LocalSite(pbx).Attribute("ConnectedIpPbxID").Value + "AS" + userId + Path.GetExtension(name);
                }
                files.Add(new XElement("file", new XAttribute("FileID", fileId), new XAttribute("Name", name),
                    new XAttribute("Category", category), new XAttribute("Scope", scope), new XAttribute("UserID", userId),
                    new XAttribute("Description", description ?? ""), new XAttribute("LastModificationUTC", DateTime.UtcNow), content));
                return fileId;
            });
        }

        public void DeleteIpPbxFile(int fileId)
        {
            PbxServer.Run(true, pbx => pbx.Element("files").Elements("file").Where(f => (int)f.Attribute("FileID") == fileId).Remove());
        }

        private static byte[] Content(int fileId)
        {
            return PbxServer.Run(false, pbx => Convert.FromBase64String(
                pbx.Element("files").Elements("file").Single(f => (int)f.Attribute("FileID") == fileId).Value));
        }
    }
}

namespace SWConfigDataClientLib.Proxies.UserPhoneBook
{
    public class UserPhoneBookEnum : SProxyObject
    {
        public SCollection<UserPhoneBookEntry, UserPhoneBookEntrySortableCollection> PrimaryCollection { get; private set; }

        /// <summary>Fills PrimaryCollection with the user's personal phonebook.</summary>
        public void ExecuteFilterAll(int userId, OrderByList orderBy, bool withHidden)
        {
            PrimaryCollection = new SCollection<UserPhoneBookEntry, UserPhoneBookEntrySortableCollection>(Snapshot(userId).Elements("contact")
                .Where(c => withHidden || !(bool)c.Attribute("Hide"))
                .Select(c => new UserPhoneBookEntry
                {
                    EntryID = (int)c.Attribute("EntryID"),
                    UserID = userId,
                    Name = (string)c.Attribute("Name"),
                    SearchNumber = (string)c.Attribute("SearchNumber"),
                    Hide = (bool)c.Attribute("Hide")
                }));
        }

        /// <summary>
        /// The PBX phonebook of the local site: users, groups, global entries, their numbers and
        /// the users' states. Unless allEntries is set, only records changed after timeStamp;
        /// records never changed through the server come with full loads only. Nothing is ever
        /// deleted from it, so deletedEntries is empty. The first argument is not interpreted.
        /// </summary>
        public void GetPBXPhonebookElements2(int filter, bool allEntries, bool withStatus, bool withRichStatus, long timeStamp,
            out long[] deletedEntries, out TPBXPhonebookExternalNumberData[] externalNumbers, out TPBXEditablePhonebookEntryData[] phonebookEntries,
            out TPBXPhonebookInternalNumberData[] internalNumbers, out TPBXPhonebookPublicNumberData[] publicNumbers,
            out TPBXPhonebookUserData[] users, out TPBXPhonebookGroupData[] groups, out TPBXPhonebookSiteData[] sites,
            out TPBXPhonebookStatusEntry2[] states, out TPBXPhonebookRichStatusEntry[] richStates, out long serverTimeStamp, out long serverProcessRef)
        {
            var pbx = PbxServer.Run(false, root => new XElement(root));
            var site = (int)pbx.Element("sites").Elements("site").First(s => (bool)s.Attribute("IsLocalSite")).Attribute("ConnectedIpPbxID");
            Func<XElement, bool> changed = e => allEntries || ((long?)e.Attribute("TimeStamp") ?? 0) > timeStamp;
            var userElements = pbx.Element("users").Elements("user").ToList();
            var owners = userElements.Concat(pbx.Element("groups").Elements("group")).ToList();

            deletedEntries = new long[0];
            users = userElements.Where(changed).Select(u => Record(new TPBXPhonebookUserData
            {
                m_strName = (string)u.Attribute("Name"),
                m_strEmail = (string)u.Attribute("EMailAddress"),
                m_strDescription = (string)u.Attribute("Description") ?? string.Empty
            }, u, u, site)).ToArray();
            groups = pbx.Element("groups").Elements("group").Where(changed).Select(g => Record(new TPBXPhonebookGroupData
            {
                m_strName = (string)g.Attribute("Name"),
                m_strDescription = (string)g.Attribute("Description") ?? string.Empty
            }, g, g, site)).ToArray();
            phonebookEntries = pbx.Element("phonebook").Elements("entry").Where(changed).Select(e => Record(new TPBXEditablePhonebookEntryData
            {
                m_strName = (string)e.Attribute("Name"),
                m_strDialNumber = (string)e.Attribute("DialNumber"),
                m_strDescription = (string)e.Attribute("Description") ?? string.Empty,
                m_bHide = (bool?)e.Attribute("Hide") ?? false
            }, e, e, site)).ToArray();
            internalNumbers = owners.SelectMany(o => o.Elements("internal")).Where(changed).Select(n => Record(new TPBXPhonebookInternalNumberData
            {
                m_iInternalNumberId = (int)n.Attribute("InternalNumberID"),
                m_strNumber = (string)n.Attribute("Number"),
                m_bHide = (bool?)n.Attribute("Hide") ?? false
            }, n, n.Parent, site)).ToArray();
            publicNumbers = owners.SelectMany(o => o.Elements("internal").Elements("public")).Where(changed).Select(p => Record(new TPBXPhonebookPublicNumberData
            {
                m_iInternalNumberId = (int)p.Parent.Attribute("InternalNumberID"),
                m_strNumber = (string)p.Attribute("Number"),
                m_bHide = (bool?)p.Attribute("Hide") ?? false
            }, p, p.Parent.Parent, site)).ToArray();
            externalNumbers = userElements.SelectMany(u => u.Elements("mobile")).Where(changed).Select(m => Record(new TPBXPhonebookExternalNumberData
            {
                m_strNumber = (string)m.Attribute("Number"),
                m_bHide = (bool?)m.Attribute("Hide") ?? false
            }, m, m.Parent, site)).ToArray();
            sites = pbx.Element("sites").Elements("site").Where(changed).Select(s => Record(new TPBXPhonebookSiteData
            {
                m_strName = (string)s.Attribute("Name")
            }, s, s, (int)s.Attribute("ConnectedIpPbxID"))).ToArray();
            states = userElements.Where(u => withStatus && changed(u)).Select(u => Record(new TPBXPhonebookStatusEntry2
            {
                m_eStatus = PhoneClientFacade.IsActive(u, "DoNotDisturb") ? PhonebookStatus.DoNotDisturb
                          : PhoneClientFacade.IsActive(u, "Away") ? PhonebookStatus.Away
                          : (PhonebookStatus)Enum.Parse(typeof(PhonebookStatus), (string)u.Attribute("Status") ?? "Offline")
            }, u, u, site)).ToArray();
            richStates = userElements.Where(u => withRichStatus && changed(u)).Select(u => Record(new TPBXPhonebookRichStatusEntry
            {
                m_sAwayText = (string)u.Attribute("FreeText") ?? string.Empty,
                m_bUnconditionalForwarding = ((int?)u.Attribute("bDefaultFwd") ?? 0) != 0,
                m_bUnconditionalForwardingToVoiceMail = (string)u.Attribute("DefaultFwdNumber") == "voicemail",
                m_sForwardingNumber = (string)u.Attribute("DefaultFwdNumber") ?? string.Empty
            }, u, u, site)).ToArray();
            serverTimeStamp = (long)pbx.Attribute("TimeStamp");
            serverProcessRef = (long)pbx.Attribute("ProcessRef");
        }

        /// <summary>Fills the fields every record has from its element and its owner (user, group, entry or site).</summary>
        private static T Record<T>(T record, XElement element, XElement owner, int siteId) where T : TPBXPhonebookRecord
        {
            var kind = owner.Name.LocalName;
            record.m_EntityID = new TPBXQualifiedEntityID
            {
                m_iEntityID = (int)owner.Attribute(kind == "user" ? "UserID" : kind == "group" ? "GroupID" : kind == "entry" ? "EntryID" : "ConnectedIpPbxID"),
                m_iSiteID = siteId,
                m_eQualifiedEntityType = kind == "user" ? QualilifiedEntityType.Ipphone : kind == "group" ? QualilifiedEntityType.UserGroup
                                       : kind == "entry" ? QualilifiedEntityType.Global : QualilifiedEntityType.PhonebookSite
            };
            record.m_lRefID = (long)element.Attribute("RefID");
            record.m_lTimeStamp = (long?)element.Attribute("TimeStamp") ?? 0;
            return record;
        }
    }
}

namespace SWConfigDataClientLib.Proxies.Users
{
    public class UserEnum : SProxyObject
    {
        public List<UserEntry> PrimaryCollection { get; private set; }

        /// <summary>Fills PrimaryCollection with the users of that name and their internal numbers.</summary>
        public void ExecuteInternalNameFilter(string name, OrderByList orderBy)
        {
            PrimaryCollection = PbxServer.Run(false, pbx => pbx.Element("users").Elements("user").Where(u => (string)u.Attribute("Name") == name)
                .Select(u =>
                {
                    var entry = new UserEntry();
                    entry.InternalNumberEntryCollection.AddRange(u.Elements("internal").Select(InternalNumberEnum.Entry));
                    return entry;
                }).ToList());
        }
    }
}

namespace SWConfigDataClientLib.Proxies.InternalNumbers
{
    public class InternalNumberEnum : SProxyObject
    {
        public List<InternalNumberEntry> PrimaryCollection { get; private set; }

        /// <summary>Fills PrimaryCollection with the internal number of that id (a user's or a group's) and its public numbers.</summary>
        public void ExecuteIDFilter(int internalNumberId)
        {
            PrimaryCollection = PbxServer.Run(false, pbx => pbx.Descendants("internal")
                .Where(n => (int)n.Attribute("InternalNumberID") == internalNumberId).Select(Entry).ToList());
        }

        internal static InternalNumberEntry Entry(XElement number)
        {
            var entry = new InternalNumberEntry { InternalNumberID = (int)number.Attribute("InternalNumberID"), Number = (string)number.Attribute("Number") };
            entry.PublicNumberEntryCollection.AddRange(number.Elements("public").Select(p => new PublicNumberEntry { Number = (string)p.Attribute("Number") }));
            return entry;
        }
    }
}

namespace SWConfigDataClientLib.Proxies.GlobalConfig
{
    public class GlobalConfigItems : SProxyObject
    {
        public string ReadGlobalConfigStringItem(string section, string subSection, string key, string defaultValue)
        {
            return PbxServer.Run(false, pbx => (string)Item(pbx, section, subSection, key) ?? defaultValue);
        }

        /// <summary>Sets the item, adding it when missing.</summary>
        public void WriteGlobalConfigItem(string section, string subSection, string key, string value)
        {
            PbxServer.Run(true, pbx =>
            {
                var item = Item(pbx, section, subSection, key);
                if (item == null)
                {
                    item = new XElement("item", new XAttribute("Section", section), new XAttribute("SubSection", subSection), new XAttribute("Key", key));
                    pbx.Element("globalConfig").Add(item);
                }
                item.Value = value;
            });
        }

        private static XElement Item(XElement pbx, string section, string subSection, string key)
        {
            return pbx.Element("globalConfig").Elements("item").FirstOrDefault(i =>
                (string)i.Attribute("Section") == section && (string)i.Attribute("SubSection") == subSection && (string)i.Attribute("Key") == key);
        }
    }
}
