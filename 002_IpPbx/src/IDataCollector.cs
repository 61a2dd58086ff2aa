/*
 * Declares the WCF web contract for a phone-system client: server list, nonce, login and logout,
 * user data, phonebooks, call journals, forwardings, presence and device registration. Nearly
 * every operation is an HTTP GET whose arguments come from short query keys bound by UriTemplate.
 * Only SetUserPicture and SendMobileAppLog take their input from a POST body.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

/// <summary>
/// NotAllowed makes WCF refuse any session on this contract, so no state is tied to a channel at
/// the service-model level.
/// </summary>
[ServiceContract(SessionMode = SessionMode.NotAllowed)]
public interface IDataCollector
{
    /// <summary>
    /// With no UriTemplate, WebInvoke maps the operation to a path equal to its method name, so
    /// this is reached as GET GetServerList.
    /// </summary>
    [WebInvoke(Method = "GET")]
    [OperationContract]
    IpPbxServer GetServerList();

    [WebInvoke(Method = "GET")]
    [OperationContract]
    string GetNonce();

    [OperationContract]
	[WebInvoke(Method = "GET", UriTemplate = "Login?u={username}&p={password}&s={serverId}&v={appVersion}&l={language}")]
    string Login(string username, string password, string serverId, string appVersion, string language);

    [OperationContract]
    [WebInvoke(Method = "GET")]
    void Logout();

    [WebInvoke(Method = "GET", UriTemplate = "GetUserData?a={deviceAppId}&t={timeOffset}&n={name}&o={os}&v={osVersion}")]
    [OperationContract]
    UserData GetUserData(string deviceAppId, string timeOffset, string name, string os, string osVersion);

    /// <summary>
    /// Unlike the string parameters elsewhere, refId is a long, so WCF converts the id text before
    /// the method runs, and text that is not a valid long fails at that point.
    /// </summary>
    [WebInvoke(Method = "GET", UriTemplate = "GetPhonebookEntry?id={refId}&h={pictureHash}")]
    [OperationContract]
    PBXPhonebookEntry GetPhonebookEntry(long refId, string pictureHash);

    [OperationContract]
    [WebInvoke(Method = "GET", UriTemplate = "GetPhonebook?p={addPersonalPhonebook}")]
    PBXPhonebook GetPhonebook(string addPersonalPhonebook);

    [WebInvoke(Method = "GET")]
    [OperationContract]
    PBXPhonebookStates GetPhonebookStates();

    [OperationContract]
    [WebInvoke(Method = "GET")]
    PersonalPhonebook GetPersonalPhonebook();

    [OperationContract]
    [WebInvoke(Method = "GET", UriTemplate = "GetCallerList?t={timestamp}")]
    CallJournal GetCallerList(string timestamp);

    [WebInvoke(Method = "GET")]
    [OperationContract]
    bool ClearCallerList();

    [WebInvoke(Method = "GET", UriTemplate = "GetRedialList?t={timestamp}")]
    [OperationContract]
    CallJournal GetRedialList(string timestamp);

    [OperationContract]
    [WebInvoke(Method = "GET")]
    bool ClearRedialList();

    [WebInvoke(Method = "GET", UriTemplate = "GetCallJournal?t={timestamp}")]
    [OperationContract]
    CallJournal GetCallJournal(string timestamp);

    [WebInvoke(Method = "GET")]
    [OperationContract]
    bool ClearCallJournal();

    [OperationContract]
    [WebInvoke(Method = "GET")]
    Forwardings GetForwardings();

    /// <summary>
    /// All five forwarding settings arrive as raw strings, including the wait time and both flags.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "GET", UriTemplate = "SetForwarding?t={type}&d={number}&w={waitTime}&v={toVoicemail}&e={isEnabled}")]
    bool SetForwarding(string type, string number, string waitTime, string toVoicemail, string isEnabled);

    [WebInvoke(Method = "GET", UriTemplate = "GetDestinationNumber?id={mobileId}")]
    [OperationContract]
    string GetDestinationNumber(string mobileId);

    [OperationContract]
    [WebInvoke(Method = "GET", UriTemplate = "SetDestinationNumber?n={number}")]
    bool SetDestinationNumber(string number);

    [WebInvoke(Method = "GET", UriTemplate = "GetUserPresenceData?h={pictureHash}")]
    [OperationContract]
    UserPresenceDataEntry GetUserPresenceData(string pictureHash);

    [WebInvoke(Method = "GET", UriTemplate = "SetUserState?s={stateId}")]
    [OperationContract]
    bool SetUserState(string stateId);

    [WebInvoke(Method = "GET", UriTemplate = "SetUserFreeText?t={freeText}")]
    [OperationContract]
    bool SetUserFreeText(string freeText);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
    bool SetUserPicture(string data);

    [WebInvoke(Method = "GET")]
    [OperationContract]
    bool RemoveUserPicture();

    [OperationContract]
    [WebInvoke(Method = "GET")]
    bool RegisterDevice();

    [WebInvoke(Method = "GET")]
    [OperationContract]
    bool RegisterMobileDevice();

    [OperationContract]
    [WebInvoke(Method = "GET")]
    bool UnregisterDevice();

    [OperationContract]
    [WebInvoke(Method = "GET")]
    bool UnregisterMobileDevice();

    [WebInvoke(Method = "GET")]
    [OperationContract]
    bool UnregisterAllMobileDevices();

    [WebInvoke(Method = "GET")]
    [OperationContract]
    bool UnregisterAllUserDevices();

    [OperationContract]
	[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
	bool SendMobileAppLog(List<LogEntry> logData);
}
