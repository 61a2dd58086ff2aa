// Stand-in for the vendor's PBX client library and the PBX server behind it: the data types the
// callers read and fill. Records are filled from the server's data file (PbxServer).
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using SWConfigDataClientLib.Proxies.InternalNumbers;
using SWConfigDataSharedLib.Types;
using SWConfigDataSharedLib.Utilities;

namespace SWConfigDataClientLib
{
    /// <summary>A result list; CreateSortableFilterCollection gives a copy the caller may keep.</summary>
    public class SCollection<T, TSortable> : List<T> where TSortable : List<T>, new()
    {
        public SCollection(IEnumerable<T> items) : base(items)
        {
        }

        public TSortable CreateSortableFilterCollection()
        {
            var copy = new TSortable();
            copy.AddRange(this);
            return copy;
        }
    }
}

namespace SWConfigDataClientLib.Data
{
    /// <summary>Sort columns of a filter; the server returns records in their stored order.</summary>
    public class OrderByList : List<string>
    {
    }
}

namespace SWConfigDataClientLib.Proxies.ComplexDataTypes
{
    /// <summary>A user record for UpdateUser: only the fields that were set are written.</summary>
    public class UserEntry
    {
        internal readonly Dictionary<string, object> SetFields = new Dictionary<string, object>();

        public UserEntry()
        {
            InternalNumberEntryCollection = new List<InternalNumberEntry>();
        }

        public List<InternalNumberEntry> InternalNumberEntryCollection { get; private set; }

        public string FwdOnBusyNumber { get { return (string)Get("FwdOnBusyNumber"); } set { SetFields["FwdOnBusyNumber"] = value; } }
        public int bFwdOnBusy { get { return (int)Get("bFwdOnBusy"); } set { SetFields["bFwdOnBusy"] = value; } }
        public string FwdOnNoAnswerNumber { get { return (string)Get("FwdOnNoAnswerNumber"); } set { SetFields["FwdOnNoAnswerNumber"] = value; } }
        public int FwdOnNoAnswerTimeout { get { return (int)Get("FwdOnNoAnswerTimeout"); } set { SetFields["FwdOnNoAnswerTimeout"] = value; } }
        public int bFwdOnNoAnswer { get { return (int)Get("bFwdOnNoAnswer"); } set { SetFields["bFwdOnNoAnswer"] = value; } }
        public string DefaultFwdNumber { get { return (string)Get("DefaultFwdNumber"); } set { SetFields["DefaultFwdNumber"] = value; } }
        public int bDefaultFwd { get { return (int)Get("bDefaultFwd"); } set { SetFields["bDefaultFwd"] = value; } }

        private object Get(string field)
        {
            object value;
            return SetFields.TryGetValue(field, out value) ? value : null;
        }
    }

    /// <summary>
    /// A user's phone client configuration as stored: each field is the user's attribute of that
    /// name, or the server-wide one (location settings) when the user has none; Is...Null is true
    /// when neither exists.
    /// </summary>
    public class PhoneClientViewEntry
    {
        private readonly XElement _user;
        private readonly XElement _pbx;

        internal PhoneClientViewEntry(XElement user)
        {
            _user = new XElement(user);
            _pbx = new XElement(user.Document.Root.Name, user.Document.Root.Attributes());
        }

        private string Value(string field)
        {
            var attribute = _user.Attribute(field) ?? _pbx.Attribute(field);
            return attribute == null ? null : attribute.Value;
        }

        private bool Flag(string field) { return XmlConvert.ToBoolean(Value(field)); }
        private int Number(string field) { return XmlConvert.ToInt32(Value(field)); }

        public int UserID { get { return Number("UserID"); } }
        public string Name { get { return Value("Name"); } }
        public string EMailAddress { get { return Value("EMailAddress"); } }
        public bool IsEMailAddressNull { get { return Value("EMailAddress") == null; } }
        public bool bLocked { get { return Flag("bLocked"); } }
        public bool IsbLockedNull { get { return Value("bLocked") == null; } }
        public bool IpPbxLoginAllowed { get { return Flag("IpPbxLoginAllowed"); } }
        public bool IsIpPbxLoginAllowedNull { get { return Value("IpPbxLoginAllowed") == null; } }
        public byte PasswordPolicyEnabled { get { return XmlConvert.ToByte(Value("PasswordPolicyEnabled")); } }
        public bool IsPasswordPolicyEnabledNull { get { return Value("PasswordPolicyEnabled") == null; } }
        public bool PasswordExpired { get { return Flag("PasswordExpired"); } }
        public bool IsPasswordExpiredNull { get { return Value("PasswordExpired") == null; } }
        public bool MobileExtensionEnabled { get { return Flag("MobileExtensionEnabled"); } }
        public bool IsMobileExtensionEnabledNull { get { return Value("MobileExtensionEnabled") == null; } }
        public int MaxPhoneCallListLen { get { return Number("MaxPhoneCallListLen"); } }
        public int MaxRedialListLen { get { return Number("MaxRedialListLen"); } }
        public string AreaCode { get { return Value("AreaCode"); } }
        public string CountryCode { get { return Value("CountryCode"); } }
        public string PublicAccessPrefixes { get { return Value("PublicAccessPrefixes"); } }
        public string InternationalCallPrefix { get { return Value("InternationalCallPrefix"); } }
        public string LongDistCallPrefix { get { return Value("LongDistCallPrefix"); } }
        public int bFwdOnBusy { get { return Number("bFwdOnBusy"); } }
        public bool IsbFwdOnBusyNull { get { return Value("bFwdOnBusy") == null; } }
        public string FwdOnBusyNumber { get { return Value("FwdOnBusyNumber"); } }
        public bool IsFwdOnBusyNumberNull { get { return Value("FwdOnBusyNumber") == null; } }
        public int bFwdOnNoAnswer { get { return Number("bFwdOnNoAnswer"); } }
        public bool IsbFwdOnNoAnswerNull { get { return Value("bFwdOnNoAnswer") == null; } }
        public string FwdOnNoAnswerNumber { get { return Value("FwdOnNoAnswerNumber"); } }
        public bool IsFwdOnNoAnswerNumberNull { get { return Value("FwdOnNoAnswerNumber") == null; } }
        public int FwdOnNoAnswerTimeout { get { return Number("FwdOnNoAnswerTimeout"); } }
        public int bDefaultFwd { get { return Number("bDefaultFwd"); } }
        public bool IsbDefaultFwdNull { get { return Value("bDefaultFwd") == null; } }
        public string DefaultFwdNumber { get { return Value("DefaultFwdNumber"); } }
        public bool IsDefaultFwdNumberNull { get { return Value("DefaultFwdNumber") == null; } }
    }
}

namespace SWConfigDataClientLib.Proxies.Admin
{
    public class ConnectedSiteEntry
    {
        public int ConnectedIpPbxID { get; internal set; }
        public Guid SiteGUID { get; internal set; }
        public bool IsLocalSite { get; internal set; }
    }

    public class ConnectedSiteEntrySortableCollection : List<ConnectedSiteEntry>
    {
    }
}

namespace SWConfigDataClientLib.Proxies.Files
{
    public enum FileScope
    {
        only_user,
        with_user,
        UserPicture_Local
    }

    public enum PreDefinedFileCategory
    {
        user_folder,
        user_folder_avatar
    }

    public class FileListEntry
    {
        public int FileID { get; internal set; }
        public string Name { get; internal set; }
        public int UserID { get; internal set; }
        public FileScope Scope { get; internal set; }
        public SDateTime LastModificationUTC { get; internal set; }
    }

    public class FileListEntrySortableCollection : List<FileListEntry>
    {
    }
}

namespace SWConfigDataClientLib.Proxies.PhoneClient
{
    public class UserPhoneCallListEntry
    {
        public SDateTime DateTimeUTC { get; internal set; }
        public string CallingName { get; internal set; }
        public string CallingNumber { get; internal set; }
        public string CalledName { get; internal set; }
        public string CalledNumber { get; internal set; }
        public int State { get; internal set; }
        public int CallbackState { get; internal set; }
        public bool Viewed { get; internal set; }
    }

    public class UserPhoneCallListEntrySortableCollection : List<UserPhoneCallListEntry>
    {
    }

    public class RedialItemEntry
    {
        public int Id { get; internal set; }
        public SDateTime DateTimeUTC { get; internal set; }
        public string Name { get; internal set; }
        public string Number { get; internal set; }
    }

    public class RedialItemEntrySortableCollection : List<RedialItemEntry>
    {
    }

    /// <summary>One internal number of a user, or of a group the user belongs to, with one of its public numbers.</summary>
    public class UserNumberMappingEntry
    {
        public string InternalNumber { get; internal set; }
        public string PublicNumber { get; internal set; }
        public bool GroupNumber { get; internal set; }
    }

    public class UserProfileElement
    {
        public int ValueInt { get; internal set; }
    }

    /// <summary>
    /// The roles as callers importing this namespace name them (WSPhoneClientFacade.BuildInRoles.X):
    /// the same values as SWConfigDataClientLib.WSPhoneClientFacade.BuildInRoles.
    /// </summary>
    public static class WSPhoneClientFacade
    {
        public static class BuildInRoles
        {
            public const global::SWConfigDataClientLib.WSPhoneClientFacade.BuildInRoles Administrator =
                global::SWConfigDataClientLib.WSPhoneClientFacade.BuildInRoles.Administrator;
        }
    }
}

namespace SWConfigDataClientLib.Proxies.UserPhoneBook
{
    /// <summary>An entry of a user's personal phonebook.</summary>
    public class UserPhoneBookEntry
    {
        public int EntryID { get; internal set; }
        public int UserID { get; internal set; }
        public string Name { get; internal set; }
        public string SearchNumber { get; internal set; }
        public bool Hide { get; internal set; }
    }

    public class UserPhoneBookEntrySortableCollection : List<UserPhoneBookEntry>
    {
    }
}

namespace SWConfigDataClientLib.Proxies.InternalNumbers
{
    public class InternalNumberEntry
    {
        public InternalNumberEntry()
        {
            PublicNumberEntryCollection = new List<PublicNumberEntry>();
        }

        public int InternalNumberID { get; internal set; }
        public string Number { get; internal set; }
        public List<PublicNumberEntry> PublicNumberEntryCollection { get; private set; }
    }

    public class PublicNumberEntry
    {
        public string Number { get; internal set; }
    }
}

namespace SWConfigDataClientLib.WSPhoneClientFacade
{
    public enum BuildInRoles
    {
        Administrator
    }
}

namespace SWConfigDataClientLib.WSUserPhoneBook
{
    /// <summary>Who a phonebook record belongs to.</summary>
    public class TPBXQualifiedEntityID
    {
        public int m_iEntityID;
        public int m_iSiteID;
        public QualilifiedEntityType m_eQualifiedEntityType;
    }

    /// <summary>The fields every phonebook record has: owner, reference and time of its last change.</summary>
    public class TPBXPhonebookRecord
    {
        public TPBXQualifiedEntityID m_EntityID;
        public long m_lRefID;
        public long m_lTimeStamp;
    }

    public class TPBXPhonebookUserData : TPBXPhonebookRecord
    {
        public string m_strName;
        public string m_strEmail;
        public string m_strDescription;
    }

    public class TPBXPhonebookGroupData : TPBXPhonebookRecord
    {
        public string m_strName;
        public string m_strDescription;
    }

    public class TPBXEditablePhonebookEntryData : TPBXPhonebookRecord
    {
        public string m_strName;
        public string m_strDialNumber;
        public string m_strDescription;
        public bool m_bHide;
    }

    public class TPBXPhonebookInternalNumberData : TPBXPhonebookRecord
    {
        public int m_iInternalNumberId;
        public string m_strNumber;
        public bool m_bHide;
    }

    public class TPBXPhonebookPublicNumberData : TPBXPhonebookInternalNumberData
    {
    }

    public class TPBXPhonebookExternalNumberData : TPBXPhonebookRecord
    {
        public string m_strNumber;
        public bool m_bHide;
    }

    public class TPBXPhonebookSiteData : TPBXPhonebookRecord
    {
        public string m_strName;
    }

    public class TPBXPhonebookStatusEntry2 : TPBXPhonebookRecord
    {
        public PhonebookStatus m_eStatus;
    }

    public class TPBXPhonebookRichStatusEntry : TPBXPhonebookRecord
    {
        public string m_sAwayText;
        public bool m_bUnconditionalForwarding;
        public bool m_bUnconditionalForwardingToVoiceMail;
        public string m_sForwardingNumber;
    }
}
