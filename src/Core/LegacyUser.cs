/*
 * Keeps one user record in a static field. It also writes two caller-supplied strings to secure
 * local storage under fixed keys.
 */
using Xamarin.Forms;
using static BeldaTra.Analytics.Dispatch;


namespace BeldaTra.Core
{
	public static class LegacyUser
	{
		/// <summary>
		/// Null until SetLegacyUser runs. GetLegacyUser returns it unchanged.
		/// </summary>
		static UserData data = null;


		public static void SetLegacyUser(UserData user, string userDataSource, string socialAccountsSource)
		{
			MainDispatch.LogInfo ("Set Legacy User Data.");

			data = user;

			SetLegacyUserCache(userDataSource, "LegacyUser");
			SetLegacyUserCache(socialAccountsSource, "SocialAccounts");

		}

		public static UserData GetLegacyUser()
		{
			return data;
		}

		public static void SetLegacyUserCache(string content, string key)
		{
			// The storage implementation is looked up through DependencyService on every call.
			Interfaces.ILocalStorage ls = DependencyService.Get<Interfaces.ILocalStorage> ();
			ls.SaveStringSecure (content, key);
		}
	}
}
