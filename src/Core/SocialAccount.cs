/*
 * Holds one linked social account's fields as settable properties. It also maps a network label to
 * the SocialNetwork enum.
 */
using System;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Enums;

namespace BeldaTra.Core
{
	public class SocialAccount
	{
		public SocialAccount ()
		{
		}
		public string BrandID { get; set; }
		public string Platform { get; set; }
		public string PlatformID { get; set; }
		public string Username { get; set; }
		public string Link { get; set; }
		public string Token { get; set; }
		public string Secret { get; set; }
		public DateTime LastAuthed { get; set; }
		public bool Valid { get; set; }
		public bool Selected{ get; set; }

		/// <summary>
		/// Set independently of Platform. Nothing here derives one from the other.
		/// </summary>
		public SocialNetwork Network { get; set; }
		public bool ReverbEnabled { get; set; }
		public string AvatarUrl { get; set; }

		/// <summary>
		/// Matches exact, case-sensitive labels. Anything else yields SocialNetwork.Unknown,
		/// including null, which a C# string switch sends to default, and "twitter" in lower case.
		/// For example, "Google" maps to GooglePlus and "LinkedIn company" maps to
		/// LinkedIn_company.
		/// </summary>
		public static SocialNetwork StringToSocialNetwork (String s)
		{
			SocialNetwork network = SocialNetwork.Unknown;

			switch (s) {
			case "Facebook page":
				network = SocialNetwork.Facebook_page;
				break;
			case "Facebook profile":
				network = SocialNetwork.Facebook_profile;
				break;
			case "LinkedIn page":
				network = SocialNetwork.LinkedIn_page;
				break;
			case "LinkedIn profile":
				network = SocialNetwork.LinkedIn_profile;
				break;
			case "LinkedIn company":
				network = SocialNetwork.LinkedIn_company;
				break;
			case "Twitter":
				network = SocialNetwork.Twitter;
				break;
			case "Yelp":
				network = SocialNetwork.Yelp;
				break;
			case "Google":
				network = SocialNetwork.GooglePlus;
				break;
			case "Pinterest":
				network = SocialNetwork.Pinterest;
				break;
			case "Instagram":
				network = SocialNetwork.Instagram;
				break;
			default:
				network = SocialNetwork.Unknown;
				break;
			}

			return network;
		}

	}
}
