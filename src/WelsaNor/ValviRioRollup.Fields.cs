/*
 * Declares the state of a SharePoint web part as fields only, with no logic. Protected fields hold
 * configurable settings with their default values, while private fields hold rendered HTML, debug
 * text, paging controls and a cache key for each instance. Three private nested holder classes
 * group the working data: RenderOptions for display settings, RollupQueryData for query and row
 * state, and RollupContext, which pairs one of each with a site collection string.
 */
using System.Collections;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.HtmlControls;

namespace WelsaNor
{
	public partial class ValviRioRollup : System.Web.UI.WebControls.WebParts.WebPart
	{
		protected int _NbrItems = 5;
		protected int _NbrItemsPerList = 3;
		/// <summary>
		/// Holds CSS declarations separated by semicolons, in the form of an inline style attribute
		/// value.
		/// </summary>
		protected string _ItemStyle = "background-color:#ffffff;border-bottom:1px solid #ddd;margin-bottom:8px";
		protected int _More = 30;
		protected string _MoreText = "(read more)";
		protected bool _SuppressHtml = true;
		protected int _ThumbnailHeight = 50;
		protected string _DefaultThumbnail = "";
		protected int _PageSize = 10;
		protected bool _ShowAuthor = true;
		protected bool _ShowDate = true;
		protected bool _ShowTimeDelta = true;
		protected bool _NewFlag = true;
		protected bool _DetailViewPopup = true;
		protected string _ExtraColumn = "";
		protected string _Header = "";
		protected string _Footer = "";
		protected string _IncludeLists = "";
		protected string _Category = "";
		protected string _PropertyFilter = "";
		protected string _SiteName = "";
		protected bool _SubsitesOnly = true;
		protected bool _SuppressExpired = true;
		protected string _SortBy = "";
		protected string _Options = "";
		protected string _LicenseKey = "";
		/// <summary>
		/// These start empty for each instance and are filled in as the web part works.
		/// </summary>
		string rollupHtml = "";
		string debugOutput = "";
		/// <summary>
		/// The paging links and pager literal are created when the instance is constructed, so each
		/// web part on a page has its own controls. Nothing here adds them to a control tree.
		/// </summary>
		System.Web.UI.WebControls.LinkButton prev = new System.Web.UI.WebControls.LinkButton();
		System.Web.UI.WebControls.LinkButton next = new System.Web.UI.WebControls.LinkButton();
		System.Web.UI.LiteralControl pager = new System.Web.UI.LiteralControl();
		/// <summary>
		/// Static fields are shared by every instance in the application domain, unlike the
		/// instance fields above.
		/// </summary>
		static public string licenseInfo = "";
		static int ValviRioRollupInstanceCounter = 0;
		string layouts = "/_layouts";
		string htmlCacheKey = "";
		string iconPath = "/_layouts/images/WelsaNor/";
		string iframeHtml = "";
		/// <summary>
		/// This field is separate from the protected _PageSize, although both default to 10, so
		/// changing one does not change the other.
		/// </summary>
		private int pageSize = 10;
		string myConnField = "";

		/// <summary>
		/// The body is empty, so all starting state comes from the field initializers, which C#
		/// runs before the constructor body.
		/// </summary>
		public ValviRioRollup()
		{

		}

		/// <summary>
		/// Groups the display settings into one object. Owner points back to the web part and
		/// writer holds the HtmlTextWriter, so code that receives only this object can still reach
		/// both.
		/// </summary>
		private sealed class RenderOptions
		{
			public System.Collections.ArrayList TabNames;
			public int nbrNewsItems;
			public int nbrItemsPerList;
			public string dateFormat;
			public bool showTimeDelta;
			public string datePrefix;
			public bool imageBorder;
			public bool showPresence;
			public string detailView;
			public string templateID;
			public string bodyField;
			public bool showMoreAlways;
			public string linkTarget;
			public string layoutTemplate;
			public string titleStyle;
			public string bodyStyle;
			public string pictureStyle;
			public string footerStyle;
			public bool showAttachmentFilename;
			public string detailPopupTitle;
			public string auditColumn;
			public bool customItemContainer;
			public bool audit;
			public string clickColumn;
			public int nbrColumns;
			public bool showLikes;
			public bool groupByTopOnly;
			public int cropImage;
			public bool linkImage;
			public bool openLinkInDialog;
			public string dtSortBy;
			public string featuredImageStyle;
			public bool showClicks;
			public bool groupByCategory;
			public bool hasTabs;
			public string expires;
			public bool useDisplayForm;
			public bool detailPopSPFx;
			public bool cleanupBody;
			public Layouts layout;
			public bool headlineList;
			public int reason;
			public ValviRioRollup Owner;
			public System.Web.UI.HtmlTextWriter writer;
		}

		/// <summary>
		/// Groups the site data query, its SPSite and the data for each row. Fields such as count,
		/// totalCount and pageItemCount hold paging counts.
		/// </summary>
		private sealed class RollupQueryData
		{
			public int newFlagDays;
			public string webLCID;
			public Microsoft.SharePoint.SPSite mySite;
			public bool multipleSiteCollections;
			public Microsoft.SharePoint.SPSiteDataQuery query;
			public string titleField;
			public string authorField;
			public bool externalLinks;
			public string moreText;
			public string catName;
			public string extraColumn;
			public string[] extraColumns;
			public string[] extraFormat;
			public string extraColumnOne;
			public Pictures showPictures;
			public bool showAttachments;
			public bool sourceUrl;
			public bool usesNRDetailView;
			/// <summary>
			/// ArrayList is non-generic, so its elements come back as object and must be cast when
			/// read. The same holds for itemListPaths and rows.
			/// </summary>
			public System.Collections.ArrayList dataColumns;
			public string propertyFilter;
			public bool isModernPage;
			public bool hasIncludes;
			public string sortBy;
			public string showDateField;
			public string itemStyle;
			public string rowStyle;
			public bool suppressTitleLink;
			public string wpTitle;
			public string pageUrl;
			public System.Collections.ArrayList itemListPaths;
			public string[] includes;
			public string rss;
			public bool rssFeed;
			public int thumbnailHeight;
			public int more;
			public bool showSiteName;
			public bool showListName;
			public bool showAuthor;
			public int cardWidth;
			public int cardHeight;
			public string newItemURL;
			public bool isListAuthor;
			public string userAccount;
			public int count;
			public int totalCount;
			public System.Collections.ArrayList rows;
			public string[] rowDates;
			public int pageItemCount;
			public int columnWidth;
			public int likesID;
			public string currentGroup;
			public bool detailViewPopup;
			public string firstCategory;
			public string[] extraColorSwatches;
			public string currentGroupName;
			public bool showDate;
		}

		private sealed partial class RollupContext
		{
			/// <summary>
			/// Bundles one query-data object and one render-options object so that they can be
			/// passed around together with the site collection string.
			/// </summary>
			public RollupQueryData queryData;
			public RenderOptions renderOptions;
			public string siteCollection;
		}
	}
}
