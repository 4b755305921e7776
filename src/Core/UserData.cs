/*
 * Carries one user's account, platform and contact fields as plain auto-properties with no
 * validation or logic. LegacyUser stores one instance, and SocialAccounts holds that user's linked
 * SocialAccount records.
 */
using System;
using System.Collections.Generic;
using BeldaTra.Enums;

namespace BeldaTra.Core
{
	public class UserData
	{
		public UserData ()
		{
		}
		/// <summary>
		/// Holds the enum's zero value until it is assigned.
		/// </summary>
		public AccountLevel AccountLevel { get; set; }
		public long FacebookUserId { get; set; }
		public string LegacyId { get; set; }

		public string Username { get; set; }
		public string Password { get; set; }
		public string HashedPassword { get; set; }
		public string Id { get; set; }
		public string SignupId { get; set; }
		/// <summary>
		/// DateJoined and ActivityDate are DateTime.MinValue until they are set, so an unset date
		/// shows as year 1, not as missing.
		/// </summary>
		public DateTime DateJoined { get; set; }
		public DateTime ActivityDate { get; set; }
		public string Status { get; set; }
		public long FirstLogin { get; set; }
		public long Test { get; set; }
		public string LoginToken { get; set; }
		public string Host { get; set; }
		public long PlatformIndex { get; set; }
		public long VerticalID { get; set; }
		public string CanonicalHost { get; set; }
		public string PlatformTheme { get; set; }
		public string PlatformLogoUrl { get; set;}
		public string PlatformName { get; set; }
		/// <summary>
		/// Null until assigned, not an empty array. Callers must check before indexing.
		/// </summary>
		public string[] PlatformDescriptions { get; set; }
		public string PlatformContactEmail { get; set; }
		public string ImageUploadPath { get; set; }
		public long BrandID { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string MobileNumber { get; set; }
		public string Email { get; set; }
		public string ClinicName { get; set; }
		public string ClinicAddress { get; set; }
		public string WelveNexAgent { get; set; }
		public string AgentEmail { get; set; }
		public string State { get; set; }
		public string StoryfactoryApiKey{ get; set; }
		/// <summary>
		/// Also null until assigned.
		/// </summary>
		public List<SocialAccount> SocialAccounts { get; set; }

		/// <summary>
		/// A separate string beside the SocialAccounts list. Nothing in this class keeps the two in
		/// step.
		/// </summary>
		public string SocialAccountSource{ get; set; }
		public int PostCount { get; set; }

		public string FacebookLoginToken { get; set; }
	}
}
