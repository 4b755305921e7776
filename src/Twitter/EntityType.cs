/*
 * Twitter entity kinds (URL, hashtag, mention and cashtag), numbered 0 to 3.
 */
namespace BeldaTra.Twitter
{
	public enum EntityType { Url = 0, Hashtag = 1, Mention = 2, Cashtag = 3 }
}
