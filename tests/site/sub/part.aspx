<%@ Page Language="C#" %>
<%-- The tests' page in the subsite /sub: the SharePoint stand-in takes the web from the requested URL. --%>
<% Server.Transfer("~/part.aspx", true); %>
