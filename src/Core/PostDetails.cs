/*
 * Wraps a list of PostData and turns it into JSON with Newtonsoft.Json. The parameterless
 * constructor starts with an empty list.
 */
using System.Collections.Generic;

namespace BeldaTra.Core
{
	public class PostDetails
	{
		List<PostData> _postData = new List<PostData>();	

		public PostDetails (List<BeldaTra.Core.PostData> data)
		{
			PostData = data;
		}

		public PostDetails ()
		{
		}

		public List<PostData> PostData
		{
			get{return _postData;}
			set{_postData = value;}
		}

		/// <summary>
		/// Serializes only the list, so the output is a JSON array.
		/// </summary>
		public string JsonEncode()
		{
			return (Newtonsoft.Json.JsonConvert.SerializeObject(PostData));
		}
	}
}
