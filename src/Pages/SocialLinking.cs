using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Enums;
using BeldaTra.Utils;

namespace BeldaTra.Pages
{
	/// <summary>
	/// Signs a social network in again through the connect host, in the same web view that
	/// ConnectSocialAccounts opens. The host signs in afresh whether or not the account was
	/// linked before.
	/// </summary>
	public static class SocialLinking
	{
		public static void TwitterLogin (bool relink)
		{
			OpenConnectPage ("/mobile_auth_twitter", SocialNetwork.Twitter);
		}

		public static void FacebookLogin (bool relink)
		{
			OpenConnectPage ("/auth_facebook", SocialNetwork.Facebook_page);
		}

		public static void LinkedInLogin (bool relink)
		{
			OpenConnectPage ("/auth_linkedin", SocialNetwork.LinkedIn_page);
		}

		static void OpenConnectPage (string path, SocialNetwork network)
		{
			API api = new API ();
			string host = api.DevelopmentMode ? "https://dev.connecthost.example" : "https://connecthost.example";
			var view = new ConnectAccountWebView (string.Format ("{0}{1}?{2}", host, path, api.QueryStringAuthHashed)) { Title = "Connect" };
			var navigation = new NavigationPage (view) { BarTextColor = Color.White, BarBackgroundColor = network.SocialNetworkColor () };
			Device.BeginInvokeOnMainThread (() => App.RootNavigationPage.Navigation.PushModalAsync (navigation));
		}
	}
}
