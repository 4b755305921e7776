/*
 * Holds a keyword's text together with its Id; both stay settable after construction.
 */
namespace BeldaTra.Misc
{
	public class TwitterKeyword
	{
		public TwitterKeyword (string keyword, string id)
		{
			Keyword = keyword;
			Id = id;
		}

		public string Keyword {
			get;
			set;
		}


		public string Id {
			get;
			set;
		}
	}
}
