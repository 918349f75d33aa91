<%@ Page Language="C#" %>
<%-- The example's page in the subsite /team: the SharePoint stand-in takes the web from the requested URL. --%>
<% Server.Transfer("~/default.aspx", true); %>
