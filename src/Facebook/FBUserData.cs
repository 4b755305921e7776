/*
 * Holds a user's profile fields and access token. The constructor defaults Plan to "free",
 * Platform to "Business" and all other strings to empty, so none starts null.
 */
using System;

namespace BeldaTra.Facebook
{
	public class FBUserData
	{
		public string Email { get; set; }

		public string Plan { get; set; }

		public string Platform { get; set; }

		public FBUserData()
		{
			Plan = "free";
			Platform = "Business";
			Email = String.Empty;
			UserID = String.Empty;
			FirstName = String.Empty;
			LastName = String.Empty;
			AccessToken = string.Empty;
		}

		public string UserID { get; set; }

		public string FirstName { get; set; }
		public string LastName { get; set; }

		public string AccessToken { get; set; }
	}
}
