/*
 * Maps the extended IpPbxResponseCode set onto standard HTTP status codes and onto fixed English
 * descriptions. Custom codes use HTTP-like ranges, such as 270 for a password state, 47x for login
 * and client problems and 57x for server-side problems. The enum also carries alias names that
 * share the same values. GetCompliantHttpStatusCode handles the standard codes directly and
 * converts the others by numeric range. GetIpPbxResponseMessage is an extension method that looks
 * up a message and falls back to a generic error text.
 */
using System;
using System.Net;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.Tools.Common
{
    public static class IpPbxWeb
    {
        //----------------------------------------------------------------------
        #region Public Enum
        public enum IpPbxResponseCode
        {
            // Successful 2xx
            None = 0, 
            /// <summary>
            /// Aliases further down share these values. A case for OK also matches any alias with
            /// value 200, and ToString on an aliased value may print either name.
            /// </summary>
            OK = 200,
            NoContent = 204,
            PasswordExpired = 270,
            PasswordExpiredAndPolicyEnabled = 271,

            // Client Error 4xx
            BadRequest = 400,
            Unauthorized = 401,
            NotFound = 404,

            AuthenticationFailed = 470,
            AccountLocked = 471,
            IpPbxLoginNotAllowed = 472,
            LicenseMissing = 475,
            BadUserConfig = 476,
            AppVersionNotSupportedOrInvalid = 477,
            AuthenticationFailedAndLocked = 478,
            PhonebookReloadRequired = 479,

            // Server Error 5xx
            InternalServerError = 500,
            ServiceUnavailable = 503,
            ServerConnectionLost = 570,
            InsufficientPermissions = 571,

            // The same codes under the names the DataCollector uses
            e400 = BadRequest,
            e404 = NotFound,
            e470 = AuthenticationFailed,
            e471 = AccountLocked,
            e472 = IpPbxLoginNotAllowed,
            e475 = LicenseMissing,
            e478 = AuthenticationFailedAndLocked,
            e500 = InternalServerError,
            e570 = ServerConnectionLost,
            e571 = InsufficientPermissions,
            PasswordWarning = PasswordExpired,
            UnsupportedAppVersion = AppVersionNotSupportedOrInvalid,
            RetrieveFullPhonebook = PhonebookReloadRequired,
            EntryNotFound = NotFound,
            NumberSetupDenied = BadUserConfig,
            /// <summary>
            /// Unknown equals InternalServerError, so it maps to HTTP 500 and the generic error
            /// message.
            /// </summary>
            Unknown = InternalServerError
        }
        #endregion

        //----------------------------------------------------------------------
        #region Private Member
        private static STraceInfo _log = new STraceInfo(new System.Diagnostics.TraceSwitch("IpPbxWeb", "IpPbxWeb", "2"), typeof(IpPbxWeb), true);

        #endregion

        //----------------------------------------------------------------------
        #region Public Functions
        public static HttpStatusCode GetCompliantHttpStatusCode(IpPbxResponseCode responseCode)
        {
            HttpStatusCode statusCode;
            switch (responseCode)
            {
                // The explicit cases cover the codes that already match HttpStatusCode. Every
                // custom code falls through to the range mapping in default.
                case IpPbxResponseCode.BadRequest:
                    return HttpStatusCode.BadRequest;
                case IpPbxResponseCode.InternalServerError:
                    return HttpStatusCode.InternalServerError;
                case IpPbxResponseCode.NoContent:
                    return HttpStatusCode.NoContent;
                case IpPbxResponseCode.NotFound:
                    return HttpStatusCode.NotFound;
                case IpPbxResponseCode.OK:
                    return HttpStatusCode.OK;
                case IpPbxResponseCode.ServiceUnavailable:
                    return HttpStatusCode.ServiceUnavailable;
                case IpPbxResponseCode.Unauthorized:
                    return HttpStatusCode.Unauthorized;
                default:
                    statusCode = HttpStatusCode.InternalServerError;
                    var code = (int) responseCode;
                    // Examples: 270 and 271 map to 200 OK, 471 and 479 map to 400 BadRequest, and
                    // 570, 571 and None (0) keep the 500 default. Only codes that go through
                    // default are traced.
                    if (code >= 200 && code < 300)
                    {
                        statusCode = HttpStatusCode.OK;
                    }
                    else if (code >= 300 && code < 500)
                    {
                        statusCode = HttpStatusCode.BadRequest;
                    }
                    _log.TraceVerbose("GetCompliantHttpStatusCode", "In: {0} / Out: {1}", responseCode, statusCode);
                    return statusCode;
            }
        }

        /// <summary>
        /// Extension method, so callers can write code.GetIpPbxResponseMessage().
        /// </summary>
        public static string GetIpPbxResponseMessage(this IpPbxResponseCode responseCode)
        {
            var responseMessage = string.Empty;

            switch (responseCode)
            {
                case IpPbxResponseCode.OK:
                    responseMessage = "The request succeeded.";
                    break;

                case IpPbxResponseCode.NoContent:
                    responseMessage = "The request succeeded but no content was returned.";
                    break;

                case IpPbxResponseCode.PasswordExpired:
                    responseMessage = "The password is expired.";
                    break;

                case IpPbxResponseCode.PasswordExpiredAndPolicyEnabled:
                    responseMessage = "The password is expired. The user has to set a new strong password.";
                    break;

                case IpPbxResponseCode.BadRequest:
                    responseMessage = "The request failed because of invalid or missing parameters.";
                    break;

                case IpPbxResponseCode.Unauthorized:
                    responseMessage = "User authentication is required.";
                    break;

                case IpPbxResponseCode.NotFound:
                    responseMessage = "The requested resource does not exist on the server.";
                    break;

                case IpPbxResponseCode.AccountLocked:
                    responseMessage = "The user account is locked.";
                    break;

                case IpPbxResponseCode.AppVersionNotSupportedOrInvalid:
                    responseMessage = "The version of the client application is invalid or not supported anymore.";
                    break;

                case IpPbxResponseCode.AuthenticationFailed:
                    responseMessage = "The provided user credentials are invalid.";
                    break;

                case IpPbxResponseCode.AuthenticationFailedAndLocked:
                    responseMessage = "The provided user credentials are invalid. The account has been locked because the max. login attempts has been reached.";
                    break;

                case IpPbxResponseCode.IpPbxLoginNotAllowed:
                    responseMessage = "The Username/Password login is disabled for this user.";
                    break;

                case IpPbxResponseCode.LicenseMissing:
                    responseMessage = "The user does not have the required Mobile license.";
                    break;

                case IpPbxResponseCode.BadUserConfig:
                    responseMessage = "The user configuration is incomplete or invalid.";
                    break;

                case IpPbxResponseCode.PhonebookReloadRequired:
                    responseMessage = "A full phonebook reload is required for this client.";
                    break;

                case IpPbxResponseCode.InternalServerError:
                    responseMessage = "An unknown error occurred on the server.";
                    break;

                case IpPbxResponseCode.InsufficientPermissions:
                    responseMessage = "There is a permisson issue on the server.";
                    break;

                case IpPbxResponseCode.ServerConnectionLost:
                    responseMessage = "The Connection to the IpPbx Server has been lost.";
                    break;

                // This message names the DataCollector for every ServiceUnavailable code,
                // whichever service produced it.
                case IpPbxResponseCode.ServiceUnavailable:
                    responseMessage = "The DataCollector is temporarily unavailable.";
                    break;

                // Reached by None and by any integer cast to the enum that has no case. Such codes
                // get the same text as InternalServerError.
                default:
                    responseMessage = "An unknown error occurred on the server.";
                    break;
            }

            _log.TraceVerbose("GetIpPbxResponseMessage", "{0} / {1}", responseCode, responseMessage);

            return responseMessage;
        }
        #endregion
    }
}
