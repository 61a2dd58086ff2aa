/*
 * Wraps a LibManager connection to the configuration server and offers four operations on it:
 * reading the signed-in user's identity and admin role, checking a public MEM number against the
 * numbers of the user named MEMU, and reading or writing one global configuration string. Each
 * constructor fills a shared UserInfo, then Init picks the authentication mode and base address
 * from which of its fields are empty. Every public method borrows a proxy or enumerator from
 * _libManager and hands it back with FreeForReuse. Failures are traced and turned into null, false
 * or an empty string rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using SWConfigDataClientLib;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Codes;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

using SWConfigDataClientLib.Data;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataClientLib.Proxies.InternalNumbers;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.GlobalConfig;

using Wizard;

namespace Wizard
{
    public class CDSlib
    {
        #region ++++ Trace Settings ++++
        /// <summary>
        /// Class-wide trace output for every method here, controlled by the switch named CDSlib.
        /// </summary>
        static private STraceInfo _log = new STraceInfo(new TraceSwitch("CDSlib", "CDSlib", "2"), typeof(CDSlib), true);
        #endregion

        #region ++++ Accessors ++++
        /// <summary>
        /// Created in Init and used by every public method to obtain proxies. It stays null only if
        /// the LibManager constructor itself throws, which is why GetUserInfo tests it.
        /// </summary>
        private LibManager _libManager;
        /// <summary>
        /// Built once by the constructor and returned as this same instance by GetUserInfo, so
        /// every caller holding it sees later updates to UserId, IsAdmin and IsAuthenticated.
        /// </summary>
        private UserInfo _userData;
        #endregion

        #region ++++ Constructors ++++
        /// <summary>
        /// With no server and no credentials, Init chooses Implicit authentication against
        /// 127.0.0.1.
        /// </summary>
        public CDSlib()
        {
            _userData = new UserInfo();
            _userData.Username = string.Empty;
            _userData.Password = string.Empty;
            _userData.ServerAddress = string.Empty;
            Init();
        }

        /// <summary>
        /// Username and password stay empty, so Init chooses Windows authentication against the
        /// given server, or Implicit if server is null or empty.
        /// </summary>
        public CDSlib(string server)
        {
            _userData = new UserInfo();
            _userData.Username = string.Empty;
            _userData.Password = string.Empty;
            _userData.ServerAddress = server;
            Init();
        }

        /// <summary>
        /// Username and password are used only if both are non-empty. If either is empty, Init
        /// falls back to the same choice as the server-only constructor.
        /// </summary>
        public CDSlib(string username, string password, string server)
        {
            _userData = new UserInfo();
            _userData.Username = username;
            _userData.Password = password;
            _userData.ServerAddress = server;
            Init();
        }
        #endregion

        #region ++++ Methods ++++
        /// <summary>
        /// Sets up _libManager from _userData over http. For example, username "admin", password
        /// "pw" and an empty server give UsernameAndPassword mode at 127.0.0.1. An empty username
        /// with server "pbx01" gives Windows mode at "pbx01".
        /// </summary>
        private void Init()
        {
            try
            {
                _libManager = new LibManager();
                _libManager.BaseProtocol = SWConfigDataClientLib.SProxyObject.BaseProtocol.http;

                // Missing either credential means no explicit login. The mode then depends only on
                // whether a server address was given.
                if (String.IsNullOrEmpty(_userData.Username) || String.IsNullOrEmpty(_userData.Password))
                {
                    if (String.IsNullOrEmpty(_userData.ServerAddress))
                    {
                        _libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Implicit;
                    }
                    else
                    {
                        _libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.Windows;
                    }
                }
                else
                {
                    _libManager.Username = _userData.Username;
                    _libManager.Password = _userData.Password;
                    _libManager.AuthenticationMode = SWConfigDataClientLib.SProxyObject.AuthenticationMode.UsernameAndPassword;
                }

                // An empty address always means the local machine, whatever authentication mode
                // was chosen above.
                if (String.IsNullOrEmpty(_userData.ServerAddress))
                {
                    _libManager.WSBaseUrl = "127.0.0.1";
                }
                else
                {
                    _libManager.WSBaseUrl = _userData.ServerAddress;
                }
            }
            catch (Exception exp)
            {
                // The exception is only traced and the constructor still returns, so a partly
                // configured _libManager is possible.
                _log.TraceException(exp, true);
            }
        }

        /// <summary>
        /// Asks the phone client facade for the current user's ID and Administrator role and stores
        /// both in _userData. It returns null on any failure, leaving earlier values in _userData
        /// untouched.
        /// </summary>
        public UserInfo GetUserInfo()
        {
            _log.TraceInfo("GetUserInfo", "()");

            // Guards the case where Init could not create the LibManager.
            if (_libManager == null)
            {
                _log.TraceError("GetUserInfo", "LibManager not initialized");
                return null;
            }

            try
            {
                PhoneClientFacade pcf = _libManager.GetPhoneClientFacade();
                _userData.UserId = pcf.GetCurrentUserID();
                _userData.IsAdmin = pcf.HasRole(WSPhoneClientFacade.BuildInRoles.Administrator);
                // Set only once both server calls have succeeded. Reaching this line is the proof
                // that the connection authenticated.
                _userData.IsAuthenticated = true;
                // Hands the facade back to the library for reuse. It is released only on the
                // success path.
                pcf.FreeForReuse();
                pcf = null;

                return _userData;
            }
            catch (UserDbException exp)
            {
                _log.TraceException(exp, true);
            }
            catch (SBaseException exp)
            {
                _log.TraceException(exp, true);
            }
            catch (Exception exp)
            {
                _log.TraceException(exp, true);
            }

            // Reached only through one of the catches above.
            return null;
        }

        /// <summary>
        /// Returns true and sets internalMemNumber when memNumber equals a public number attached
        /// to one of the internal numbers of the user whose internal name is MEMU. In every other
        /// case internalMemNumber stays empty.
        /// </summary>
        public bool ValidateMemNumber(string memNumber, out string internalMemNumber)
        {
            _log.TraceInfo("ValidateMemNumber", "MEM Number: {0}", memNumber);
            internalMemNumber = string.Empty;

            // Accepts only numbers containing a plus sign, such as "+41441234567". This check runs
            // before the try, so a null memNumber throws to the caller instead of being traced.
            if (!memNumber.Contains("+"))
            {
                _log.TraceError("ValidateMemNumber", "Given MEM Number is not in canonical format. Number cannot be used.");
                return false;
            }

            List<InternalNumberEntry> internalNumbers = new List<InternalNumberEntry>();
            // Both enumerators are obtained before the try and are returned in the finally block
            // on every path inside it, including the early returns.
            UserEnum ue = _libManager.GetUserEnum();
            InternalNumberEnum ine = _libManager.GetInternalNumberEnum();

            try
            {
                // Exactly one user must match the internal name. Zero matches, or several, makes
                // the check fail.
                ue.ExecuteInternalNameFilter("MEMU", new OrderByList());
                if (ue.PrimaryCollection.Count != 1)
                {
                    _log.TraceError("ValidateMemNumber", "MEM User not found");
                    return false;
                }

                // The user's internal number entries are copied into a local list, and each one is
                // then resolved on its own below.
                foreach (InternalNumberEntry entry in ue.PrimaryCollection[0].InternalNumberEntryCollection)
                {
                    internalNumbers.Add(entry);
                }

                if (internalNumbers.Count == 0)
                {
                    _log.TraceError("ValidateMemNumber", "MEM User does not have an internal number");
                    return false;
                }

                foreach (InternalNumberEntry entry in internalNumbers)
                {
                    ine.ExecuteIDFilter(entry.InternalNumberID);
                    if (ine.PrimaryCollection.Count > 1)
                    {
                        _log.TraceError("ValidateMemNumber", "MEM User Internal Number '{0}' does not have an assigned public number", entry.Number);
                        continue;
                    }

                    // Comparison is exact and case-sensitive, so the public number must be stored
                    // with exactly the same formatting as memNumber, including the plus sign and
                    // any spaces.
                    foreach (PublicNumberEntry pEntry in ine.PrimaryCollection[0].PublicNumberEntryCollection)
                    {
                        if (pEntry.Number.Equals(memNumber))
                        {
                            // The first matching internal number wins. Any later entries are not
                            // examined.
                            internalMemNumber = entry.Number;
                            _log.TraceInfo("ValidateMemNumber", "Given MEM Number is valid ({0} / {1})", memNumber, internalMemNumber);
                            return true;
                        }
                    }
                }

                _log.TraceError("ValidateMemNumber", "Provided MEM Number '{0}' does not match with any Public Number of the MEM User", memNumber);
            }
            catch (Exception exp)
            {
                _log.TraceException(exp, true);
            }
            finally
            {
                ine.FreeForReuse();
                ue.FreeForReuse();
            }

            return false;
        }

        /// <summary>
        /// Returns the stored string, or an empty string when the item does not exist or the read
        /// fails. Absence is detected by passing "MISSING" as the default, so an item whose stored
        /// value is exactly "MISSING" is also reported as empty.
        /// </summary>
        public string ReadGlobalConfigItem(string section, string subSection, string key)
        {
            _log.TraceVerbose("ReadGlobalConfigItem", "{0} / {1} / {2} / {3}", _userData.ServerAddress, section, subSection, key);
            string value = string.Empty;
            
            GlobalConfigItems gci = _libManager.GetGlobalConfigItems();
            try
            {
                value = gci.ReadGlobalConfigStringItem(section, subSection, key, "MISSING");
                if (value == "MISSING")
                {
                    value = string.Empty;
                    _log.TraceWarning("ReadGlobalConfigItem", "Item does not exist ({0} / {1} / {2} / {3})", _userData.ServerAddress, section, subSection, key);
                }
            }
            catch (Exception exp)
            {
                _log.TraceException(exp, true);
                _log.TraceError("ReadGlobalConfigItem", "Item could not be received ({0} / {1} / {2} / {3})", _userData.ServerAddress, section, subSection, key);
            }
            finally
            {
                // Runs on both success and failure, returning the config proxy to the library.
                gci.FreeForReuse();
                gci = null;
            }

            return value;
        }

        /// <summary>
        /// Writes one global configuration string after trimming it. Returns true only if the
        /// library call completed without an exception.
        /// </summary>
        public bool WriteGlobalConfigItem(string section, string subSection, string key, string value)
        {
            _log.TraceVerbose("WriteGlobalConfigItem", "{0} / {1} / {2} / {3}", section, subSection, key, value);
            // A null value throws here, before the try, so it reaches the caller. The verbose
            // trace above shows the untrimmed value.
            value = value.Trim();

            GlobalConfigItems gci = _libManager.GetGlobalConfigItems();
            try
            {
                gci.WriteGlobalConfigItem(section, subSection, key, value);
                return true;
            }
            catch (Exception exp)
            {
                _log.TraceException(exp, true);
                _log.TraceError("WriteGlobalConfigItem", "Item could not be written ({0} / {1} / {2} / {3})", section, subSection, key, value);
            }
            finally
            {
                // Runs before the method returns on both paths, releasing the proxy.
                gci.FreeForReuse();
                gci = null;
            }

            return false;
        }
        #endregion
    }
}
