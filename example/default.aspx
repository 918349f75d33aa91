<%@ Page Language="C#" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Register TagPrefix="WelsaNor" Namespace="WelsaNor" Assembly="WelsaNor" %>
<script runat="server">
    // The host's duties that SharePoint's page does for the part: the web part manager, in edit mode
    // (?DisplayMode=Edit) with the part's tool pane or in design mode (?DisplayMode=Design), and a
    // connection from a field provider.

    /// <summary>A field provider handing on the value of a text box, as a connected web part does.</summary>
    class TextBoxField : IWebPartField
    {
        readonly TextBox box;

        public TextBoxField(TextBox box) { this.box = box; }

        public PropertyDescriptor Schema { get { return TypeDescriptor.GetProperties(box)["Text"]; } }

        public void GetFieldValue(FieldCallback callback) { callback(box.Text); }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        string mode = Request.QueryString["DisplayMode"];
        if (mode != "Edit" && mode != "Design") return;
        WebPartManager manager = new WebPartManager();
        manager.DisplayMode = (mode == "Edit") ? WebPartManager.EditDisplayMode : WebPartManager.DesignDisplayMode;
        webPartPage.Controls.Add(manager);
        // the install date that SharePoint's personalization holds for the part (Mono cannot set a
        // DateTime from the markup)
        rollup.InstallDate = new DateTime(2026, 1, 5);
        if (mode == "Edit") editors = rollup.CreateEditorParts();
    }

    EditorPartCollection editors;

    /// <summary>
    /// The tool pane: the part's editor parts, rendered as SharePoint's tool pane does in edit mode (in
    /// the control tree an editor part needs an EditorZone, which Mono's System.Web lacks).
    /// </summary>
    string ToolPane()
    {
        System.IO.StringWriter html = new System.IO.StringWriter();
        foreach (EditorPart editor in editors) editor.RenderControl(new HtmlTextWriter(html));
        return "<div style='float:right;width:260px;border:1px solid #ccc;padding:8px;margin-left:12px'>" + html + "</div>";
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        form.Action = Request.RawUrl; // post back to the page's own URL, in the subsite too
        rollup.SetConnectionInterface(new TextBoxField(filter));
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>ValviRioRollup example</title></head>
<body style="font-family:sans-serif;max-width:900px;margin:20px auto">
<form id="form" runat="server">
    <asp:PlaceHolder ID="webPartPage" runat="server" />
    <%= editors == null ? "" : ToolPane() %>
    <p>Filter titles: <asp:TextBox ID="filter" runat="server" /> <asp:Button ID="apply" runat="server" Text="Filter" /></p>
    <WelsaNor:ValviRioRollup ID="rollup" runat="server" Title="News" NbrItems="12" NbrItemsPerList="10" PageSize="4"
        Layout="indented" ShowPictures="Author" ShowAttachments="true" ShowListName="true" ShowSiteName="true"
        ExtraColumn="LikesCount" SortBy="Created;Title;Modified" PropertyFilter="Title LIKE '%{filter}%'"
        Options="showlikes=1" Header="&lt;h2&gt;News&lt;/h2&gt;" />
</form>
</body>
</html>
