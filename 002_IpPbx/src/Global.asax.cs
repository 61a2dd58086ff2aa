/*
 * Wires ASP.NET application and session lifecycle events into the service: DataCollector is
 * initialized at startup and closed at shutdown. Before each request is processed, a "sid" query
 * value is copied into the request's session cookie. Each new session then gets default values for
 * its login and phonebook keys.
 */
using System;
using System.Web;

public class Global : System.Web.HttpApplication
{
	protected void Application_Start(object sender, EventArgs e)
	{
		DataCollector.Init();
	}
 
	protected void Application_End(object sender, EventArgs e)
	{
		DataCollector.Close();
	}

	protected void Application_Error(object sender, EventArgs e)
	{
	}

	protected void Application_BeginRequest(object sender, EventArgs e)
	{
		try
		{
			string paramName = "sid";
			string sessionIdCookieName = "ASP.NET_SESSIONID";

			if (HttpContext.Current != null && HttpContext.Current.Request != null)
			{
				if (HttpContext.Current.Request.QueryString[paramName] != null)
				{
					HttpCookie cookie = new HttpCookie(sessionIdCookieName, HttpContext.Current.Request.QueryString[paramName]);
					// Set replaces any cookie of that name the client already sent, so a session
					// id in the query string wins over the browser's own cookie.
					HttpContext.Current.Request.Cookies.Set(cookie);
				}
			}
		}
		catch (Exception)
		{
		}
	}

	protected void Session_Start(object sender, EventArgs e)
	{
		if (HttpContext.Current != null && HttpContext.Current.Session != null)
		{
			// New sessions start unauthenticated, with ServerId -1 and no user or phonebook data,
			// until later code overwrites these keys.
			HttpContext.Current.Session["Nonce"] = string.Empty;
			HttpContext.Current.Session["ServerId"] = -1;
			HttpContext.Current.Session["IsAuthenticated"] = false;
			HttpContext.Current.Session["UserData"] = null;
			HttpContext.Current.Session["PhonebookStates"] = null;
		}
	}

	protected void Session_End(object sender, EventArgs e)
	{
	}
}
