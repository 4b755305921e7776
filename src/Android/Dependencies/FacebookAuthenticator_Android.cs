/*
 * Implements IFacebookAuthenticator by starting the Xamarin.Auth OAuth2 login screen from the main
 * activity. After a successful login it calls the Graph "me" endpoint with the new account, parses
 * the JSON reply, and raises DidAuthUser with an FBUserData on the main thread.
 * PresentLoginViewOrLogin must run before AuthCompleted, because it sets the auth and authIntent
 * fields that AuthCompleted relies on. Success and failure both pass authIntent to StopService.
 */
using System;
using Xamarin.Auth;
using Android.Content;
using Xamarin.Forms;

using BeldaTra.Interfaces;
using BeldaTra.Facebook;

using Newtonsoft.Json.Linq;
using static BeldaTra.Analytics.Dispatch;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.FacebookAuthenticator_Android))]

namespace BeldaTra.Android.Dependencies
{
    public class FacebookAuthenticator_Android : IFacebookAuthenticator
    {
        #region Variables

        private OAuth2Authenticator auth;
        private Intent authIntent;

        #endregion

        public event DidAuthenticateUserDelegate DidAuthUser;

        public FacebookAuthenticator_Android()
        {
        }

        /// <summary>
        /// Each call creates a new authenticator and intent, replacing the ones from any earlier
        /// call. Because ClearCookiesBeforeLogin is false, existing web cookies are kept between
        /// logins.
        /// </summary>
        public void PresentLoginViewOrLogin()
        {
            auth = new OAuth2Authenticator("YOUR_FACEBOOK_APP_ID", "public_profile, email", 
                                           new Uri("https://m.facebook.com/dialog/oauth/"),
                                           new Uri("http://www.facebook.com/connect/login_success.html"));

            auth.Completed += AuthCompleted;
            auth.ClearCookiesBeforeLogin = false;

            authIntent = auth.GetUI(App.AndroidMainActivity.ApplicationContext);
            App.AndroidMainActivity.StartActivity(authIntent);
        }

        void AuthCompleted(object sender, AuthenticatorCompletedEventArgs e)
        {
            if (e.IsAuthenticated)
            {
                // OAuth2Request signs the GET with the token held by e.Account.
                var request = new OAuth2Request("GET", new Uri("https://graph.facebook.com/me"), null, e.Account);

                // The continuation may run off the UI thread, so the work that touches the
                // activity and the event is posted to the main thread.
                request.GetResponseAsync().ContinueWith(t => {
                    if (t.IsFaulted)
                    {
                        // A failed request logs only the message of the inner exception, and no
                        // event is raised.
                        MainDispatch.LogError("Error while getting FB data: " + t.Exception.InnerException.Message);
                    }
                    else
                    {
                        string json = t.Result.GetResponseText();
                        JObject fbData = JObject.Parse(json);
                        
                        Device.BeginInvokeOnMainThread (() =>
                        {
                            App.AndroidMainActivity.StopService(authIntent);

                            if (DidAuthUser != null)
                            {
                                FBUserData user = new FBUserData();

                                // Each field is read through the JObject indexer. A field that is
                                // missing from the reply gives null, and calling ToString on it
                                // throws inside the main-thread action.
                                user.Email = fbData["email"].ToString();
                                user.AccessToken = e.Account.Properties["access_token"].ToString();
                                user.UserID = fbData["id"].ToString();
                                user.FirstName = fbData["first_name"].ToString();
                                user.LastName = fbData["last_name"].ToString();

                                DidAuthUser(user);
                            }
                        });
                    }
                });
            }
            else
            {
                // A cancelled or failed login raises no event; it only calls StopService.
                Device.BeginInvokeOnMainThread (() =>
                {
                    App.AndroidMainActivity.StopService(authIntent);
                });
            }
        }
    }
}
