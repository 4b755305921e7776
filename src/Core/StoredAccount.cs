/*
 * Account record for data-contract serialization, whose properties map to the "username" and
 * "password" keys.
 */
using System.Runtime.Serialization;

namespace BeldaTra.Core
{
	[DataContract(Name = "")]
	public class StoredAccount
	{
		public StoredAccount ()
		{
		}

		[DataMember (Name = "username")]
		public string Username { get; set; }

		[DataMember (Name = "password")]
		public string HashedPassword { get; set; }
	}
}
