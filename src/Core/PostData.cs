/*
 * Describes one post as a data contract whose members serialize under snake_case names such as
 * platform_id. The three platform fields can only be set through the constructor, while Message
 * and ImageUrl stay writable afterward.
 */
using System.Runtime.Serialization;

namespace BeldaTra.Core
{
	[DataContract(Name="")]
	public class PostData
	{
		[DataMember(Name="platform_id")]
		public string PlatformId { get; private set; }
		[DataMember(Name="platform_name")]
		public string PlatformName { get; private set; }
		[DataMember(Name="platform")]
		public string Platform { get; private set; }
		[DataMember(Name="message")]
		public string Message {get; set;}
		[DataMember(Name="image_url")]
		public string ImageUrl {get; set;}

		public PostData (string platformId, string platformName, string platform, string message, string imageUrl)
		{
			this.PlatformId = platformId;
			this.PlatformName = platformName;
			this.Platform = platform;
			this.Message = message;
			this.ImageUrl = imageUrl;
		}
		/// <summary>
		/// Renders all five fields in one bracketed line. A null field shows as empty text, because
		/// string.Format formats null arguments that way.
		/// </summary>
		public override string ToString()
		{
			return string.Format("[PostData: PlatformId={0}, PlatformName={1}, Platform={2}, Message={3}, ImageUrl={4}]", PlatformId, PlatformName, Platform, Message, ImageUrl);
		}
	}
}
