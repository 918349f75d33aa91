<%@ Page Language="C#" %>
<%@ Register TagPrefix="WelsaNor" Namespace="WelsaNor" Assembly="WelsaNor" %>
<%-- The async page of the part's ajax mode: a plain ValviRioRollup that renders with the values stored
     under the request's aenrkey. The host page loads the element AENRasync into its container. --%>
<html>
<head runat="server"><title>ValviRioRollup</title></head>
<body>
<form runat="server">
<div id="AENRasync"><WelsaNor:ValviRioRollup ID="AENRasync" runat="server" /></div>
</form>
</body>
</html>
