using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Enums;
using BeldaTra.Interfaces;
using BeldaTra.Misc;

namespace BeldaTra.Utils
{
	/// <summary>
	/// Helpers shared by the pages and the API.
	/// </summary>
	public static class Utilities
	{
		static readonly Random random = new Random ();

		/// <summary>
		/// The brand colour of a network; networks without one get the app's orange.
		/// </summary>
		public static Color SocialNetworkColor (this SocialNetwork network)
		{
			switch (network) {
			case SocialNetwork.Facebook_page:
			case SocialNetwork.Facebook_profile:
				return Color.FromHex ("3b5998");
			case SocialNetwork.Twitter:
				return Color.FromHex ("00aced");
			case SocialNetwork.LinkedIn_page:
			case SocialNetwork.LinkedIn_profile:
			case SocialNetwork.LinkedIn_company:
				return Color.FromHex ("007bb6");
			default:
				return Color.FromHex (App.LikeableOrange);
			}
		}

		/// <summary>
		/// 999 stays 999; 1500 becomes 1.5K; 2300000 becomes 2.3M.
		/// </summary>
		public static string PrettyTruncatedNumber (this int number)
		{
			if (number >= 1000000)
				return (number / 1000000d).ToString ("0.#") + "M";
			if (number >= 1000)
				return (number / 1000d).ToString ("0.#") + "K";
			return number.ToString ();
		}

		/// <summary>
		/// Each row shows the item's title, text and image and keeps its sequence id in Storage.
		/// </summary>
		public static List<TableViewItem> FeedItemsListToTableViewItemList (List<FeedItem> items)
		{
			return items.Select (item => new TableViewItem {
				Title = item.Title,
				Detail = item.Detail,
				ImageUrl = item.ImageUrl,
				Storage = item.Sequence
			}).ToList ();
		}

		/// <summary>
		/// The first locally stored social account of that network, or null.
		/// </summary>
		public static SocialAccount GetFirstAccountOfType (SocialNetwork network)
		{
			string stored = DependencyService.Get<ILocalStorage> ().GetStringSecure ("SocialAccounts");
			if (string.IsNullOrEmpty (stored))
				return null;
			foreach (JToken account in JArray.Parse (stored)) {
				if (SocialAccount.StringToSocialNetwork (account ["platform"].ToString ()) == network) {
					return new SocialAccount {
						Platform = account ["platform"].ToString (),
						PlatformID = account ["platform_id"].ToString (),
						Username = account ["username"].ToString (),
						Network = network
					};
				}
			}
			return null;
		}

		/// <summary>
		/// Seconds since 1970-01-01 UTC.
		/// </summary>
		public static long GetTime (DateTime date)
		{
			return (long)(date.ToUniversalTime () - new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		public static byte[] ReadToEnd (Stream stream)
		{
			using (var memory = new MemoryStream ()) {
				stream.CopyTo (memory);
				return memory.ToArray ();
			}
		}

		public static void RemoveSocialTab (List<TabImageButton> tabs, TabImageButton tab)
		{
			tabs.Remove (tab);
		}

		public static void Shuffle<T> (IList<T> list)
		{
			for (int i = list.Count - 1; i > 0; i--) {
				int j = random.Next (i + 1);
				T swap = list [i];
				list [i] = list [j];
				list [j] = swap;
			}
		}
	}
}
