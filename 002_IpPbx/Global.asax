<%@ Application Language="C#" Inherits="IpPbx.WebAccess.DataCollector.Global" %>
