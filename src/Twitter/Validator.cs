using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BeldaTra.Twitter
{
	/// <summary>
	/// Counts a tweet the way Twitter does: every link, whatever its length, takes the length of a
	/// shortened link.
	/// </summary>
	public class Validator
	{
		public const int ShortUrlLength = 23;

		static readonly Regex UrlPattern = new Regex (@"\b(?:https?://|www\.)[^\s]+", RegexOptions.IgnoreCase);

		public int GetTweetLength (string text)
		{
			text = text.Normalize (NormalizationForm.FormC);
			int length = new StringInfo (text).LengthInTextElements;
			foreach (Match match in UrlPattern.Matches (text)) {
				var url = new Entity (match, EntityType.Url, 0);
				length += ShortUrlLength - new StringInfo (url.Value).LengthInTextElements;
			}
			return length;
		}
	}
}
