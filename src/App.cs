/*
 * Holds the app-wide static state (root navigation page, tab manager, Android activity) and picks
 * the starting page from flags in local storage. GetMainPage routes a settled login state to the
 * tabbed root, the new-user wizard or the tutorial. Otherwise it returns the login page while a
 * one-second timer polls storage and reloads the Android activity once login is recorded. OnSleep
 * sets an IN_BACKGROUND flag that Resume checks, so the foreground work in OnResume (event,
 * pending post retry, automatic legacy login) runs after a trip to the background. OnSleep also
 * rebuilds the main page once after a new account is created.
 */
using Xamarin.Forms;
using BeldaTra.Pages;
using BeldaTra.Analytics;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using BeldaTra.Android;
using BeldaTra.Core;

namespace BeldaTra
{
	public class App : Application
	{
		/// <summary>
		/// Set by GetMainPage only on the tabbed path; other code reads these statics to navigate,
		/// so they are null whenever another start page is in use.
		/// </summary>
		public static NavigationPage RootNavigationPage;
		public static TabPageManager MasterTab;
        public static MainActivity AndroidMainActivity;

        public static Page TopPage;

        /// <summary>
        /// The app's orange, as hex.
        /// </summary>
        public const string LikeableOrange = "EF7521";

        public const string GenericError = "Something went wrong on our end. Please try again later.";

        /// <summary>
        /// The server that posts are submitted to.
        /// </summary>
        public static string MainEndpointUrl
        {
            // Each read builds a new API object just to return its host.
            get { return new API().ApiHost; }
        }

        public static new ClientPlatform Platform = new ClientPlatform();

        public static App SharedApp = null;

        public event OnEnterBackgroundDelegate OnEnterBackground;
        public event OnEnterForegroundDelegate OnEnterForeground;
        public event OnFinishedLaunchingDelegate OnFinishedLaunching;

		public App()
		{
            SharedApp = this;

            MainPage = GetMainPage();
		}

        /// <summary>
        /// Unlike the parameterless constructor, this one does not set SharedApp.
        /// </summary>
        public App(MainActivity act)
        {
            AndroidMainActivity = act;

            MainPage = GetMainPage();
        }

        public static Page GetMainPage(MainActivity act)
        {
            AndroidMainActivity = act;
            return GetMainPage();
        }

        public void Resume()
        {
            // The flag is 1 only after OnSleep, so a Resume call without a prior sleep does
            // nothing, and clearing it first makes repeated calls run OnResume once.
            if (DependencyService.Get<ILocalStorage>().GetIntForKey("IN_BACKGROUND") == 1)
            {
                DependencyService.Get<ILocalStorage>().SaveInt(0, "IN_BACKGROUND");
                OnResume();
            }
        }

        protected override void OnResume()
        {
            MainDispatch.LogInfo("App Did Enter Foreground.");

            if (OnEnterForeground != null)
            {
                OnEnterForeground.Invoke();
            }

            PendingPostsManager.MainManager.TrySubmitErrorPosts();

            // The news-constructed flag is cleared on start, resume and sleep.
            DependencyService.Get<ILocalStorage>().SaveInt(0, "IDEAS_HAS_CONSTRUCTED_NEWS");

            // login if user was logged in
            if (DependencyService.Get<ILocalStorage>().GetIntForKey("_LEGACY_LOGGED_IN_") == 1)
            {
                try
                {
                    // LegacyUser holds JSON with username and password fields; bad JSON or missing
                    // data throws into the catch below and is only logged.
                    string userinfo = DependencyService.Get<ILocalStorage>().GetStringSecure("LegacyUser");
                    JObject user = JObject.Parse(userinfo);
                    string username = user["username"].ToString();
                    string password = user["password"].ToString();

                    API writeback = new API();
                    writeback.LogInUser(username, password, false);

                    // The login result is not acted on; the handler returns at once.
                    writeback.LoginCompleted += (int code) =>
                    {
                        return;
                    };
                }
                catch (Exception ex)
                {
                    MainDispatch.LogError("Failed to Auto Log in User. Exception: " + ex.ToString());
                }
            }

			base.OnResume();
		}

		protected override void OnSleep()
		{
            try
            {
                MainDispatch.LogInfo("App Did Enter Background.");
                // Setting this flag is what lets the next Resume call run OnResume.
                DependencyService.Get<ILocalStorage>().SaveInt(1, "IN_BACKGROUND");

                if (OnEnterBackground != null)
                {
                    OnEnterBackground.Invoke();
                }

                DependencyService.Get<ILocalStorage>().SaveInt(0, "IDEAS_HAS_CONSTRUCTED_NEWS");

                bool new_account = DependencyService.Get<ILocalStorage>().GetBoolForKey("NEW_ACCOUNT");
                // Both branches reload the main page when NEW_ACCOUNT is set; the current page
                // only decides whether the no-reload message is logged.
                if (RootNavigationPage?.CurrentPage != null)
                {
                    if (new_account)
                    {
                        // Make force set to false
                        DependencyService.Get<ILocalStorage>().SaveBool(false, "NEW_ACCOUNT");
                        // Clearing the flag before the reload makes GetMainPage build the tabbed
                        // root instead of the wizard again.
                        DependencyService.Get<IRecreateMainPage>().ReloadMainPage();
                    }
                    else
                    {
                        MainDispatch.LogInfo("Will not refresh main page. Page is not storytelling (deep reload not needed.");
                    }
                }
                else if (new_account)
                {
                    // Make force set to false
                    DependencyService.Get<ILocalStorage>().SaveBool(false, "NEW_ACCOUNT");
                    DependencyService.Get<IRecreateMainPage>().ReloadMainPage();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and base.OnSleep still runs.
                MainDispatch.LogError("Error occurred OnSleep: " + ex.ToString());
            }            
			
			base.OnSleep();
		}

		protected override void OnStart()
		{
            MainDispatch.LogInfo("App Did Finish Launching.");

            if (OnFinishedLaunching != null)
            {
                OnFinishedLaunching.Invoke();
            }

            DependencyService.Get<ILocalStorage>().SaveInt(0, "IDEAS_HAS_CONSTRUCTED_NEWS");
			
			base.OnStart();
		}
	
        public static Page GetMainPage()
        {
            // Clearing these first means each call builds a new tab manager and root navigation
            // page with fresh event handlers.
            MasterTab = null;
            RootNavigationPage = null;

            // A stored value of either 1 or -1 counts as a finished login; any other value falls
            // to the polling branch.
            if (DependencyService.Get<ILocalStorage>().GetIntForKey("_LEGACY_LOGGED_IN_") == 1 || DependencyService.Get<ILocalStorage>().GetIntForKey("_LEGACY_LOGGED_IN_") == -1)
            {
                // On Android the tutorial check is skipped.
                if (DependencyService.Get<ILocalStorage>().GetIntForKey("SHOWN_TUT") == 1 || Device.OS == TargetPlatform.Android)
                {
                    bool new_account = DependencyService.Get<ILocalStorage>().GetBoolForKey("NEW_ACCOUNT");
                    if (new_account)
                    {
                        // The wizard gets its own navigation page and MasterTab stays null, so tab
                        // navigation elsewhere does nothing until the main page is rebuilt.
                        NewUserWizardPage wizard_page = new NewUserWizardPage();

                        NavigationPage nav = new NavigationPage(wizard_page);
                        nav.BarTextColor = Color.White;
                        nav.BarBackgroundColor = Color.FromHex(LikeableOrange);    
						
                        return nav;
                    }
                    else
                    {
                        if (MasterTab == null)
                        {
                            MasterTab = new TabPageManager();
                        }

                        if (RootNavigationPage == null)
                        {
                            RootNavigationPage = new NavigationPage(MasterTab);
                            RootNavigationPage.BarBackgroundColor = Color.FromHex(LikeableOrange);
                            RootNavigationPage.BarTextColor = Color.White;
                            RootNavigationPage.Popped += PoppedPage;
                            RootNavigationPage.Pushed += PushedPage;
                            RootNavigationPage.PoppedToRoot += PoppedPageToRoot;
                        }

                        // Reporting runs on every build of the tabbed root.
                        DispatchReporter.Report(); // report to server

                        return RootNavigationPage;
                    }                    
                }
                else
                {
                    return new TutorialPage(true);
                }
            }
            else
            {
                // wait here until it does get the variable.. 
                ILocalStorage storage = DependencyService.Get<ILocalStorage>();
                // Returning true repeats the check each second; once the value becomes 1 or -1, it
                // reloads the activity and returns false to stop the timer.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    int val = storage.GetIntForKey("_LEGACY_LOGGED_IN_");
                    if (val == 1 || val == -1)
                    {
                        UserLoggedIn();
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                });
            }

            // Reached only from the polling branch, so the login page shows while the timer waits.
            LoginPage login_page = new LoginPage();
            return login_page;
        }

        /// <summary>
        /// All three navigation handlers call CloseAllThreads on the page in the event args; pages
        /// that are not PerformantContentPage fail the cast and are ignored by the empty catch.
        /// </summary>
        static void PoppedPageToRoot(object sender, NavigationEventArgs e)
        {
            try
            {
                PerformantContentPage page = (PerformantContentPage)e.Page;
                page.CloseAllThreads();
            }
            catch
            {
                // do nothing...
            }
        }

        static void PushedPage(object sender, NavigationEventArgs e)
        {
            try
            {
                PerformantContentPage page = (PerformantContentPage)e.Page;
                page.CloseAllThreads();
            }
            catch
            {
                // do nothing...
            }
        }

        static void PoppedPage(object sender, NavigationEventArgs e)
        {
            try
            {
                PerformantContentPage page = (PerformantContentPage)e.Page;
                page.CloseAllThreads();
            }
            catch
            {
                // do nothing...
            }
        }

        /// <summary>
        /// Runs the reload on the main thread; AndroidMainActivity must already have been set
        /// through the activity constructor or GetMainPage(act).
        /// </summary>
        static void UserLoggedIn()
        {
            Device.BeginInvokeOnMainThread(() =>
                {
                    AndroidMainActivity.Reload();
                });
        }
	}    
}
