/*
 * Plain data models for posts fetched from two social networks, each extending ListeningPostData,
 * plus the user record a Twitter post points to. TwitterUser normalises its screen name on
 * assignment, and the Twitter post builds its link from that stored name.
 */
namespace BeldaTra.Misc
{
	public class TwitterListeningPostData : ListeningPostData
	{
		public TwitterListeningPostData ()
		{
		}

		public string InReplyToStatusId { get; set; }

		public string InReplyToStatusUserId { get; set; }

		public string InReplyToScreenName { get; set; }

		public TwitterUser PostUser { get; set; }

		public long RetweetCount { get; set; }

		public long FavoriteCount { get; set; }

		public string[] MediaUrls { get; set; }

		public bool Favorited { get; set; }

		public string LinkUrl {
			get {
				// PostUser must be set before this is read. ScreenName already carries the leading
				// "@", so the path segment comes out as "@name".
				return string.Format ("https://twitter.com/{0}/status/{1}", PostUser.ScreenName, Id);
			}
		}

		public TwitterUser[] MentionedUsers { get; set; }

		public bool Retweeted { get; set; }
	}

	public class TwitterUser
	{
		string _screenName;

		public TwitterUser ()
		{
		}

		public string Id { get; set;}

		public string Name { get; set;}

		public string ScreenName { 
			get { return _screenName; }
			// The "@" is prepended on every assignment: setting "bob" stores "@bob", assigning the
			// read value back yields "@@bob", and null yields "@".
			set { _screenName = string.Format ("@{0}", value); }
		}

		public string Location { get; set;}

		public string Description { get; set; }

		public string WebsiteUrl { get; set; }

		public long NumberOfFollowers { get; set; }

		public long NumberOfFriends { get; set;}

		public string ProfileBackgroundImageUrl { get; set;}

		public string ProfileImageUrl { get; set;}
	}

	public class LinkedInListeningPostData : ListeningPostData
	{
		public LinkedInListeningPostData ()
		{
		}

		public long NumberOfLikes { get; set; }

		public string UserProfileImageUrl { get; set; }

	}
}
