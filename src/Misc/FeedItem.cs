/*
 * A data contract for one feed entry as read from JSON, built on TableViewItem so it can be shown
 * in a list. The title and display body are HTML-decoded when set and copied into the base Title
 * and Detail used for display. GetShortURL fills BitlyUrl in the background from a link-shortening
 * web API.
 */
using System.Runtime.Serialization;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Threading;
using System;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Misc {
	[DataContract]
    public class FeedItem : TableViewItem {
		String displayBody;
		String title;

		[DataMember(Name="date_published", IsRequired=true)]
		public String DatePublished { get; set; }

		[DataMember(Name="date_added", IsRequired=false)]
		public String DateAdded { get; set; }

		[DataMember(Name="added_date", IsRequired=true)]
		public String AddedDate { get; set; }

		[DataMember(Name="uuid", IsRequired=true)]
		public String UUID { get; set; }

		[DataMember(Name="deactivated", IsRequired=true)]
		public Boolean Deactivated { get; set; }

		[DataMember(Name="content_type", IsRequired=true)]
		public String ContentType { get; set; }

		/// <summary>
		/// Setting this decodes HTML entities, so "&amp;amp;" becomes "&amp;". The decoded text is
		/// also written to Detail, which means the list row shows the decoded form.
		/// </summary>
		[DataMember(Name="display_body", IsRequired=true)]
		public String DisplayBody {
			get {
				return displayBody;
			}
			set {
				displayBody = System.Web.HttpUtility.HtmlDecode(value);
				Detail = displayBody;
			}
		}

		[DataMember(Name="post_body", IsRequired=true)]
		public String PostBody { get; set; }

		[DataMember(Name="image_url", IsRequired=true)]
		public String ImageUrl { get; set; }

		[DataMember(Name="link_url", IsRequired=true)]
		public String LinkUrl  { get; set; }

		/// <summary>
		/// The JSON key "title" maps here and not to the inherited Title. The setter decodes the
		/// value and then assigns base.Title itself.
		/// </summary>
		[DataMember(Name="title", IsRequired=true)]
		public String FeedTitle {
			get {
				return title;
			}
			set {
				title = System.Web.HttpUtility.HtmlDecode(value);
				base.Title = title;
			}
		}

		[DataMember(Name="tags", IsRequired=true)]
		public String[] Tags { get; set; }

		[DataMember(Name="generated_tags", IsRequired=true)]
		public String[] GeneratedTags { get; set; }

		[DataMember(Name="source", IsRequired=true)]
		public String Source { get; set; }

		[DataMember(Name="via", IsRequired=true)]
		public String Via { get; set; }

		[DataMember(Name="sequence", IsRequired=true)]
		public Int32 Sequence { get; set; }

		[DataMember(Name="_id", IsRequired=true)]
		public String ID { get; set; }

		[DataMember(Name="s3_thumb_url", IsRequired=false)]
		public String S3ThumbUrl { get; set; }

		/// <summary>
		/// This has no DataMember attribute, so it is not filled from JSON. Only GetShortURL sets
		/// it.
		/// </summary>
		public String BitlyUrl { get; set; }

		/// <summary>
		/// The request runs only when LinkUrl is non-empty and no short URL is stored yet. LinkUrl
		/// must not be null, because its Length is read. The method returns at once, and BitlyUrl
		/// is written later from the worker thread.
		/// </summary>
		public void GetShortURL() {
			if (LinkUrl.Length > 0 && string.IsNullOrEmpty(BitlyUrl)) {
				Thread t = new Thread (() => {
					// A failed request or an unexpected answer is logged and leaves BitlyUrl unset.
					try {
						using (var client = new WebClient()) {
							// LinkUrl is escaped so that its own query characters do not merge
							// into this request's query string.
							var contents = client.DownloadString(string.Format("https://api-ssl.bitly.com/v3/user/link_save?access_token={0}&longUrl={1}", "YOUR_BITLY_ACCESS_TOKEN", Uri.EscapeDataString(LinkUrl)));
							var obj = JToken.Parse(contents);

							// The link is taken only when status_code is 200 and status_txt is
							// "OK".
							if (obj["status_code"].ToObject<int>() == 200 && obj["status_txt"].ToString() == "OK")
								BitlyUrl = obj["data"]["link_save"]["link"].ToString();
						}
					} catch (Exception e) {
						MainDispatch.LogError("Failed to Get Short URL. Exception: " + e.ToString());
					}
				});
				t.Start ();
			}
		}
    }
}
