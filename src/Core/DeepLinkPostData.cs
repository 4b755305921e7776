/*
 * Plain data holder for a post's message, image URL and post date, with no behavior of its own.
 */
using System;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Core
{
	public class DeepLinkPostData
	{
		public DeepLinkPostData ()
		{
		}

		public string Message { get; set; }

		public string ImageUrl { get; set; }

		public DateTime PostDate { get; set; }
	}
}
