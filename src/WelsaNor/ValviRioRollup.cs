/*
 * Sets up a SharePoint web part that rolls up announcements: its saved settings, its editor and
 * connection hooks, and the setup each request needs before rendering. OnLoad and
 * CreateChildControls both stop early when the AEdisabled query argument is 1 or the title ends in
 * /disabled. CreateChildControls parses the pipe-separated Options string. It then serves cached
 * HTML, switches to ajax mode, or builds the sort menu and pager controls, optionally after
 * replacing every setting from a cached argument string named by the aenrkey query argument.
 * OnPreRender stamps the install date and resets paging in edit or design mode, skipping that work
 * when the earlier steps chose cache, ajax, tile or disabled mode. Pager and refresh clicks arrive
 * as postback events that change the hidden page number or flush the cached HTML.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using System.Web.UI.HtmlControls;
using System.Security.Principal;

namespace WelsaNor
{
    public partial class ValviRioRollup : WebPart
    {
        /// <summary>
        /// These backing fields hold their defaults until personalization or the async argument
        /// string in CreateChildControls overwrites them.
        /// </summary>
        protected Pictures _ShowPictures = Pictures.Author;
        protected bool _ShowAttachments = false;
        protected bool _ShowListName = false;
        protected bool _ShowSiteName = false;
        protected bool _Tabs = false;
        protected Layouts _Layout = Layouts.linear;
        protected int _CacheDuration = 0;
        /// <summary>
        /// MinValue marks the install date as not yet recorded, and OnPreRender replaces it with
        /// the current time unless the AENR app setting is present.
        /// </summary>
        protected DateTime _InstallDate = System.DateTime.MinValue;

        /// <summary>
        /// Starts at 14 but is replaced by the farm's major build version in OnLoad and
        /// CreateChildControls; the IE10 meta tag requires exactly 14 and the likes script requires
        /// 15 or higher.
        /// </summary>
        private int SPVersion = 14;
        /// <summary>
        /// True only when the effective page size is above zero, which also tells OnPreRender
        /// whether pageNbrField exists to be reset.
        /// </summary>
        private bool paging = false;
        /// <summary>
        /// Zero-based current page, first taken from the AENRpage query argument and then moved by
        /// the pager click handlers starting from the hidden field's value.
        /// </summary>
        private int pageNbr;
        private HiddenField pageNbrField;
        /// <summary>
        /// Set once per request in CreateChildControls, and OnPreRender skips all its work when it
        /// is true.
        /// </summary>
        private bool isDisabled = false;
        /// <summary>
        /// Controls appending to debugOutput; AEtrace=1 in the query turns it on, but a trace entry
        /// in Options, or trace=1 in an async argument string, overrides it afterward.
        /// </summary>
        private bool trace = false;
        private bool ajax = false;
        private int wpInstance = 0;
        /// <summary>
        /// Set as soon as an aenrkey query argument is present, even if its cache entry is gone; it
        /// makes the pager buttons call client script instead of posting back.
        /// </summary>
        private bool asyncMode = false;
        /// <summary>
        /// Comes from the htmlcache option, and only a value above zero lets CreateChildControls
        /// serve the cached HTML.
        /// </summary>
        private int htmlCacheDuration = 0;
        /// <summary>
        /// True when this request is served from cached HTML; it stops OnPreRender, and the refresh
        /// click clears it.
        /// </summary>
        private bool htmlCacheActive = false;
        /// <summary>
        /// Set from the refreshbutton option; only the value 1 adds the Refresh button.
        /// </summary>
        private bool hasRefreshButton = false;
        private int SPBuild;
        /// <summary>
        /// True for any request carrying a wp query argument, whatever its value; tile requests may
        /// override the page size and skip OnPreRender.
        /// </summary>
        private bool isTile;
        private bool isSPFx = false;

        private IWebPartField myProvider;


        #region properties

        /// <summary>
        /// Each property pairs a backing field with WebBrowsable and Personalizable, so the value
        /// appears in the tool pane and is stored by web part personalization; the async argument
        /// string sets the same fields by position, starting with this one at index 0.
        /// </summary>
        [WebDisplayName("Nbr. of Announcements Total")]
        [WebDescription("Enter the total number of Announcements to be displayed")]
        [WebBrowsable(true), Personalizable]
        public int NbrItems
        {
            get { return _NbrItems; }
            set { _NbrItems = value; }
        }

        [WebDisplayName("Nbr. of Announcements per List")]
        [WebDescription("Enter the number of Announcements per List to be displayed")]
        [WebBrowsable(true), Personalizable]
        public int NbrItemsPerList
        {
            get { return _NbrItemsPerList; }
            set { _NbrItemsPerList = value; }
        }

        [WebDisplayName("Web Part CSS Style")]
        [WebDescription("Enter the optional web part CSS styles")]
        [WebBrowsable(true), Personalizable]
        public string ItemStyle
        {
            get { return _ItemStyle; }
            set { _ItemStyle = value; }
        }

        [WebDisplayName("Max. nbr. of words displayed")]
        [WebDescription("Limit the number of words displayed")]
        [WebBrowsable(true), Personalizable]
        public int More
        {
            get { return _More; }
            set { _More = value; }
        }

        [WebDisplayName("Detail Link Text")]
        [WebDescription("Enter the text to be displayed for the Details link")]
        [WebBrowsable(true), Personalizable]
        public string MoreText
        {
            get { return _MoreText; }
            set { _MoreText = value; }
        }

        [WebDisplayName("Suppress HTML")]
        [WebDescription("Suppress the HTML tags in the Body column")]
        [WebBrowsable(true), Personalizable]
        public bool SuppressHtml
        {
            get { return _SuppressHtml; }
            set { _SuppressHtml = value; }
        }


        [WebDisplayName("Display Pictures")]
        [WebDescription("select the type of pictures to show")]
        [WebBrowsable(true), Personalizable]
        public Pictures ShowPictures
        {
            get { return _ShowPictures; }
            set { _ShowPictures = value; }
        }


        [WebDisplayName("Image Width")]
        [WebDescription("Enter the desired width of the User's thumnail image in pixels (0=default size)")]
        [WebBrowsable(true), Personalizable]
        public int ThumbnailHeight
        {
            get { return _ThumbnailHeight; }
            set { _ThumbnailHeight = value; }
        }

        [WebDisplayName("Default Picture")]
        [WebDescription("Use the specified default author or news picture if no picture is available")]
        [WebBrowsable(true), Personalizable]
        public string DefaultThumbnail
        {
            get { return _DefaultThumbnail; }
            set { _DefaultThumbnail = value; }
        }

        /// <summary>
        /// A value of zero or less leaves paging off, since CreateChildControls turns it on only
        /// for a positive page size; on a tile request the pagesize query argument replaces it.
        /// </summary>
        [WebDisplayName("Items per page")]
        [WebDescription("Enter the number of items per page to enable paging.\nEnter '0' to disable paging")]
        [WebBrowsable(true), Personalizable]
        public int PageSize
        {
            get { return _PageSize; }
            set { _PageSize = value; }
        }

        [WebDisplayName("Display Attachments")]
        [WebDescription("either display or suppress the announcement attachments")]
        [WebBrowsable(true), Personalizable]
        public bool ShowAttachments
        {
            get { return _ShowAttachments; }
            set { _ShowAttachments = value; }
        }

        [WebDisplayName("Display Author Name")]
        [WebDescription("either display or suppress the announcement author's name")]
        [WebBrowsable(true), Personalizable]
        public bool ShowAuthor
        {
            get { return _ShowAuthor; }
            set { _ShowAuthor = value; ;}
        }

        [WebDisplayName("Display List Name")]
        [WebDescription("either display or suppress the announcement list name")]
        [WebBrowsable(true), Personalizable]
        public bool ShowListName
        {
            get { return _ShowListName; }
            set { _ShowListName = value; }
        }

        [WebDisplayName("Display Site Name")]
        [WebDescription("either display or suppress the site name")]
        [WebBrowsable(true), Personalizable]
        public bool ShowSiteName
        {
            get { return _ShowSiteName; }
            set { _ShowSiteName = value;}
        }

        [WebDisplayName("Display Publication Date")]
        [WebDescription("either display or suppress the announcement publication date")]
        [WebBrowsable(true), Personalizable]
        public bool ShowDate
        {
            get { return _ShowDate; }
            set { _ShowDate = value;}
        }

        [WebDisplayName("Display published Date as string")]
        [WebDescription("either display the published Date as a date or a string")]
        [WebBrowsable(true), Personalizable]
        public bool ShowTimeDelta
        {
            get { return _ShowTimeDelta; }
            set { _ShowTimeDelta = value;}
        }

        [WebDisplayName("Show 'New' icon for new posts")]
        [WebDescription("display the 'New' icon flag in the post title for new annoucements")]
        [WebBrowsable(true), Personalizable]
        public bool NewFlag
        {
            get { return _NewFlag; }
            set { _NewFlag = value;}
        }

        [WebDisplayName("Show Category Tabs")]
        [WebDescription("display a tab strip to select a News category")]
        [WebBrowsable(true), Personalizable]
        public bool Tabs
        {
            get { return _Tabs; }
            set { _Tabs = value; }
        }

        [WebDisplayName("Open Link in Popup Window")]
        [WebDescription("open the announcement in a Sharepoint 2010/2013 popup dialog window")]
        [WebBrowsable(true), Personalizable]
        public bool DetailViewPopup
        {
            get { return _DetailViewPopup; }
            set { _DetailViewPopup = value;}
        }

        [WebDisplayName("Show extra column(s)")]
        [WebDescription("optionally display one or more extra columns in the item footer area")]
        [WebBrowsable(true), Personalizable]
        public string ExtraColumn
        {
            get { return _ExtraColumn; }
            set { _ExtraColumn = value; }
        }

        [WebDisplayName("News Layout")]
        [WebDescription("choose the desired layout")]
        [WebBrowsable(true), Personalizable]
        public Layouts Layout
        {
            get { return _Layout; }
            set { _Layout = value; }
        }

        [WebDisplayName("Header")]
        [WebDescription("optionally display a custom web part header")]
        [WebBrowsable(true), Personalizable]
        public string Header
        {
            get { return _Header; }
            set { _Header = value; }
        }

        [WebDisplayName("Footer")]
        [WebDescription("optionally display a custom web part footer")]
        [WebBrowsable(true), Personalizable]
        public string Footer
        {
            get { return _Footer; }
            set { _Footer = value; }
        }

        [WebDisplayName("Lists to be included")]
        [WebDescription("Enter the Lists to be included (leave empty to include all Announcement Lists)")]
        [WebBrowsable(true), Personalizable]
        public string IncludeLists
        {
            get { return _IncludeLists; }
            set { _IncludeLists = value; }
        }

        [WebDisplayName("Category Filter")]
        [WebDescription("display only announcements matching the given categories")]
        [WebBrowsable(true), Personalizable]
        public string Category
        {
            get { return _Category; }
            set { _Category = value; }
        }

        [WebDisplayName("Property Filter")]
        [WebDescription("Enter the optional Property Filter expression for filtering")]
        [WebBrowsable(true), Personalizable]
        public string PropertyFilter
        {
            get { return _PropertyFilter; }
            set { _PropertyFilter = value; }
        }

        [WebDisplayName("Site Collection Name")]
        [WebDescription("optionally enter the name of the site collection(s) if the lists are to be rolled-up in another site collection")]
        [WebBrowsable(true), Personalizable]
        public string SiteName
        {
            get { return _SiteName; }
            set { _SiteName = value; }
        }

        [WebDisplayName("Search only Subsites")]
        [WebDescription("Roll up only news defined in a subsite of the current site")]
        [WebBrowsable(true), Personalizable]
        public bool SubsitesOnly
        {
            get { return _SubsitesOnly; }
            set { _SubsitesOnly = value; }

        }

        [WebDisplayName("Suppress expired items")]
        [WebDescription("Suppress announcements that have expired")]
        [WebBrowsable(true), Personalizable]
        public bool SuppressExpired
        {
            get { return _SuppressExpired; }
            set { _SuppressExpired = value; }

        }

        /// <summary>
        /// Each semicolon-separated entry becomes one trimmed item of the AENRsort drop-down, so a
        /// trailing semicolon adds an empty item.
        /// </summary>
        [WebDisplayName("Interactive Sort Menu")]
        [WebDescription("enter the desired Sort column names (separated by semicolons)")]
        [WebBrowsable(true), Personalizable]
        public string SortBy
        {
            get { return _SortBy; }
            set { _SortBy = value; }

        }

        [WebDisplayName("Cache Retention Time")]
        [WebDescription("Enter the cache retention time in minutes")]
        [WebBrowsable(true), Personalizable]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }

        /// <summary>
        /// Holds pipe-separated key=value pairs: CreateChildControls parses htmlcache, ajax,
        /// refreshbutton, wpclass and trace, while other checks search the raw string for
        /// case-sensitive substrings such as IE10=0, showlikes=1 and trace=1.
        /// </summary>
        [WebDisplayName("Options")]
        [WebDescription("Enter any additional optional web part options as needed")]
        [WebBrowsable(true), Personalizable]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        [WebBrowsable(true), Personalizable]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        /// <summary>
        /// WebBrowsable(false) hides it from the tool pane, yet it stays personalized, so the date
        /// stamped in OnPreRender persists once personalization is marked dirty.
        /// </summary>
        [WebDisplayName("Install Date")]
        [WebBrowsable(false), Personalizable]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        #endregion
        // config pane
        public override EditorPartCollection CreateEditorParts()
        {
            // Supplies the custom configuration pane as a single MyEditor part whose ID is the
            // part's ID plus _editorPart, so a part g_1 gets an editor g_1_editorPart.
            ArrayList editorPartList = new ArrayList();
            MyEditor propertyEditorPart = new MyEditor();

            //always assign an unique id to the custom editor part
            propertyEditorPart.ID = this.ID + "_editorPart";
            editorPartList.Add(propertyEditorPart);

            return new EditorPartCollection(editorPartList);
        }


        /// <summary>
        /// Called back by the connected provider; a null value leaves myConnField unchanged, and
        /// any other object is stored through ToString, so a number 42 arrives as "42".
        /// </summary>
        private void ReceiveField(object objField)
        {
            //convert the incoming value to string
            if (objField != null)
            {
                myConnField = objField.ToString();
            }
        }

        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            // The connection framework calls this when a provider is connected; the provider is
            // kept, and its value is requested at once through the ReceiveField callback.
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }

        /// <summary>
        /// Wired only when paging is on and async mode is off, so pageNbrField exists whenever this
        /// runs.
        /// </summary>
        private void PagerPrev_Click(Object sender, EventArgs e)
        {
            // The hidden field's value takes precedence over the query-string page, and the guard
            // keeps the page at zero or above: "3" becomes 2, while "0" stays 0.
            if (!string.IsNullOrEmpty(pageNbrField.Value)) pageNbr = int.Parse(pageNbrField.Value);
            if (pageNbr > 0)
            {
                pageNbr--;
                pageNbrField.Value = pageNbr.ToString();
            }
        }

        private void PagerNext_Click(Object sender, EventArgs e)
        {
            // Increments without a check, so "4" becomes 5; an empty field starts from the pageNbr
            // set in CreateChildControls.
            if (!string.IsNullOrEmpty(pageNbrField.Value)) pageNbr = int.Parse(pageNbrField.Value);
            pageNbr++;
            pageNbrField.Value = pageNbr.ToString();
        }

        protected void RefreshWebpart_Click(object sender, EventArgs e)
        {
            if (trace) debugOutput += "<li><b>RefreshClick</b>";
            // Does nothing when no cached HTML exists under htmlCacheKey; otherwise it removes the
            // entry and clears htmlCacheActive so OnPreRender no longer returns early.
            if (HttpContext.Current.Cache[htmlCacheKey] != null)
            {
                HttpContext.Current.Cache.Remove(htmlCacheKey);
                htmlCacheActive = false;
                ChildControlsCreated = false; // build the part again, now past the cache
                if (trace) debugOutput += "<li>Cache flushed";

            }
        }

        #region Runtime methods
        
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Uses the same disabled test as CreateChildControls, AEdisabled=1 in the query or a
            // title ending in /disabled, and skips all setup.
            if (Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) return;
            debugOutput += "<li><b>OnLoad</b>";

            SPVersion = SPFarm.Local.BuildVersion.Major;
            // The agent is lowered so the chrome/ test matches any casing, and a missing agent
            // becomes an empty string before the Contains calls.
            string userAgent = (HttpContext.Current.Request.UserAgent ?? "").ToLower();
            debugOutput += "<br>UA=" + HttpUtility.HtmlEncode(userAgent);
            // The IE=10 compatibility tag is added only for major version 14, the Cards layout, a
            // non-Chrome agent and Options lacking IE10=0; AddAt(0) puts it first in the head,
            // because Internet Explorer honours X-UA-Compatible only near the top.
            if (SPVersion == 14 && _Layout == Layouts.Cards && !userAgent.Contains("chrome/") && !_Options.Contains("IE10=0"))
            {
                debugOutput += "<br>setting IE10 Mode..";
                HtmlMeta ieCompatMeta = new HtmlMeta();
                ieCompatMeta.HttpEquiv = "X-UA-Compatible";
                ieCompatMeta.Content = "IE=10";
                this.Page.Header.Controls.AddAt(0, ieCompatMeta);
            }
        }

        protected override void CreateChildControls()
        {
            // The result is kept in isDisabled so OnPreRender can skip its work as well.
            isDisabled = (Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled"));
            if (isDisabled) return;

            // For a non-negative counter, wpInstance stays between 0 and 99; a count of 237 gives
            // 37.
            ValviRioRollupInstanceCounter++;
            wpInstance = ValviRioRollupInstanceCounter % 100;
            trace = (Page.Request.QueryString["AEtrace"] == "1");

            // Read here as well as in OnLoad, so the showlikes check below uses the farm's value
            // whichever of the two runs first.
            SPVersion = SPFarm.Local.BuildVersion.Major;
            SPBuild = SPFarm.Local.BuildVersion.Build;

            isTile = !(HttpContext.Current.Request.QueryString["wp"] == null); //tile on Office365?
            // isSPFx requires a non-empty ifr argument, and its raw text is kept in iframeHtml.
            isSPFx = !string.IsNullOrEmpty(Page.Request.QueryString["ifr"]);
            iframeHtml = HttpContext.Current.Request.QueryString["ifr"];

            //read Options
            string wpclass = "";
            // Each pipe-separated entry is split at its first equals sign, so
            // "htmlcache=10|Ajax=1" yields htmlcache with 10 and ajax with 1.
            foreach (string opt in _Options.Split('|'))
            {
                string optkey = opt;
                string optvalue = "";
                int i = optkey.IndexOf("=");
                // The i > 0 test requires a non-empty key, so an entry such as "=5" or "ajax"
                // keeps its whole text as the key with an empty value.
                if (i > 0)
                {
                    optvalue = optkey.Substring(i + 1);
                    optkey = optkey.Substring(0, i);
                }

                // Keys match in any case but values do not: ajax=1 turns ajax on, while ajax=true
                // leaves it off; unknown keys are ignored, and a later duplicate wins.
                switch (optkey.ToLower())
                {
                    case "htmlcache":
                        // The value must be an integer, or int.Parse throws and the exception
                        // leaves this method.
                        htmlCacheDuration = int.Parse(optvalue);
                        break;

                    case "ajax":
                        ajax = (optvalue == "1");
                        break;

                    case "refreshbutton":
                        hasRefreshButton = (optvalue == "1");
                        break;

                    case "wpclass":
                        // A wpclass value replaces the default CSS classes "AENR AEWebpart"
                        // entirely at the end of this method, while an empty value keeps the
                        // defaults.
                        wpclass = optvalue;
                        break;

                    case "trace":
                        // Runs after the AEtrace query check, so trace=0 in Options turns tracing
                        // off even when the query asks for it.
                        trace = (optvalue == "1");
                        break;
                }
            }
            // Keyed by the part's ID so that several instances on one page keep separate cached
            // HTML.
            htmlCacheKey = "AENRhtml" + this.ID;
            // The button is added before the cache check, so it exists even when cached HTML is
            // served, and its click can flush that cache on postback.
            if (hasRefreshButton)
            {
                refreshButton = new Button();
                refreshButton.ID = "AENRrefresh";
                refreshButton.Text = "Refresh";
                refreshButton.CausesValidation = false;
                refreshButton.Click += new EventHandler(this.RefreshWebpart_Click);
                this.Controls.Add(refreshButton);
            }

            //use the full HTML from cache if any, unless AErefresh is requested
            if (HttpContext.Current.Cache[htmlCacheKey] != null && htmlCacheDuration > 0 && HttpContext.Current.Request.QueryString["aecache"] != "0")
            {
                // Reached only when cached HTML exists, htmlcache is above zero and aecache is not
                // 0; AErefresh must equal this part's ID to drop the entry and rebuild, while any
                // other value, or none, serves the cache and returns before the ajax, sort and
                // paging controls are created.
                if (trace) { debugOutput += "<li>Instance=" + wpInstance + "<li>WPID=" + this.ID; }
                var arg = HttpContext.Current.Request.QueryString["AErefresh"];
                if (!string.IsNullOrEmpty(arg) && arg == this.ID)
                {
                    HttpContext.Current.Cache.Remove(htmlCacheKey);
                }
                else
                {
                    htmlCacheActive = true;
                    return;
                }
            }

            // Ajax mode only ensures jQuery is loaded and then stops, leaving out query arguments,
            // the sort menu and the pager; OnPreRender also returns early for it.
            if (ajax)
            {
                #region render ajax javascript call
                //load the jQuery library from the CDN
                string url = @"https://ajax.aspnetcdn.com/ajax/jQuery/jquery-1.10.2.js";
                // The script URL serves as the registration key, so several ajax parts on one page
                // register jQuery only once.
                if (!this.Page.ClientScript.IsClientScriptBlockRegistered(url))
                {
                    string script = string.Format("<script language='javascript' src='{0}'></script>", url);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), url, script);
                }
                return;//end ajax
                #endregion
            }

            #region Process querystring Arguments
            //process any async args provided in replacement of the standard args
            var aenrkey = HttpContext.Current.Request.QueryString["aenrkey"];
            if (trace) { debugOutput += "<li>Cache Key:" + this.ID + "=" + HttpUtility.HtmlEncode(aenrkey); }
            // Any non-empty aenrkey turns on asyncMode and names a cache entry of AENRArgs_ plus
            // the key, so abc reads AENRArgs_abc.
            if (!string.IsNullOrEmpty(aenrkey))
            {
                asyncMode = true;
                aenrkey = "AENRArgs_" + aenrkey;
                if (HttpContext.Current.Cache[aenrkey] != null)
                {
                    try
                    {
                        // The cached string must hold at least 33 fields split on the broken-bar
                        // character, in the same order as the properties above, with text that
                        // int.Parse, bool.Parse and Enum.Parse accept, such as 5, True or Cards.
                        var AENRargs = (string)HttpContext.Current.Cache[aenrkey];
                        if (trace) debugOutput += "<li>Passed arguments:" + AENRargs;

                        var args = AENRargs.Split('¦');
                        // Assignments run in order, so if a field fails to parse or the string is
                        // too short, earlier fields keep the passed values, later ones keep their
                        // previous values, and the catch appends the message to rollupHtml.
                        _NbrItems = int.Parse(args[0]);
                        _NbrItemsPerList = int.Parse(args[1]);
                        _ItemStyle = args[2];
                        _More = int.Parse(args[3]);
                        _MoreText = args[4];
                        _SuppressHtml = bool.Parse(args[5]);
                        _ShowPictures = (Pictures)Enum.Parse(typeof(Pictures), args[6]);
                        _ThumbnailHeight = int.Parse(args[7]);
                        _DefaultThumbnail = args[8];
                        _PageSize = int.Parse(args[9]);
                        _ShowAttachments = bool.Parse(args[10]);
                        _ShowAuthor = bool.Parse(args[11]);
                        _ShowListName = bool.Parse(args[12]);
                        _ShowSiteName = bool.Parse(args[13]);
                        _ShowDate = bool.Parse(args[14]);
                        _ShowTimeDelta = bool.Parse(args[15]);
                        _NewFlag = bool.Parse(args[16]);
                        _DetailViewPopup = bool.Parse(args[17]);
                        _ExtraColumn = args[18];
                        _Layout = (Layouts)Enum.Parse(typeof(Layouts), args[19]);
                        _Header = args[20];
                        _Footer = args[21];
                        _IncludeLists = args[22];
                        _Category = args[23];
                        _PropertyFilter = args[24];
                        _SiteName = args[25];
                        _SubsitesOnly = bool.Parse(args[26]);
                        _SuppressExpired = bool.Parse(args[27]);
                        _SortBy = args[28];
                        _CacheDuration = int.Parse(args[29]);
                        _Options = args[30];
                        _LicenseKey = args[31];
                        _InstallDate = DateTime.Parse(args[32]);
                        // Tracing now follows only the passed Options string, overriding the query
                        // and option settings made earlier.
                        trace = (_Options.Contains("trace=1"));
                    }
                    catch (Exception ex) { rollupHtml += "<br>Passed Parameters Error: " + ex.Message; }
                }
            }
            #endregion
            #region Load liked list if needed
            // The likes script is registered for major version 15 and up when Options contains
            // showlikes=1, keyed by its path so it loads once per page.
            if (SPVersion >= 15 && _Options.Contains("showlikes=1"))
            {
                string url = "/_layouts/15/images/WelsaNor/AELikes.js";
                if (!this.Page.ClientScript.IsClientScriptBlockRegistered(url))
                {
                    string script = string.Format("<script language='javascript' src='{0}'></script>", url);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), url, script);
                }
            }
            #endregion

            if (!string.IsNullOrEmpty(_SortBy))
            {
                // AutoPostBack makes each change of selection post the page back; "Title; Created"
                // yields the items Title and Created.
                sortMenu = new DropDownList();
                sortMenu.ID = "AENRsort";
                sortMenu.AutoPostBack = true;
                foreach (string name in _SortBy.Split(';')) sortMenu.Items.Add(name.Trim());
                this.Controls.Add(sortMenu);
            }
            #region Paging Controls
            pageSize = _PageSize;
            // On a tile request the pagesize query argument, which must be an integer, replaces
            // the configured size, and any result of zero or less turns paging off.
            if (isTile && HttpContext.Current.Request.QueryString["pagesize"] != null) pageSize = int.Parse(HttpContext.Current.Request.QueryString["pagesize"]);
            paging = (pageSize > 0); //paging if >0

            if (paging)
            {
                var aenrpage = Page.Request.QueryString["AENRpage"];
                // When AENRpage is absent, paging starts at page 0; after that, the click handlers
                // move the page using the hidden field's value.
                if (string.IsNullOrEmpty(aenrpage)) { pageNbr = 0; } else { pageNbr = int.Parse(aenrpage); }
                if (trace) debugOutput += "<li>PageNbr=" + pageNbr;

                // Wraps the prev button, the pager text and the next button in one paragraph of
                // class AENRpagercontainer, placed clear of floated content.
                this.Controls.Add(new LiteralControl("<p class=AENRpagercontainer style='clear:both'>")); 
                prev.ID = "AENRprev";
                prev.Text = "<";
                // In async mode the buttons call the AENRpaging client function with the
                // neighbouring page and cancel the postback, so from page 2 prev passes 1 and next
                // passes 3; otherwise the server-side click handlers run.
                if (asyncMode)
                    prev.OnClientClick = "AENRpaging(" + (pageNbr - 1) + ");return false;";
                else
                    prev.Click += new EventHandler(this.PagerPrev_Click);
                prev.CausesValidation = false;
                prev.CssClass = "AENRpager";
                prev.Attributes.Add("style", "font:bold 12pt Consolas;text-decoration:none");
                this.Controls.Add(prev);

                pager.Text = "pager";
                this.Controls.Add(pager);

                next.ID = "AENRnext";
                next.Text = ">";
                if (trace) debugOutput += "<li>AsyncMode=" + asyncMode;
                if (asyncMode)
                    next.OnClientClick = "AENRpaging(" + (pageNbr + 1) + ");return false;";
                else
                    next.Click += new EventHandler(this.PagerNext_Click);
                next.CausesValidation = false;
                next.CssClass = "AENRpager";
                next.Attributes.Add("style", "font:bold 12pt Consolas;text-decoration:none");
                this.Controls.Add(next);
                this.Controls.Add(new LiteralControl("</p>"));

                // The hidden field carries the page number in view state across postbacks, and the
                // click handlers read it from there; it is created only when paging is on.
                pageNbrField = new HiddenField();
                pageNbrField.EnableViewState = true;
                this.Controls.Add(pageNbrField);
            }
            #endregion
            //insert custom webpart class?
            if (!string.IsNullOrEmpty(wpclass))
                this.CssClass = wpclass;
            else
                this.CssClass = "AENR AEWebpart";
        }
        /// <summary>
        /// Runs the install-date stamp and the edit-mode page reset only for a full render:
        /// disabled, ajax, cached-HTML and tile requests return first.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (trace) debugOutput += "<li><b>PreRender</b>";
            if (isDisabled || ajax || htmlCacheActive || isTile) return;

            // A non-empty AENR app setting prevents the install date from being stamped.
            string AENR = System.Configuration.ConfigurationSettings.AppSettings["AENR"];

            //init install date
            try
            {
                // Any exception in this block is appended to rollupHtml, with its stack trace
                // added to debugOutput, instead of failing the page.
                bool inWebPartEditMode = false;
                System.Web.UI.WebControls.WebParts.WebPartManager manager = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
                // Any WebPartManager on the page counts as edit mode here, whatever its display
                // mode; the display-mode checks below narrow that down.
                inWebPartEditMode = (manager != null);
                // Stamped only once, because after InstallDate holds a real date this test fails;
                // marking personalization dirty lets the manager save the new value.
                if (InstallDate == DateTime.MinValue && String.IsNullOrEmpty(AENR))
                {
                    InstallDate = System.DateTime.Now;
                    if (inWebPartEditMode) this.SetPersonalizationDirty();
                }

                if (inWebPartEditMode)
                {
                    // Entering edit or design display mode resets to the first page, both in
                    // pageNbr and, when paging is on, in the hidden field, which exists only then.
                    if (manager.DisplayMode == WebPartManager.EditDisplayMode)
                    {
                        if (trace) debugOutput += "<li>EditDisplayMode=On";
                        pageNbr = 0;
                        if (paging) pageNbrField.Value = "0";
                    }
                    if (manager.DisplayMode == WebPartManager.DesignDisplayMode)
                    {
                        if (trace) debugOutput += "<li>DesignMode=On";
                        pageNbr = 0;
                        if (paging) pageNbrField.Value = "0";
                    }
                }
            }
            catch (Exception ex) { rollupHtml += "Web Part Manager:" + ex.Message; debugOutput += "<li>" + ex.StackTrace; }
        }
        #endregion
    }
}
