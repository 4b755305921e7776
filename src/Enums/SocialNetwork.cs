/*
 * Social network kinds with explicit values: LinkedIn and Facebook are split by account type, and
 * Unknown is -1.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Enums
{
	public enum SocialNetwork { LinkedIn_profile = 0, LinkedIn_page = 1, Facebook_page = 2, Facebook_profile = 3, Twitter = 4, GooglePlus = 5, Instagram = 6, Pinterest = 7, Yelp = 8, LinkedIn_company = 9, Unknown = -1 }
}
