/*
 * Ties the data collector to the ASP.NET application and session lifecycle. Startup and shutdown
 * go to Main, a request may carry its session id in the "sid" query parameter instead of a cookie,
 * and each new session gets a fixed set of default entries.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using IpPbx.WebAccess.DataCollector.Core;

namespace IpPbx.WebAccess.DataCollector
{
    public class Global : System.Web.HttpApplication
    {
        private const string SessionCookieName = "ASP.NET_SESSIONID";

        private const string SessionParameterName = "sid";

        protected void Application_Start(object sender, EventArgs e)
        {
            Main.Init();
        }

        protected void Application_End(object sender, EventArgs e)
        {
            Main.Close();
        }

        protected void Application_Error(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs before session state is acquired, so copying "sid" into the request cookies under
        /// the session cookie name lets the query value act as that cookie. Requests without "sid"
        /// keep the cookies they sent.
        /// </summary>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            if (HttpContext.Current == null || HttpContext.Current.Request == null || HttpContext.Current.Request.QueryString[SessionParameterName] == null)
            {
                return;
            }
            HttpCookie cookie = new HttpCookie(SessionCookieName, HttpContext.Current.Request.QueryString[SessionParameterName]);
            HttpContext.Current.Request.Cookies.Set(cookie);
        }

        protected void Session_Start(object sender, EventArgs e)
        {
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
            {
                return;
            }
            // These defaults mean no server chosen (-1), not logged in, no user or phonebook data
            // yet, and a last full phonebook retrieval at the earliest possible DateTime.
            HttpContext.Current.Session["Nonce"] = string.Empty;
            HttpContext.Current.Session["ServerId"] = -1;
            HttpContext.Current.Session["IsAuthenticated"] = false;
            HttpContext.Current.Session["UserData"] = null;
            HttpContext.Current.Session["PhonebookStates"] = null;
            HttpContext.Current.Session["LastFullPhonebookRetrieval"] = DateTime.MinValue;
        }

        protected void Session_End(object sender, EventArgs e)
        {
        }
    }
}
