// Stand-in for the web part manager of ASP.NET (System.Web.UI.WebControls.WebParts.WebPartManager and
// WebPartDisplayMode), which Mono's System.Web lacks. It is compiled into the part's own assembly and
// wins over the reference's type of the same name. A page that holds it is a web part page whose
// display mode the host sets; a page without it has no manager, as a page outside SharePoint has none.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
        internal WebPartDisplayMode() { }
    }

    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode();
        public static readonly WebPartDisplayMode DesignDisplayMode = new WebPartDisplayMode();
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();

        WebPartDisplayMode displayMode = BrowseDisplayMode;

        public WebPartDisplayMode DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }
    }
}

namespace WelsaNor
{
    using System.Web.UI.WebControls.WebParts;

    public partial class ValviRioRollup
    {
        /// <summary>
        /// The base's property of this name has the reference's type, so that the part's
        /// "WebPartManager.EditDisplayMode" would not name the stand-in's type: this one has its type.
        /// </summary>
        new WebPartManager WebPartManager
        {
            get { return WebPartManager.GetCurrentWebPartManager(Page); }
        }
    }
}
