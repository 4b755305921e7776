/*
 * Shows the user's connected Facebook, Twitter and LinkedIn accounts in grouped table sections and
 * lets them connect, remove, select or deselect accounts and switch reverb. The account data comes
 * from a JSON array kept in secure local storage under "SocialAccounts". CreateInterface parses
 * that cache into per-network lists with UpdateData, shows a spinner, and then calls
 * UpdateDataRemote; when the API reports back, the stored text is compared with the text recorded
 * at the last parse, reparsed if different, and UpdateUI rebuilds the whole table. Connect flows
 * open a modal web view whose Connected event starts another remote refresh. Every API result is
 * handled on the main thread, and successful changes set the STORYTELLING_SHOULD_REFRESH flag and
 * tell the new-user wizard when the page is hosted by one.
 */
using System;

using Xamarin.Forms;
using System.Collections.Generic;
using BeldaTra.Core;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Enums;
using BeldaTra.Controls;

namespace BeldaTra.Pages
{
	/// <summary>
	/// Page reached either from MoreTab or from the new-user wizard; which constructor was used
	/// decides whether wizard callbacks run.
	/// </summary>
	public class ConnectSocialAccounts : PerformantContentPage
	{
		/// <summary>
		/// Replaced with fresh lists by each UpdateData call and read by UpdateUI; they stay null
		/// until the first parse.
		/// </summary>
		List<SocialAccount> facebookPageAccounts;
		List<SocialAccount> facebookProfileAccounts;
		List<SocialAccount> twitterAccounts;
		/// <summary>
		/// Holds LinkedIn page, profile and company accounts together, since they share one
		/// section.
		/// </summary>
		List<SocialAccount> linkedinAccounts;
		/// <summary>
		/// Reassigned by each UpdateUI and only when the network has at least one account; the
		/// reverb handlers read these fields to relabel or revert the switch.
		/// </summary>
		SwitchCell twitterReverb;
		SwitchCell linkedInReverb;

		/// <summary>
		/// Text of the last parsed array as produced by JArray.ToString, which UpdateDataRemote
		/// compares against the stored text to decide whether to reparse.
		/// </summary>
		string currentAccountJson;
        /// <summary>
        /// Set only by the wizard constructor; when null, the wizard add and remove notifications
        /// are skipped.
        /// </summary>
        NewUserWizardPage newUserWizard;
        /// <summary>
        /// One-shot flag: set before a failed toggle is flipped back, and cleared by the next
        /// ChangeSelectedState call, which then returns without calling the API.
        /// </summary>
        bool skipChange;

		/// <summary>
		/// The MoreTab argument is not stored, so newUserWizard stays null for this page.
		/// </summary>
		public ConnectSocialAccounts(MoreTab moreTab)
		{
			Title = "Accounts";
		}

        public ConnectSocialAccounts(NewUserWizardPage wizard)
        {
            Title = "Accounts";
            newUserWizard = wizard;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

		/// <summary>
		/// UpdateData fills the lists from the cache first, so they are ready for UpdateUI.
		/// Meanwhile a 30x30 spinner is centred horizontally at 40% of the screen height. On a
		/// 400x800 display it sits at x = 200 - 15 = 185 and y = 320 - 15 = 305. UpdateDataRemote
		/// then replaces this Content with the table once the API answers.
		/// </summary>
		protected override void CreateInterface()
		{
			UpdateData();

			var absoluteLayout = new AbsoluteLayout();
			var activityIndicator = new ActivityIndicator();
			activityIndicator.IsRunning = true;
			absoluteLayout.Children.Add(activityIndicator, new Rectangle(Display.Size.Width/2 -15, Display.Size.Height*0.4f - 15, 30,30), AbsoluteLayoutFlags.None);				
			Content = absoluteLayout;

			UpdateDataRemote();
		}

		/// <summary>
		/// Runs after any connect flow succeeds; the network argument is not used by the body.
		/// </summary>
		void DidConnectAccount(SocialNetwork type)
        {
            DependencyService.Get<Interfaces.ILocalStorage>().SaveBool(true, "STORYTELLING_SHOULD_REFRESH");

            if (newUserWizard != null)
            {
                newUserWizard.AddSocialAccount();
            }
		}

		/// <summary>
		/// Builds a new TableView on each call and assigns it to Content, so cells and handlers
		/// from an earlier build are dropped with the old view.
		/// </summary>
		void UpdateUI()
		{
			TableView tv = new TableView();
			tv.HasUnevenRows = true;
			tv.Intent = TableIntent.Data;

			TableRoot root = new TableRoot();

			TableSection facebookPageSection = new TableSection("Facebook Page");
            TableSection facebookProfileSection = new TableSection("Facebook Profile");
			TableSection twitterSection = new TableSection("Twitter");
			TableSection linkedinSection = new TableSection("LinkedIn");

			// On the "free" subscription the Facebook Page section and both reverb switches are
			// left out; every other value, including null, shows them.
			string subscriptionType = DependencyService.Get<BeldaTra.Interfaces.ILocalStorage>().GetStringSecure("SUBSCRIPTION_TYPE");

			if (subscriptionType != "free")
            {
                root.Add(facebookPageSection);
            }
            root.Add(facebookProfileSection);
			root.Add(twitterSection);
			root.Add(linkedinSection);

			// Unlike the other sections, tapping a page cell opens its link whether or not the
			// account is valid.
			if(facebookPageAccounts != null)
			{
                if (facebookPageAccounts.Count > 0)
                {
                    
				foreach (SocialAccount fb in facebookPageAccounts)
				{
					GestureImageSwitchCell cell = new GestureImageSwitchCell
					{
						Text = fb.Username
					};
					// UpdateData always gives Facebook accounts an AvatarUrl, so the bundled image
					// is used only when the stored avatar_url is an empty string.
					if(string.IsNullOrEmpty(fb.AvatarUrl))
					{
						cell.ImageSource = ImageSource.FromFile("facebook_round.png");
					}
					else
					{
						cell.ImageSource = ImageSource.FromUri(new Uri(fb.AvatarUrl));
					}
					// Accounts the server marks as not valid get a warning text colour; their
					// other behaviour is set per section below.
					if(!fb.Valid)
					{
						cell.TextColor = Color.FromHex("EB0C31");
					}
					cell.Tapped += (sender, e) => {
						ViewAccountPage page = new ViewAccountPage(fb.Link);
						this.Navigation.PushAsync(page);
					};
					// A long press asks whether to remove the account (see LongTappedAccount).
					cell.LongTap += delegate{LongTappedAccount(fb);};
					// Deselected accounts are drawn at 0.4 opacity and selected ones at full
					// opacity; ChangeSelectedState keeps this in step after the API answers.
					cell.On = fb.Selected;
					if(!cell.On)
					{
						cell.SetAlpha(0.4f);
					}
					else
					{
						cell.SetAlpha(1.0f);
					}
					// The handler captures this account and this cell, so the API result updates
					// the right row.
					cell.ValueChanged += (bool val) =>{
						ChangeSelectedState(fb, val, cell);
					};

					facebookPageSection.Add(cell);
				}
                }
			}
			// The add row is appended even when the list is null or empty, so the section is never
			// blank.
			TextCell addFacebookPage = new TextCell {
				Text = "Add a Facebook Page",
				TextColor = Color.FromHex("2196F3")
			};
			facebookPageSection.Add(addFacebookPage);
			addFacebookPage.Command = new Command(AddFacebookAccount);

			if(facebookProfileAccounts != null)
			{
                if (facebookProfileAccounts.Count > 0)
                {

				foreach (SocialAccount fb in facebookProfileAccounts)
				{
					GestureImageSwitchCell cell = new GestureImageSwitchCell
					{
						Text = fb.Username
					};
					if(string.IsNullOrEmpty(fb.AvatarUrl))
					{
						cell.ImageSource = ImageSource.FromFile("facebook_round.png");
					}
					else
					{
						cell.ImageSource = ImageSource.FromUri(new Uri(fb.AvatarUrl));
					}
					if(!fb.Valid)
					{
						cell.TextColor = Color.FromHex("EB0C31");
					}
					// Tapping an invalid profile reopens the Facebook connect flow so the account
					// can be authorised again.
					cell.Tapped += (sender, e) => {
						if(fb.Valid)
						{
							ViewAccountPage page = new ViewAccountPage(fb.Link);
							this.Navigation.PushAsync(page);
						}
						else
						{
							AddFacebookAccount();
						}
					};
					cell.LongTap += delegate{LongTappedAccount(fb);};
					cell.On = fb.Selected;
					if(!cell.On)
					{
						cell.SetAlpha(0.4f);
					}
					else
					{
						cell.SetAlpha(1.0f);
					}
					cell.ValueChanged += (bool val) =>{
						ChangeSelectedState(fb, val, cell);
					};

					facebookProfileSection.Add(cell);
				}
			}
                }
            TextCell addFacebookProfile = new TextCell {
				Text = "Add a Facebook Profile",
				TextColor = Color.FromHex("2196F3")
			};
			addFacebookProfile.Command = new Command(AddFacebookAccount);
			facebookProfileSection.Add(addFacebookProfile);

			// Without Twitter accounts the section holds only an add row; with accounts it holds
			// the accounts, the optional reverb switch and a change row.
			if(twitterAccounts != null && twitterAccounts.Count > 0)
			{
				// The switch takes the ReverbEnabled value of the last account in the list. For
				// example, accounts with true then false show "Reverb Disabled".
				bool reverbSetting = false;
				foreach(SocialAccount tw in twitterAccounts)
				{
					GestureImageSwitchCell cell = new GestureImageSwitchCell
					{
						Text = tw.Username
					};
					if(!tw.Valid)
					{
						cell.TextColor = Color.FromHex("EB0C31");
					}

					if(string.IsNullOrEmpty(tw.AvatarUrl))
					{
						cell.ImageSource = ImageSource.FromFile("twitter_round.png");
					}
					else
					{
						cell.ImageSource = ImageSource.FromUri(new Uri(tw.AvatarUrl));
					}

					cell.LongTap += delegate{LongTappedAccount(tw);};
					cell.Tapped += (sender, e) => {
						if(tw.Valid)
						{
							ViewAccountPage page = new ViewAccountPage(tw.Link);
							this.Navigation.PushAsync(page);
						}
						else
						{
							ChangeTwitterAccount();
						}
					};
					reverbSetting = tw.ReverbEnabled;
					cell.On = tw.Selected;
					if(!cell.On)
					{
						cell.SetAlpha(0.4f);
					}
					else
					{
						cell.SetAlpha(1.0f);
					}
					cell.ValueChanged += (bool val) =>{
						ChangeSelectedState(tw, val, cell);
					};

					twitterSection.Add(cell);
				}
				// The switch and its handlers are created even on the free plan, but the cell is
				// only added to the section for other plans.
				twitterReverb = new SwitchCell
				{
					On = reverbSetting
				};
				if(reverbSetting)
				{
					twitterReverb.Text = "Reverb Enabled";
				}
				else
				{
					twitterReverb.Text = "Reverb Disabled";
				}
				twitterReverb.Tapped += WhatIsReverb;
				twitterReverb.OnChanged += TwitterReverbChanged;
				if (subscriptionType != "free")
				{
					twitterSection.Add(twitterReverb);
				}
				TextCell changeTwitter = new TextCell {
					Text = "Change Twitter Account",
					TextColor = Color.FromHex("2196F3")
				};
				changeTwitter.Command = new Command(ChangeTwitterAccount);
				twitterSection.Add(changeTwitter);
			}
			else
			{
				TextCell twitter = new TextCell {
					Text = "Add a Twitter Account",
					TextColor = Color.FromHex("2196F3")
				};
				twitter.Command = new Command(ChangeTwitterAccount);
				twitterSection.Add(twitter);
			}

			// The LinkedIn reverb switch exists only when at least one LinkedIn account is listed;
			// the add row below is always shown.
			if(linkedinAccounts != null)
			{
				bool reverbSetting = false;

				if(linkedinAccounts.Count > 0)
				{
					foreach(SocialAccount li in linkedinAccounts)
					{
						GestureImageSwitchCell cell = new GestureImageSwitchCell
						{
							Text = li.Username
						};
						// Same last-account rule as for Twitter: the final account's ReverbEnabled
						// sets the switch.
						reverbSetting = li.ReverbEnabled;
						if(string.IsNullOrEmpty(li.AvatarUrl))
						{
							cell.ImageSource = ImageSource.FromFile("linkedin_round.png");
						}
						else
						{
							cell.ImageSource = ImageSource.FromUri(new Uri(li.AvatarUrl));
						}
						if(!li.Valid)
						{
							cell.TextColor = Color.FromHex("EB0C31");
						}
						cell.LongTap += delegate{LongTappedAccount(li);};
						cell.Tapped += (sender, e) => {
							if(li.Valid)
							{
								ViewAccountPage page = new ViewAccountPage(li.Link);
								this.Navigation.PushAsync(page);
							}
							else
							{
								AddLinkedInAccount();
							}
						};
						cell.On = li.Selected;
						if(!cell.On)
						{
							cell.SetAlpha(0.4f);
						}
						else
						{
							cell.SetAlpha(1.0f);
						}
						cell.ValueChanged += (bool val) =>{
							ChangeSelectedState(li, val, cell);
						};
						linkedinSection.Add(cell);
					}
					linkedInReverb = new SwitchCell
					{
						On = reverbSetting
					};
					if(reverbSetting)
					{
						linkedInReverb.Text = "Reverb Enabled";
					}
					else
					{
						linkedInReverb.Text = "Reverb Disabled";
					}
					linkedInReverb.Tapped += WhatIsReverb;
					linkedInReverb.OnChanged += LinkedInReverbChanged;
					if (subscriptionType != "free")
					{
						linkedinSection.Add(linkedInReverb);
					}
				}
			}
			TextCell addLinkedIn = new TextCell {
				Text = "Add a LinkedIn Account",
				TextColor = Color.FromHex("2196F3")
			};
			addLinkedIn.Command = new Command(AddLinkedInAccount);
			linkedinSection.Add(addLinkedIn);

			tv.Root = root;
			tv.BackgroundColor = Color.White;

			this.Content = tv;
			// The table starts transparent and fades in over 250 ms after a 0.1 s delay; returning
			// false stops the timer after one run.
			tv.Opacity = 0f;
			Device.StartTimer(TimeSpan.FromSeconds(0.1f), () =>
				{
					tv.FadeTo(1.0f, 250, Easing.CubicIn);
					return false;
				});
		}

		/// <summary>
		/// Relabels the switch and sends the new value for every Twitter account through one API
		/// instance. No completion handler is attached, so the switch keeps whatever the user set.
		/// </summary>
		void TwitterReverbChanged(object sender, ToggledEventArgs e)
		{
			if(e.Value)
			{
				twitterReverb.Text = "Reverb Enabled";
			}
			else
			{
				twitterReverb.Text = "Reverb Disabled";
			}

			API api = new API();

			foreach(SocialAccount account in twitterAccounts)
			{
				api.SetReverb(account, e.Value);
			}
		}

		/// <summary>
		/// One API instance and one SetReverbFinished handler serve the requests for all LinkedIn
		/// accounts, so every failed request runs the same revert logic.
		/// </summary>
		void LinkedInReverbChanged(object sender, ToggledEventArgs e)
		{
			if(e.Value)
			{
				linkedInReverb.Text = "Reverb Enabled";
			}
			else
			{
				linkedInReverb.Text = "Reverb Disabled";
			}

			API api = new API();
			api.SetReverbFinished += delegate (bool ok) {
				if(!ok)
				{
					// The alert text names the action that failed. The switch is put back once,
					// whatever the number of accounts that failed, without sending the old value
					// again.
					Device.BeginInvokeOnMainThread(() => 
						{
							// The first failed result flips the switch, so On no longer equals
							// e.Value and later failures for the same toggle return here. For
							// example, with three accounts and two failures, only one alert
							// appears.
							if(linkedInReverb.On != e.Value)
								return;
							DisplayAlert(string.Format("Unable to {0} Reverb", e.Value ? "Enable" : "Disable"), "Please check your internet settings and try again.\n(Error Code: car)", "OK");
							linkedInReverb.OnChanged -= LinkedInReverbChanged;
							linkedInReverb.On = !e.Value;
							// The label is set to match the restored state, which is the opposite
							// of what the user chose.
							linkedInReverb.Text = e.Value ? "Reverb Disabled" : "Reverb Enabled";
							linkedInReverb.OnChanged += LinkedInReverbChanged;
						});
				}

			};
			foreach(SocialAccount account in linkedinAccounts)
			{
				api.SetReverb(account, e.Value);
			}
		}

		void WhatIsReverb(object sender, EventArgs e)
		{
		}

		void ChangeTwitterAccount()
		{
			API api = new API();
			string url = String.Empty;
            string authURL = String.Format("/mobile_auth_twitter?{0}", api.QueryStringAuthHashed);
			if (api.DevelopmentMode)
			{
                url = String.Format("https://dev.connecthost.example{0}", authURL);
			}
			else
			{
                url = String.Format("https://connecthost.example{0}", authURL);
			}
			ConnectAccountWebView view = new ConnectAccountWebView(url);

			NavigationPage navigation = new NavigationPage(view);
			navigation.BarTextColor = Color.White;
			view.Title = "Connect";
			navigation.BarBackgroundColor = BeldaTra.Utils.Utilities.SocialNetworkColor(SocialNetwork.Twitter);

			Navigation.PushModalAsync(navigation);

			// Connected is handled on the main thread because it rebuilds UI: it refetches the
			// accounts and then notifies the wizard and sets the refresh flag.
			view.Connected += delegate {
				Device.BeginInvokeOnMainThread(() => 
				{
					UpdateDataRemote();
					DidConnectAccount(SocialNetwork.Twitter);
				});
			};
		}

		/// <summary>
		/// Same flow as ChangeTwitterAccount with the LinkedIn auth path; the bar uses the LinkedIn
		/// page colour for every LinkedIn account type.
		/// </summary>
		void AddLinkedInAccount()
		{
			API api = new API();
			string url = String.Empty;
            string authURL = String.Format("/auth_linkedin?{0}", api.QueryStringAuthHashed);
			if (api.DevelopmentMode)
			{
                url = String.Format("https://dev.connecthost.example{0}", authURL);
			}
			else
			{
                url = String.Format("https://connecthost.example{0}", authURL);
			}
			ConnectAccountWebView view = new ConnectAccountWebView(url);

			NavigationPage navigation = new NavigationPage(view);
			navigation.BarTextColor = Color.White;
			view.Title = "Connect";
			navigation.BarBackgroundColor = BeldaTra.Utils.Utilities.SocialNetworkColor(SocialNetwork.LinkedIn_page);

			Navigation.PushModalAsync(navigation);

			view.Connected += delegate {
				Device.BeginInvokeOnMainThread(() =>  
				{
					UpdateDataRemote();
					DidConnectAccount(SocialNetwork.LinkedIn_page);
				});
			};
		}

		/// <summary>
		/// Same flow with the Facebook auth path. It serves both add rows and taps on invalid
		/// Facebook profiles, so pages and profiles share one connect URL.
		/// </summary>
		void AddFacebookAccount()
		{
			API api = new API();
			string url = String.Empty;
            string authURL = String.Format("/auth_facebook?{0}", api.QueryStringAuthHashed);
			if (api.DevelopmentMode)
			{
                url = String.Format("https://dev.connecthost.example{0}", authURL);
			}
			else
			{
                url = String.Format("https://connecthost.example{0}", authURL);
			}
			ConnectAccountWebView view = new ConnectAccountWebView(url);

			NavigationPage navigation = new NavigationPage(view);
			navigation.BarTextColor = Color.White;
			view.Title = "Connect";
			navigation.BarBackgroundColor = BeldaTra.Utils.Utilities.SocialNetworkColor(SocialNetwork.Facebook_page);

			Navigation.PushModalAsync(navigation);

			view.Connected += delegate {
				Device.BeginInvokeOnMainThread(() => 
				{
					UpdateDataRemote();
					DidConnectAccount(SocialNetwork.Facebook_page);
				});
			};
		}

		/// <summary>
		/// Refetches accounts only on success and ignores failures.
		/// </summary>
		void AddedNonpostingAccount(bool ok)
		{
			if(ok)
			{
				Device.BeginInvokeOnMainThread(() => 
				{
					UpdateDataRemote();
				});
			}
		}

		/// <summary>
		/// Runs on the main thread because it awaits a dialog. The message is picked by network,
		/// and the checks are independent, so the last matching one wins. A network with no match
		/// leaves the message empty.
		/// </summary>
		void LongTappedAccount(SocialAccount account)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				string message = string.Empty;
				if(account.Network == SocialNetwork.GooglePlus)
				{
					message = "Do you want to remove this Google Plus account?";
				}
				if(account.Network == SocialNetwork.Instagram)
				{
					message = "Do you want to remove this Instagram account?";
				}
				if(account.Network == SocialNetwork.LinkedIn_page || account.Network == SocialNetwork.LinkedIn_company)
				{
					message = "Do you want to remove this LinkedIn account?";
				}
				if(account.Network == SocialNetwork.Pinterest)
				{
					message = "Do you want to remove this Pinterest account?";
				}
				if(account.Network == SocialNetwork.Twitter)
				{
					message = "Do you want to remove this Twitter account?";
				}
				if(account.Network == SocialNetwork.Yelp)
				{
					message = "Do you want to remove this Yelp account?";
				}
				if(account.Network == SocialNetwork.Facebook_page)
				{
					message = "Do you want to remove this Facebook Page account?";
				}
				if (account.Network == SocialNetwork.Facebook_profile)
				{
					message = "Do you want to remove this Facebook Profile account?";
				}
					
				bool result = await DisplayAlert("Remove Account", message, "Yes", "No");
				if(result)
				{
					// The result handler is attached before the request, so the answer is always
					// seen by this page. On success the page notifies the wizard, sets the refresh
					// flag and refetches the accounts. On failure it only shows an alert.
					API api = new API();
					api.RemovedSocialAccount += delegate (bool ok) {
						Device.BeginInvokeOnMainThread(() => 
						{
							if(ok)
							{
	                            if (newUserWizard != null)
	                            {
	                                newUserWizard.RemoveSocialAccount();
	                            }

	                            DependencyService.Get<BeldaTra.Interfaces.ILocalStorage>().SaveBool(true, "STORYTELLING_SHOULD_REFRESH");
								UpdateDataRemote();
							}
							else
							{
								DisplayAlert("Failed to Remove Account", "An error occured. Please check your network settings and try again later.\n(Error Code: bike)", "OK");
							}
						});
					};
					api.RemoveSocialAccount(account);
				}
			});
		}

		/// <summary>
		/// Each refresh uses a new API instance with its handler attached before the request. The
		/// accounts passed to the handler are ignored, and the stored JSON is read instead.
		/// </summary>
		void UpdateDataRemote()
		{
			API api = new API();
			api.GotSelectedSocialAccounts += delegate(List<SocialAccount> accounts) {
				Device.BeginInvokeOnMainThread(() => 
				{
					string newJson = DependencyService.Get<Interfaces.ILocalStorage>().GetStringSecure("SocialAccounts");
					// Both branches rebuild the table, so the spinner is always replaced. Only the
					// changed branch reparses the cache first.
					if(newJson != currentAccountJson)
					{
						MainDispatch.LogInfo("Updating Social Account Data.");
						UpdateData();
						UpdateUI();
					}
					else
					{
						MainDispatch.LogInfo("Will not update Social Account data. Remote data is the same as what is cached.");
						UpdateUI();
					}
				});
			};
			api.GetSelectedSocialAccounts();
		}

		/// <summary>
		/// The lists are reset before parsing, so a parse failure leaves them empty, or partly
		/// filled if a later entry throws. UpdateUI then shows only the add rows.
		/// </summary>
		void UpdateData()
		{
			try
			{
				facebookPageAccounts = new List<SocialAccount>();
				facebookProfileAccounts = new List<SocialAccount>();
				twitterAccounts = new List<SocialAccount>();
				linkedinAccounts = new List<SocialAccount>();

				MainDispatch.LogInfo("Updating Data for Connected Social Accounts.");

				Newtonsoft.Json.Linq.JArray accounts = Newtonsoft.Json.Linq.JArray.Parse(DependencyService.Get<Interfaces.ILocalStorage>().GetStringSecure("SocialAccounts"));
				currentAccountJson = accounts.ToString();
				foreach(var account in accounts)
				{
					// The stored platform string picks the section. GooglePlus, Instagram,
					// Pinterest and Yelp entries are parsed but never listed, so this page cannot
					// show or remove them.
					SocialNetwork network = SocialAccount.StringToSocialNetwork(account["platform"].ToString());
					switch(network)
					{
						case SocialNetwork.Facebook_page:
							SocialAccount fb = new SocialAccount();
							fb.BrandID = account["brand_id"].ToString();
							fb.Platform = account["platform"].ToString();
							fb.PlatformID = account["platform_id"].ToString();
							fb.Username = account["username"].ToString();
							fb.Link = account["link"].ToString();
							fb.Token = account["token"].ToString();
							fb.Secret = account["secret"].ToString();
							fb.Valid = account["valid"].ToObject<bool>();
							fb.Selected = account["selected"].ToObject<bool>();
							fb.Network = network;
							if(account["avatar_url"] != null)
							{
								fb.AvatarUrl = account["avatar_url"].ToString();
							}
							else
							{
								fb.AvatarUrl = String.Format("https://graph.facebook.com/{0}/picture?type=large&width=256&height=256", fb.PlatformID);
							}

							facebookPageAccounts.Add(fb);
						break;

						case SocialNetwork.Facebook_profile:
							SocialAccount fbProfile = new SocialAccount();
							fbProfile.BrandID = account["brand_id"].ToString();
							fbProfile.Platform = account["platform"].ToString();
							fbProfile.PlatformID = account["platform_id"].ToString();
							fbProfile.Username = account["username"].ToString();
							fbProfile.Link = account["link"].ToString();
							fbProfile.Token = account["token"].ToString();
							fbProfile.Secret = account["secret"].ToString();
							fbProfile.Valid = account["valid"].ToObject<bool>();
							fbProfile.Selected = account["selected"].ToObject<bool>();
							fbProfile.Network = network;

							// Profiles also treat an empty value or the literal text "null" as
							// missing, and then use the same Graph picture URL.
							if (account["avatar_url"] != null && account["avatar_url"].ToString().Length > 0 && account["avatar_url"].ToString() != "null")
							{
								fbProfile.AvatarUrl = account["avatar_url"].ToString();
							}
							else
							{
								fbProfile.AvatarUrl = String.Format("https://graph.facebook.com/{0}/picture?type=large&width=256&height=256", fbProfile.PlatformID);
							}

							facebookProfileAccounts.Add(fbProfile);
							break;

						// All three LinkedIn kinds go into one list. Page entries read "reverb"
						// unconditionally, while profile and company entries keep the default when
						// the key is absent.
						case SocialNetwork.LinkedIn_page:
							SocialAccount li = new SocialAccount();
							li.BrandID = account["brand_id"].ToString();
							li.Platform = account["platform"].ToString();
							li.PlatformID = account["platform_id"].ToString();
							li.Username = account["username"].ToString();
							li.Link = account["link"].ToString();
							li.Token = account["token"].ToString();
							li.Secret = account["secret"].ToString();
							li.Valid = account["valid"].ToObject<bool>();
							li.Selected = account["selected"].ToObject<bool>();
							li.Network = network;
							li.ReverbEnabled = account["reverb"].ToObject<bool>();
							if(account["avatar_url"] != null)
							{
								li.AvatarUrl = account["avatar_url"].ToString();

							}
							
							linkedinAccounts.Add(li);
						break;
						case SocialNetwork.LinkedIn_profile:
							SocialAccount liProfile = new SocialAccount();
							liProfile.BrandID = account["brand_id"].ToString();
							liProfile.Platform = account["platform"].ToString();
							liProfile.PlatformID = account["platform_id"].ToString();
							liProfile.Username = account["username"].ToString();
							liProfile.Link = account["link"].ToString();
							liProfile.Token = account["token"].ToString();
							liProfile.Secret = account["secret"].ToString();
							liProfile.Valid = account["valid"].ToObject<bool>();
							liProfile.Selected = account["selected"].ToObject<bool>();
							liProfile.Network = network;
							if(account["reverb"] != null)
							{
								liProfile.ReverbEnabled = account["reverb"].ToObject<bool>();
							}
							// Without an avatar_url key the LinkedIn AvatarUrl stays unset, and
							// UpdateUI then shows the bundled LinkedIn image.
							if(account["avatar_url"] != null)
							{
								liProfile.AvatarUrl = account["avatar_url"].ToString();

							}

							linkedinAccounts.Add(liProfile);
							break;
						case SocialNetwork.LinkedIn_company:
							SocialAccount liCompany = new SocialAccount();
							liCompany.BrandID = account["brand_id"].ToString();
							liCompany.Platform = account["platform"].ToString();
							liCompany.PlatformID = account["platform_id"].ToString();
							liCompany.Username = account["username"].ToString();
							liCompany.Link = account["link"].ToString();
							liCompany.Token = account["token"].ToString();
							liCompany.Secret = account["secret"].ToString();
							liCompany.Valid = account["valid"].ToObject<bool>();
							liCompany.Selected = account["selected"].ToObject<bool>();
							liCompany.Network = network;
							if(account["reverb"] != null)
							{
								liCompany.ReverbEnabled = account["reverb"].ToObject<bool>();
							}
							if(account["avatar_url"] != null)
							{
								liCompany.AvatarUrl = account["avatar_url"].ToString();

							}
								
							linkedinAccounts.Add(liCompany);
						break;
						case SocialNetwork.Twitter:
							SocialAccount tw = new SocialAccount();
							tw.BrandID = account["brand_id"].ToString();
							tw.Platform = account["platform"].ToString();
							tw.PlatformID = account["platform_id"].ToString();
							tw.Username = account["username"].ToString();
							tw.Link = account["link"].ToString();
							tw.Token = account["token"].ToString();
							tw.Secret = account["secret"].ToString();
							tw.Valid = account["valid"].ToObject<bool>();
							tw.Selected = account["selected"].ToObject<bool>();
							tw.ReverbEnabled = account["reverb"].ToObject<bool>();
							tw.Network = network;
							if(account["avatar_url"] != null)
							{
								// Removes "_normal" from the avatar URL. For example,
								// ".../abc_normal.jpg" becomes ".../abc.jpg". Replace removes
								// every occurrence, not just the suffix.
								if(account["avatar_url"].ToString().Contains("_normal"))
								{
									tw.AvatarUrl = account["avatar_url"].ToString().Replace("_normal", String.Empty);
								}
								else
								{
									tw.AvatarUrl = account["avatar_url"].ToString();
								}
							}

							twitterAccounts.Add(tw);
						break;
						case SocialNetwork.GooglePlus:
						break;
						case SocialNetwork.Instagram:
						break;
						case SocialNetwork.Pinterest:						
						break;
						case SocialNetwork.Yelp:
						break;
					}
				}
			}
			catch(Exception ex)
			{
				MainDispatch.LogError("Error updating social accounts: " + ex.ToString());
				Device.BeginInvokeOnMainThread(() => 
				{
					DisplayAlert("Failed to Fetch your Social Accounts", "Please try again later.", "OK");
				});
			}
		}

		/// <summary>
		/// Sends the new selection to the API, and the cell's look is settled only when the answer
		/// arrives. If the call fails, the cell is flipped back. skipChange is set first, so the
		/// next call into this method returns without contacting the API. Opacity is restored to
		/// match the pre-toggle state. For example, turning an account off and failing turns it
		/// back on at 1.0 opacity with "Failed to Deactivate". On success, opacity follows the new
		/// state and the refresh flag is saved.
		/// </summary>
		void ChangeSelectedState(SocialAccount account, bool state, GestureImageSwitchCell cell)
		{
            if (skipChange)
            {
                skipChange = false;
                return;
            }

			API api = new API();
			api.SetSocialAccountActive += delegate (bool ok) {
				Device.BeginInvokeOnMainThread(() => 
				{
					if(!ok)
					{
                        skipChange = true;
                        cell.On = !cell.On;
						string msg = String.Empty;
						if(state)
						{
							msg = "Failed to Activate that Social Account.";
							cell.SetAlpha(0.4f);
						}
						else
						{
							msg = "Failed to Deactivate that Social Account.";
							cell.SetAlpha(1.0f);
						}
						DisplayAlert(msg, "Please try again later", "OK");
					}
					else
					{
						if(state)
						{
							cell.SetAlpha(1.0f);
						}
						else
						{
							cell.SetAlpha(0.4f);
						}

                        DependencyService.Get<Interfaces.ILocalStorage>().SaveBool(true, "STORYTELLING_SHOULD_REFRESH");
					}
				});
			};
			api.SetSocialAccountSelected(account, state);
		}
	}
}
