/*
 * Builds a sign-up screen with a Facebook path and an email path, and drives both through one
 * shared API object whose reply events call back into this page. CreateInterface creates that API
 * and wires CreatedAccount and FBTokenUploaded, so it has to run before a submit or a Facebook
 * auth reaches the api field. On the email path the address is checked, an account is requested,
 * the returned password is stored, and signup questions are fetched and turned into pickers and
 * switches whose answers collect in a dictionary. Both paths finish by closing this modal and
 * calling the login page's SubmitLogin with the credentials the server returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using BeldaTra.Interfaces;
using Newtonsoft.Json.Linq;
using BeldaTra.Controls;
using System.ComponentModel.DataAnnotations;
using BeldaTra.Core;
using BeldaTra.Facebook;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Pages
{
	/** This page displays all views necessary for a user to create an account on Likeable. The page will 
	 * first be displayed giving the user the option to create an account with Facebook or email.
	 * */


	public class CreateAccountPage : PerformantContentPage
	{
		Button submitButton;
		Label emailLabel;

		/// <summary>
		/// Set when the first Facebook auth callback starts an upload and cleared in
		/// FBTokenUploaded, so repeated auth callbacks during one upload are dropped.
		/// </summary>
		bool isUploadingToken = false;
        Image facebookButton;
		/// <summary>
		/// Follow-up entries added by any question's picker, shared by all pickers, so choosing a
		/// plain option on any picker removes every follow-up entry currently shown.
		/// </summary>
		List<View> followUpAddonViews = new List<View>();
        /// <summary>
        /// Assigned in CreateInterface rather than in the constructor; the handlers here call it
        /// and need it already set.
        /// </summary>
        API api;
		/// <summary>
		/// Single absolute layout holding every view; all bounds are computed from Display.Size, so
		/// positions scale with the screen rather than following a stacking order.
		/// </summary>
		AbsoluteLayout layout = new AbsoluteLayout();
		LoginPage loginPage;

		LoginEntry emailEntry;

		/// <summary>
		/// Kept from the accepted auth callback so that an unknown Facebook user can be handed on
		/// to UnknownFacebookLogin.
		/// </summary>
		FBUserData fbUserData;
		
		ToolbarItem cancelToolbarItem;
		/// <summary>
		/// Started before each request, and each failure branch ends it so the user can try again.
		/// </summary>
		IModalLoadingIndicator loader;

		IFacebookAuthenticator facebookAuth;
		Label orLabel;

		Image emailSkin;

		/// <summary>
		/// Filled only by a successful CreatedAccount and read later when the page logs in, with or
		/// without the questions step.
		/// </summary>
		string createdUsername;
		string createdPassword;

		public CreateAccountPage (LoginPage login)
		{
			loginPage = login;
			facebookAuth = DependencyService.Get<IFacebookAuthenticator>();
			// Auth results arrive through this event; the tap handler only asks the authenticator
			// to present its login.
			facebookAuth.DidAuthUser += DidAuthFacebookUser;

			Image background = new Image { Aspect = Aspect.AspectFill, Source = ImageSource.FromFile("geo_background.png") };
			// The background fills the display width and the display height minus 64.
			AbsoluteLayout.SetLayoutBounds (background, new Rectangle (0, 0, Display.Size.Width, Display.Size.Height - 64));
			layout.Children.Add (background);

			facebookButton = new Image { 
				Source = ImageSource.FromFile("facebook_signup.png")
			};

			TapGestureRecognizer tg = new TapGestureRecognizer();
			tg.Tapped += FacebookButtonTapped;
			facebookButton.GestureRecognizers.Add (tg);

			orLabel = new Label {
				Text = "- Or -",
				TextColor = Color.White,
				FontAttributes = FontAttributes.Italic,
				Font = Font.OfSize("Museo Slab", NamedSize.Medium),
				XAlign = TextAlignment.Center
			};

			// The button is 80% wide and centred on both axes of a box at 20% height; on a 320x568
			// display x = 160 - 128 = 32, y = 113.6 - 28.4 = 85.2, size 256x56.8.
			AbsoluteLayout.SetLayoutBounds (facebookButton, new Rectangle (Display.Size.Width / 2 - Display.Size.Width * 0.4f, Display.Size.Height * 0.2f - Display.Size.Height * 0.05f, Display.Size.Width * 0.8f, Display.Size.Height * 0.1f));
			// Height is 7.5% of the display; subtracting half of that (0.3/8) centres the label on
			// 40% height, and it is then raised 10 more points.
			AbsoluteLayout.SetLayoutBounds (orLabel, new Rectangle (0, Display.Size.Height * 0.4f - Display.Size.Height * 0.3f / 8.0f - 10, Display.Size.Width, Display.Size.Height * 0.3f / 4.0f));

			layout.Children.Add (facebookButton);
			layout.Children.Add (orLabel);

			emailLabel = new Label {
				Text = "Signup with your Email",
				TextColor = Color.White,
				FontAttributes = FontAttributes.Italic,
				Font = Font.OfSize ("MuseoSans-300", NamedSize.Large),
				XAlign = TextAlignment.Center
			};
			
			AbsoluteLayout.SetLayoutBounds (emailLabel, new Rectangle (0, Display.Size.Height * 0.5f - Display.Size.Height * 0.3f / 8.0f - 10, Display.Size.Width, Display.Size.Height * 0.3f / 4.0f));
			layout.Children.Add (emailLabel);

            emailSkin = new Image {
                Source = ImageSource.FromFile("signup_email_skin.png"),
                Aspect = Aspect.AspectFit
            };
			
			emailEntry = new LoginEntry (ReturnKeyType.Done, false) {
				Placeholder = "you@example.com",
				BackgroundColor = Color.FromRgba(0, 0, 0, 0),
				Keyboard = Keyboard.Email
			};

			emailEntry.Completed += EmailCompletedEntry;
            AbsoluteLayout.SetLayoutBounds(emailSkin, new Rectangle(Display.Size.Width / 2 - Display.Size.Width * 0.4f, Display.Size.Height * 0.6f - Display.Size.Height * 0.1f, Display.Size.Width * 0.8f, Display.Size.Height * 0.2f));
			// The entry starts at 0.5w - 0.375w + 0.1w = 0.225w and is 0.65w wide, so on a 320
			// display it runs from 72 to 280, inside the skin image that spans 32 to 288.
			AbsoluteLayout.SetLayoutBounds(emailEntry, new Rectangle(Display.Size.Width / 2 - Display.Size.Width * 0.375f + Display.Size.Width * 0.1f, Display.Size.Height * 0.6f - Display.Size.Height * 0.3f / 8.0f, Display.Size.Width * 0.65f, Display.Size.Height * 0.3f / 4.0f));
			
			layout.Children.Add (emailSkin);
			layout.Children.Add (emailEntry);

			submitButton = new Button {
				Text = "Submit",
				BorderRadius = 5,
				BorderWidth = 2,
				BorderColor = Color.FromHex(App.LikeableOrange),
				BackgroundColor = Color.FromHex(App.LikeableOrange),
				TextColor = Color.White,
				Font = Font.OfSize("MuseoSlab-700", NamedSize.Medium)
			};

			submitButton.Clicked += SubmitEmail;

			layout.Children.Add (submitButton);

			AbsoluteLayout.SetLayoutBounds (submitButton, new Rectangle (Display.Size.Width / 2 - Display.Size.Width * 0.4f, Display.Size.Height * 0.8f - Display.Size.Height * 0.3f / 8.0f - 10, Display.Size.Width * 0.8f, Display.Size.Height * 0.3f / 4.0f));

			layout.BackgroundColor = Color.White;
            // The absolute layout is wrapped in a ScrollView and is not set as the content
            // directly.
            this.Content = new ScrollView { Content = layout };
        }

		/// <summary>
		/// Ignores further Facebook auth callbacks while a token upload runs, so only the first
		/// one uploads a token and raises the spinner. The flag is cleared when the server replies.
		/// </summary>
		void DidAuthFacebookUser(FBUserData data) {
			if (isUploadingToken)
				return;
			else {
				fbUserData = data;
				isUploadingToken = true;
			}
			// The server's reply comes back through FacebookTokenUploadComleted, which
			// CreateInterface wired to FBTokenUploaded.
			api.UploadFacebookLoginAccessToken (data.AccessToken);

			if (loader == null) 
				loader = DependencyService.Get<IModalLoadingIndicator>();
			
			// Starting the loader is posted to the main thread, as is the rest of the UI work in
			// these callbacks.
			Device.BeginInvokeOnMainThread ( () => {
				loader.Start();
			});

		}

		/// <summary>
		/// The outcome is read from the arguments: ok means log in with the returned credentials,
		/// both null means the server does not know this Facebook user, and both empty means the
		/// upload failed; any other combination matches no branch.
		/// </summary>
		void FBTokenUploaded(bool ok, string username, string password) {
			// Cleared before the UI work, so a new auth callback can start another upload whatever
			// happens next.
			isUploadingToken = false;
			Device.BeginInvokeOnMainThread(async () => {
				if(ok) {
					MainDispatch.LogInfo("User's Facebook is known to the server. Continue.");
					await Navigation.PopModalAsync();
					// This page is popped first, and the login page then signs in with the
					// credentials from the server; the loader is not ended in this branch.
					this.loginPage.SubmitLogin(username, password, true, true);
				}
				else if(username == null && password == null) {
					if (loader != null)
						loader.End ();
					
					MainDispatch.LogInfo ("User's Facebook is unknown to the server");
					var fbPage = new UnknownFacebookLogin(this.loginPage, fbUserData);
					fbPage.Title = "Account Setup";
					var fbNavController = new NavigationPage(fbPage);
					fbNavController.BarTextColor = Color.White;
					fbNavController.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
					
					await Navigation.PopModalAsync();
					// The setup page is pushed through the login page's navigation because this
					// page has just been removed from the modal stack.
					await this.loginPage.Navigation.PushModalAsync(fbNavController);
				}
				else if(username == string.Empty && password == string.Empty) {
					MainDispatch.LogError("Failed to upload Facebook token to server.");
					if (loader != null) 
						loader.End ();
					await DisplayAlert("Unable to Log In", "An error occured. Please check your internet settings and try again.\n(Error Code: planet)", "OK");
				}
			});
		}
		
		/// <summary>
		/// The entry stays disabled while the request runs; each early rejection ends the loader
		/// and enables the entry again before returning.
		/// </summary>
		void SubmitEmail(object sender, EventArgs e) {
			loader = DependencyService.Get<IModalLoadingIndicator> ();
			loader.Start ();

			emailEntry.IsEnabled = false;

			string s = emailEntry.Text;
				
			// Null or empty text is caught here with its own message before the format check.
			if (string.IsNullOrEmpty (s)) {
				loader.End ();
				emailEntry.IsEnabled = true;
				DisplayAlert ("Please Enter Your Email", "Enter your email address to create your account.", "OK");
				return;
			}
			
			if (!IsValidEmail (s)) {
				loader.End ();
				emailEntry.IsEnabled = true;
				DisplayAlert ("Invalid Email", "Please enter a valid email address to create your account.\n(Error Code: turkey)", "OK");
				return;
			}
				
			// No result is returned; CreatedAccount gets the reply through the api event, and the
			// loader and disabled entry stay as they are until then.
			api.CreateAccount (s);
		}

		void EmailCompletedEntry(object sender, EventArgs e) {

		}

		/// <summary>
		/// okCode -1 keeps the user on this page after an alert, 1 means created, -2 means the
		/// email is taken, and any other value shows a generic alert; both of those last two then
		/// pop to the root page.
		/// </summary>
		void CreatedAccount(int okCode, string username, string password) {
			if(okCode == -1) { // failed
				Device.BeginInvokeOnMainThread( async () => {
					loader.End();
					emailEntry.IsEnabled = true;
					await DisplayAlert("Failed to Create Account", "An error occured. Please check your network settings and try again.\n(Error Code: chicken)", "OK");
				});
			}
			else if(okCode == 1) { // created
				Device.BeginInvokeOnMainThread( () => {
					loader.End();
					createdUsername = username;
					createdPassword = password;
					
					var storage = DependencyService.Get<ILocalStorage>();
					// The password goes into secure storage under USERINFO_TOKENPASS before the
					// questions step begins.
					storage.SaveStringSecure (createdPassword, "USERINFO_TOKENPASS");
					
					CreatedValidAccount();
				});
			}
			else if(okCode == -2) { // exists
				Device.BeginInvokeOnMainThread( async () => {
					loader.End();
					emailEntry.IsEnabled = true;
					await DisplayAlert("Failed to Create Account", "The email you entered is already associated with another account.\n(Error Code: pig)", "OK");
					await Navigation.PopToRootAsync();
				});
			}
			else {
				Device.BeginInvokeOnMainThread( async () => {
					loader.End();
					emailEntry.IsEnabled = true;
					await DisplayAlert("Failed to Create Account", "Please try again later.\n(Error Code: horse)", "OK");
					await Navigation.PopToRootAsync();
				});
			}
		}

		/// <summary>
		/// Each answer is copied into a JObject keyed by its dbfield_name and recorded through a
		/// separate API instance, so the page's own api handlers do not fire; the page then closes
		/// and logs in with the stored credentials.
		/// </summary>
		void SubmitSignupQuestions(Dictionary<string, string> dict) {

			JObject obj = new JObject ();
			foreach (KeyValuePair<string, string> kvp in dict) {
				obj.Add (kvp.Key, kvp.Value);
			}
			
			API api = new API();
			api.RecordEvent(obj);

			Device.BeginInvokeOnMainThread (async () => {
				await Navigation.PopModalAsync();
				this.loginPage.SubmitLogin(createdUsername, createdPassword, false, true);
			});
		}

		void CreatedValidAccount() {
			// Removing Cancel keeps the user from leaving the page while the questions step runs.
			ToolbarItems.Remove (cancelToolbarItem);

            API api = new API();
            api.GotSignupQuestions += (JObject obj) => {
				Device.BeginInvokeOnMainThread( async () => {
                    // A null reply means there are no questions, and the page goes straight to
                    // logging in.
                    if(obj != null) {
						int row = 0;
						Dictionary<string, string> responseDictionary = new Dictionary<string, string>();
						
						Label createdLabel = new Label {
							Text = "Account Created",
							Font = Font.OfSize("MuseoSlab-300", NamedSize.Large),
							TextColor = Color.White,
							XAlign = TextAlignment.Center,
							YAlign = TextAlignment.Center,
							Opacity = 0
						};
						AbsoluteLayout.SetLayoutBounds(createdLabel, new Rectangle(5, 0, Display.Size.Width - 10, Display.Size.Height * 0.2f));
						
						Label introLabel = new Label {
							Text = "To help us better serve you, please answer the following quick questions.",
							Font = Font.OfSize("MuseoSans-300", NamedSize.Small),
							Opacity = 0,
							TextColor = Color.White,
							XAlign = TextAlignment.Center
						};
						AbsoluteLayout.SetLayoutBounds (introLabel, new Rectangle(5, Display.Size.Height * 0.15f, Display.Size.Width - 10, Display.Size.Height * 0.2f));
						
						layout.Children.Add (createdLabel);
						layout.Children.Add (introLabel);
						
						// Labels sit at 0.3h + 0.1h*row, but pickers use 0.3h + 44*row + 25; for
						// row 2 on a 568 display that gives 284 for a label and 283.4 for a
						// picker.
						foreach (JToken q in obj["questions"]) {
							Label lab = new Label {
								Font = Font.OfSize("MuseoSans-500", NamedSize.Medium),
								TextColor = Color.White,
								XAlign = TextAlignment.Center,
								Text = q["label"].ToString()
							};
							
							layout.Children.Add (lab, new Rectangle (5, Display.Size.Height * 0.3f + Display.Size.Height * 0.1f * row, Display.Size.Width - 10, Display.Size.Height * 0.1f));
							
							if(q["type"].ToString() == "select") {
								// Each select answer starts empty; Dictionary.Add throws if two
								// questions share a dbfield_name.
								responseDictionary.Add (q["dbfield_name"].ToString(), string.Empty);

								string rootFollowUpTitle = null;
								JObject[] followUps = null;
								var pickerRow = row;
								var picker = new Picker ();
								picker.BackgroundColor = Color.White;
								picker.BackgroundColor = Color.Transparent;
								picker.Title = "Select One";
								AbsoluteLayout.SetLayoutBounds (picker, new Rectangle (20, Display.Size.Height * 0.3f + 44 * row + 25, Display.Size.Width - 40, 44));
								
								layout.Children.Add (picker);

								// Every follow-up of an option moves row on by one to leave space
								// below the picker; if several options have follow-ups, only the
								// last one's list and label are kept.
								foreach (JObject option in q["options"].Values <JObject>()) {
									picker.Items.Add (option ["label"].ToString ());
									
									if (option["followups"] != null) {
										var followUpList = new List<JObject> ();
										foreach (JObject followup in option["followups"].Children<JObject>()) {
											followUpList.Add (followup);
											row++;
										}
										
										followUps = followUpList.ToArray ();
										rootFollowUpTitle = option ["label"].ToString ();
									}
								}
								
								picker.SelectedIndexChanged += (object sender, EventArgs e) => {
									// The choice matches the follow-up option when the labels are
									// equal, ignoring case.
									if (rootFollowUpTitle != null && picker.Items [picker.SelectedIndex].ToLower () == rootFollowUpTitle.ToLower()) {
										if (followUps != null && followUps.Length > 0) {
											for (var f = 0; f < followUps.Length; f++){
												var followup = followUps[f];
												// Follow-ups take the rows directly under the
												// picker: with pickerRow 3, the first one goes on
												// row 4.
												var followUpRow = pickerRow + 1 + f;
												
												if(followup["type"].ToString() == "entry") {
													var entry = new Entry();
													entry.BackgroundColor = Color.White;
													followUpAddonViews.Add(entry);
													
													entry.Placeholder = followup["label"].ToString();
													entry.Text = string.Empty;
													
													AbsoluteLayout.SetLayoutBounds(entry, new Rectangle(20, Display.Size.Height * 0.3f + 44 * followUpRow + 25, Display.Size.Width - 40, 44));
													// The answer starts as the bare option label; typing
													// turns it into "label (text)", and clearing the
													// entry turns it back into the label alone.
													responseDictionary[q["dbfield_name"].ToString()] = picker.Items[picker.SelectedIndex];
													
													entry.TextChanged += (s, arg) => {
														if(string.IsNullOrEmpty(entry.Text))
															responseDictionary[q["dbfield_name"].ToString()] = picker.Items [picker.SelectedIndex];
														else
															responseDictionary[q["dbfield_name"].ToString()] = string.Format ("{0} ({1})", picker.Items [picker.SelectedIndex], entry.Text);
													};
													
													layout.Children.Add (entry);
												}
											}
										}
									} else {
										// Any other choice records its label and removes every
										// follow-up entry, including those opened by other
										// pickers.
										responseDictionary [q ["dbfield_name"].ToString ()] = picker.Items [picker.SelectedIndex];
										
										foreach(var v in followUpAddonViews) {
											if(layout.Children.Contains(v))
												layout.Children.Remove(v);
										}
										followUpAddonViews.Clear();
									}
								};
								
								// This and the increment at the end of the loop together move a
								// select question down two rows.
								row++;
							}
							else if(q["type"].ToString() == "radio") {
								// The default is read as a bool and stored as "True" or "False",
								// which is the same form the toggle handler writes.
								responseDictionary.Add(q["dbfield_name"].ToString(), q["default_value"].ToObject<bool>().ToString());
								
								lab.XAlign = TextAlignment.Start;
								var labBounds = AbsoluteLayout.GetLayoutBounds(lab);
								// The label is narrowed to 70% width and made twice as tall to
								// leave room for the switch on the right.
								AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(labBounds.X, labBounds.Y, Display.Size.Width*0.7f, labBounds.Height*2));
								
								Switch s = new Switch {
									IsToggled = q["default_value"].ToObject<bool>()
								};
								AbsoluteLayout.SetLayoutBounds(s, new Rectangle(Display.Size.Width*0.8f - 64, labBounds.Y, 128, 24));
								
								s.Toggled += (object sender, ToggledEventArgs e) => {
									responseDictionary[q["dbfield_name"].ToString()] = e.Value.ToString ();
								};

								layout.Children.Add(s);
							}
							
							row++;
						};
						
						// All fades start together and only the last one is awaited; they share a
						// 250 ms duration, so the views are removed after roughly all of them end.
						emailEntry.FadeTo(0, 250);
						emailLabel.FadeTo(0, 250);
						facebookButton.FadeTo(0, 250);
						emailSkin.FadeTo(0, 250);
						submitButton.FadeTo(0, 250);
						await orLabel.FadeTo(0, 250);
						
						layout.Children.Remove(emailEntry);
						layout.Children.Remove(emailLabel);
						layout.Children.Remove(facebookButton);
						layout.Children.Remove(emailSkin);
						layout.Children.Remove(submitButton);
						
						await createdLabel.FadeTo(1, 250);
						await introLabel.FadeTo(1, 250);
						
						// The dictionary is read only when Next is tapped, so it holds whatever
						// the pickers, entries and switches have written by then.
						ToolbarItems.Add (new ToolbarItem ("Next", null, () => {
							SubmitSignupQuestions(responseDictionary);
						}));	
					} else {
						// This branch pops the page and logs in without running the questions
						// step.
						await Navigation.PopModalAsync();
						this.loginPage.SubmitLogin(createdUsername, createdPassword, false, true);
					}
				});
			};
            api.GetSignupQuestions();
		}

		protected override void CreateInterface ()
		{
			// The reply events are wired here, and the handlers above need them in place before
			// any request is sent.
			this.api = new API ();
			this.api.CreatedAccount += CreatedAccount;
            this.api.FacebookTokenUploadComleted += FBTokenUploaded;

			this.Title = "Create Account";
			this.cancelToolbarItem = new ToolbarItem ("Cancel", null, () => {	
				// The login page's events are reassigned before this page is dismissed.
				this.loginPage.ReassignEvents (); // Reassign login page child events
				Navigation.PopModalAsync ();
			});
			ToolbarItems.Add (cancelToolbarItem);
		}

		void FacebookButtonTapped(object sender, EventArgs e) {
			facebookAuth.PresentLoginViewOrLogin ();
		}

		bool IsValidEmail(string emailaddress)
		{
			// The format check relies on the DataAnnotations EmailAddressAttribute validator.
			EmailAddressAttribute e = new EmailAddressAttribute ();
			return e.IsValid (emailaddress);
		}
	}
}
