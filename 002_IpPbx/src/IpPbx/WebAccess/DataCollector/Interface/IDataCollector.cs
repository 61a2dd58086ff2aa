/*
 * Declares the data collector's WCF contract, reached over plain HTTP. GET operations read server,
 * phonebook, journal, forwarding and presence data, while POST operations log in and out, change
 * settings, register devices or upload logs. Where no UriTemplate is given, the operation name
 * forms the URI and GET parameters come from the query string. Bare POST operations take their
 * single parameter directly as the request body, not wrapped in an object named after it.
 */
using System;
using System.Collections.Generic;
using IpPbx.WebAccess.Contract;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace IpPbx.WebAccess.DataCollector.Interface
{
    /// <summary>
    /// SessionMode.NotAllowed forbids WCF sessions on this contract, so the channel itself keeps no
    /// per-client state between calls.
    /// </summary>
    [ServiceContract(SessionMode= SessionMode.NotAllowed)]
    public interface IDataCollector
    {
        #region General

        [OperationContract]
        [WebInvoke(Method = "GET")]
        IpPbxServer GetServerList();

        [OperationContract]
        [WebInvoke(Method = "GET")]
        string GetNonce();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void Login(LoginData loginData);

        [OperationContract]
        [WebInvoke(Method = "POST")]
        void Logout();

        #endregion

        #region user data

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        UserData GetUserData(UserDeviceData userDeviceData);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SetUserData(string password);
        
        #endregion
        
        #region phonebook 

        /// <summary>
        /// The template maps short query names to parameters: GetPhonebookEntry?id=42&amp;h=abc
        /// gives refId 42 and pictureHash "abc". An id that cannot be parsed as a long fails the
        /// request before the method runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetPhonebookEntry?id={refId}&h={pictureHash}")]
        PBXPhonebookEntry GetPhonebookEntry(long refId, string pictureHash);

        /// <summary>
        /// Each short query name binds one argument.
        /// GetPhonebook?u=true&amp;g=false&amp;gpb=true&amp;ppb=false&amp;c=0&amp;l=50 sets
        /// addUsers and addGlobalPhonebook true, the other two flags false, checksum 0 and limit
        /// 50.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetPhonebook?u={addUsers}&g={addGroups}&gpb={addGlobalPhonebook}&ppb={addPersonalPhonebook}&c={checksum}&l={limit}")]
        PBXPhonebook GetPhonebook(bool addUsers, bool addGroups, bool addGlobalPhonebook, bool addPersonalPhonebook, long checksum, int limit);
        
        [OperationContract]
        [WebInvoke(Method = "GET")]
        PBXPhonebookStates GetPhonebookStates();

        #endregion

        #region personal phonebook

        [OperationContract]
        [WebInvoke(Method = "GET")]
        PersonalPhonebook GetPersonalPhonebook();
               
        #endregion

        #region callerlist

        /// <summary>
        /// The caller list, redial list and call journal share one pattern: a GET with the
        /// timestamp in query parameter t that returns a CallJournal, paired with a parameterless
        /// POST that clears the list.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetCallerList?t={timestamp}")]
        CallJournal GetCallerList(long timestamp);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void ClearCallerList();
        
        #endregion

        #region redial list

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetRedialList?t={timestamp}")]
        CallJournal GetRedialList(long timestamp);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void ClearRedialList();
        
        #endregion

        #region call journal

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetCallJournal?t={timestamp}")]
        CallJournal GetCallJournal(long timestamp);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void ClearCallJournal();
        
        #endregion

        #region destination numbers & forwardings

        [OperationContract]
        [WebInvoke(Method = "GET")]
        Forwardings GetForwardings();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SetForwarding(ForwardingEntry forwardingEntry);

        /// <summary>
        /// The id query parameter binds to mobileId as a plain string, so no number parsing can
        /// reject it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetDestinationNumber?id={mobileId}")]
        string GetDestinationNumber(string mobileId);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SetDestinationNumber(string number);

       #endregion

        #region userpresence data

        /// <summary>
        /// The picture hash from query parameter h is the only input; no user identifier is passed.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetUserPresenceData?h={pictureHash}")]
        UserPresenceDataEntry GetUserPresenceData(string pictureHash);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SetUserState(int stateId);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SetUserFreeText(string freeText);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SetUserPicture(string data);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void RemoveUserPicture();

        #endregion

        #region registration

        /// <summary>
        /// These four registration operations take no parameters, so the request arguments name no
        /// device or user.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void RegisterMobileDevice();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void UnregisterMobileDevice();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void UnregisterAllMobileDevices();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]        
        void UnregisterAllUserDevices();

        #endregion
        
        #region logging

        /// <summary>
        /// The whole request body is one serialized list of LogEntry items, bound directly to
        /// logData.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        void SendMobileAppLog(List<LogEntry> logData);

        #endregion

    }

}
