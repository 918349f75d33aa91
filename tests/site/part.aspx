<%@ Page Language="C#" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Register TagPrefix="WelsaNor" Namespace="WelsaNor" Assembly="WelsaNor" %>
<script runat="server">
    // The tests' page: it holds the part with the ID "id" and the properties that the query string
    // names as p.<Property>.
    protected void Page_Init(object sender, EventArgs e)
    {
        ValviRioRollup part = new ValviRioRollup();
        part.ID = Request.QueryString["id"] ?? "part";
        foreach (string key in Request.QueryString)
            if (key != null && key.StartsWith("p."))
            {
                PropertyDescriptor property = TypeDescriptor.GetProperties(part)[key.Substring(2)];
                property.SetValue(part, property.Converter.ConvertFromInvariantString(Request.QueryString[key]));
            }
        form.Controls.Add(part);
    }
</script>
<html>
<head runat="server"><title>part</title></head>
<body><form id="form" runat="server"></form></body>
</html>
