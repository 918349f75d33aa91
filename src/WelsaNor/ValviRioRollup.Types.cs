/*
 * Supports a SharePoint web part with helper types and an editor panel. ElevatedAuthorLoader fills
 * an AuthorInfo's email and picture URL from the site user list, keyed by its userID. RssWriter
 * saves the feed's rss text to a file, two enums name layout and picture options, and MyEditor
 * shows fixed info text plus any license note.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;

using System.Xml.Serialization;

//our code

using System.Security.Cryptography;

namespace WelsaNor
{
	public partial class ValviRioRollup : WebPart
	{
		private sealed partial class RollupContext
		{
			internal sealed class AuthorInfo
			{
				public int userID;
				public string email;
				public string pictureURL;
			}

			internal sealed class ElevatedAuthorLoader
			{
				public AuthorInfo Profile;
				public RollupContext Context;
				public RollupQueryData Feed;
				public RenderOptions Settings;
				public string siteUrl;

				/// <summary>
				/// Callers must set Profile, with its userID, and siteUrl first; GetItemById throws
				/// when no user entry has that ID.
				/// </summary>
				public void LoadUserProfile()
				{
					// Opens its own SPSite and SPWeb from the URL so the lookup runs under
					// whatever identity calls this method.
					// The web is disposed before its site, also when the lookup throws.
					using (SPSite site = new SPSite(siteUrl))
					using (SPWeb web = site.OpenWeb())
					{
						SPList users = web.SiteUserInfoList;
						SPListItem thisUser = users.GetItemById(Profile.userID);
						// A null column value stores null, since casting null to string succeeds.
						Profile.pictureURL = (string)thisUser["Picture"];
						Profile.email = (string)thisUser["EMail"];
						// EMail / Picture
					}
				}
			}
		}

		private sealed class RssWriter
		{
			public RollupQueryData Feed;
			public RenderOptions Settings;
			public string rssFilename;

			public void WriteRssFile()
			{
				// Creates the file or overwrites an existing one; WriteLine adds a line break
				// after the feed text.
				StreamWriter rssFile = new StreamWriter(rssFilename);
				rssFile.WriteLine(Feed.rss);
				rssFile.Flush();
				rssFile.Close();
			}
		}

		public enum Layouts
		{
			linear = 0, indented = 1, single = 2, embedded = 3, Grid = 4, featured = 5, Cards = 6, Newsroom = 7
		}

		public enum Pictures
		{
			none = 0, Author = 1, Embedded = 2, SiteIcon = 3, Extra_Column = 4, Attachment = 5
		}
	}

	public class MyEditor : EditorPart
	{
		protected override void RenderContents(HtmlTextWriter writer)
		{
			//Render tool editing menu
			writer.Write("AE News Rollup Web Part<br>&copy; 2024 <a href='http://www.vendor.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
			writer.Write("<br><span style='color:gray'>Version 1.2.78</span>");
			writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5798' target=_blank>(Details..)</a>");
			// licenseInfo is static, so every editor instance shows the same note.
			if (ValviRioRollup.licenseInfo != "")
			{
				writer.Write("<br/><font color=green>" + ValviRioRollup.licenseInfo + "</font>");
			}

		}

		public override void SyncChanges()
		{

		}

		/// <summary>
		/// Reports success without copying anything into the web part, as SyncChanges also does
		/// nothing.
		/// </summary>
		public override bool ApplyChanges()
		{
			return true;
		}
	}
}
