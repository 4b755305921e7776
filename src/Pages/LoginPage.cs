/*
 * Runs the sign-in screen, laid out by hand from Display.Size. It logs in either with a typed
 * username and password or with a Facebook token exchanged for credentials, and sends them through
 * API.LogInUser. The integer code returned by LoginCompleted picks either an error alert (after
 * the form is reset) or DoLoginActions. That method mirrors the account into Parse, marks the
 * legacy login flag, subscribes to push notifications and ends with loadingIndicator.Success. One
 * loadingIndicator is shared by the Facebook, manual and password-reset flows. The Facebook
 * handler is detached while account creation is open and reattached through ReassignEvents.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using BeldaTra.Facebook;
using static BeldaTra.Analytics.Dispatch;
using Parse;
using System.IO;
using System.Text;
using System.Net;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Pages
{
	public class LoginPage : PerformantContentPage
	{
		/// <summary>
		/// Set true when a Facebook token upload starts and false when its completion fires. While
		/// it is true, further DidAuthUser events are dropped, so only one upload runs at a time.
		/// </summary>
		bool isUploadingToken;
		AbsoluteLayout layout;
		Image backgroundImage;
		Image logoImage;
		Image emailSkin;
		Image passwordSkin;
		LoginEntry emailEntry;
		LoginEntry passwordEntry;
		Button submitButton;
		Button createAccountButton;
		Button contactButton;
		Image facebookButton;
		Label orLabel;

		Button devButton;

		/// <summary>
		/// Fetched lazily and shared by every flow on the page. Several paths only start or end it
		/// when it is non-null, so whether it was already assigned changes what the user sees.
		/// </summary>
		IModalLoadingIndicator loadingIndicator;

		IFacebookAuthenticator facebookAuth;

		/// <summary>
		/// Counts taps on the logo. Only the tap that brings it to exactly 7 opens the
		/// development-mode prompt, and answering No resets it to 0.
		/// </summary>
		int devCountTap;

		public LoginPage()
		{
			// DEV_MODE is read before the keychain is wiped and written back afterwards. Every
			// other secure entry is cleared each time this page is built, but the development flag
			// survives.
			String isDevMode = DependencyService.Get<ILocalStorage> ().GetStringSecure ("DEV_MODE");
			DependencyService.Get<ILocalStorage> ().DeleteAllInKeychain ();
			if (isDevMode == "YES")
				DependencyService.Get<ILocalStorage> ().SaveStringSecure ("YES", "DEV_MODE");

			devCountTap = 0;

			layout = new AbsoluteLayout ();

			backgroundImage = new Image{ };
			backgroundImage.Source = ImageSource.FromFile ("login_background.png");
			backgroundImage.Aspect = Aspect.AspectFill;

			logoImage = new Image{ };
			logoImage.Source = ImageSource.FromFile ("login_logo.png");
			logoImage.Aspect = Aspect.AspectFit;
			TapGestureRecognizer logoTapRecognizer = new TapGestureRecognizer ();
			// Taps past the seventh while the prompt is open push the count above 7, so the prompt
			// cannot reopen until a No answer resets it.
			logoTapRecognizer.Command = new Command ((obj) => {
				devCountTap++;
				if(devCountTap == 7) {
					Device.BeginInvokeOnMainThread(async () => {
						var result = await DisplayAlert("Entering Development Mode", "Do you want to enter Development mode?", "Yes", "No");
						if(result) {
							DependencyService.Get<ILocalStorage>().SaveStringSecure("YES", "DEV_MODE");
							App.AndroidMainActivity.Reload();
						}
						else {
							devCountTap = 0;
						}
					});
				}
			});
			logoImage.GestureRecognizers.Add (logoTapRecognizer);

			emailSkin = new Image { };
			emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
			emailSkin.Aspect = Aspect.AspectFit;

			passwordSkin = new Image { };
			passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
			passwordSkin.Aspect = Aspect.AspectFit;

			// Pressing return in the username field moves focus to the password field, and return
			// there only dismisses the keyboard. Neither submits the form.
			emailEntry = new LoginEntry (ReturnKeyType.Next, false);
			emailEntry.Placeholder = "Username";
			emailEntry.BackgroundColor = Color.FromRgba (0, 0, 0, 0);
			emailEntry.Keyboard = Keyboard.Email;
			emailEntry.Focused += EmailEntryFocused;
			emailEntry.Completed += EmailEntryReturn;

			passwordEntry = new LoginEntry (ReturnKeyType.Done, true);
			passwordEntry.Placeholder = "Password";
			passwordEntry.BackgroundColor = Color.FromRgba (0, 0, 0, 0);
			passwordEntry.IsPassword = true;
			passwordEntry.Keyboard = Keyboard.Text;
			passwordEntry.Focused += PasswordEntryFocused;
			passwordEntry.Completed += PasswordEntryReturn;

			// The Facebook control is an Image rather than a Button, so it uses a tap recognizer
			// and reacts through Tapped instead of Clicked.
			facebookButton = new Image ();
			facebookButton.Source = ImageSource.FromFile ("facebook_login.png");
			TapGestureRecognizer gestureRecognizer = new TapGestureRecognizer ();
			gestureRecognizer.Tapped += FacebookButtonTapped;
			facebookButton.GestureRecognizers.Add (gestureRecognizer);

			submitButton = new Button ();
			submitButton.Text = "Sign In";
			submitButton.BorderRadius = 5;
			submitButton.BorderWidth = 2;
			submitButton.BorderColor = Color.White;
			submitButton.BackgroundColor = Color.Transparent;
			submitButton.TextColor = Color.White;
			submitButton.Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium);
			submitButton.Clicked += SubmitButtonClicked;

			createAccountButton = new Button ();
			createAccountButton.Text = "Create Account";
			createAccountButton.BorderRadius = 5;
			createAccountButton.BorderWidth = 2;
			createAccountButton.BorderColor = Color.FromHex (App.LikeableOrange);
			createAccountButton.BackgroundColor = Color.FromHex (App.LikeableOrange);
			createAccountButton.TextColor = Color.White;
			createAccountButton.Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium);
			createAccountButton.Clicked += CreateAccountButtonClicked;

			contactButton = new Button ();
			contactButton.Text = "Not a Brightway Media customer yet?";
			contactButton.TextColor = Color.FromHex ("DEDEDE");
			contactButton.BackgroundColor = Color.Transparent;
			contactButton.Font = Font.OfSize ("Museo Slab", NamedSize.Small);
			contactButton.Clicked += ContactButtonPressed;

			orLabel = new Label ();
			orLabel.Text = "- Or -";
			orLabel.TextColor = Color.White;
			orLabel.FontAttributes = FontAttributes.Italic;
			orLabel.SetValue (Label.FontProperty, Font.OfSize ("Museo Slab", NamedSize.Medium));
			orLabel.XAlign = TextAlignment.Center;

			// Children are drawn in the order they are added, so the background goes first to sit
			// beneath everything else. The skins are added before the entries so the text fields
			// draw on top of them.
			layout.Children.Add (backgroundImage);
			layout.Children.Add (logoImage);
			layout.Children.Add (emailSkin);
			layout.Children.Add (passwordSkin);
			layout.Children.Add (emailEntry);
			layout.Children.Add (passwordEntry);
			layout.Children.Add (submitButton);
			layout.Children.Add (createAccountButton);
			layout.Children.Add (orLabel);
			layout.Children.Add (facebookButton);

			// The flag is read again after the restore above, so the banner appears only when
			// development mode was on before the keychain wipe or was just saved. Tapping it
			// stores NO and hides the banner; the rest of the page is not rebuilt.
			if (DependencyService.Get<ILocalStorage> ().GetStringSecure ("DEV_MODE") == "YES") {
				devButton = new Button ();
				devButton.BorderRadius = 0;
				devButton.Text = "Development Mode Enabled. Tap here to Disable.";
				devButton.TextColor = Color.White;
				devButton.Font = Font.OfSize ("MuseoSans-300", NamedSize.Small);
				devButton.BackgroundColor = Color.FromHex ("D63A4C");
				// Fills the bottom 44 units of the screen. For example, with a 568-unit-tall
				// display it starts at y = 524 and spans the full width.
				AbsoluteLayout.SetLayoutBounds (devButton, new Rectangle (0, Display.Size.Height - 44f, Display.Size.Width, 44f));
				layout.Children.Add (devButton);

				devButton.Clicked += (object sender, EventArgs e) => {
					DependencyService.Get<ILocalStorage> ().SaveStringSecure ("NO", "DEV_MODE");
					devButton.IsEnabled = false;
					devButton.IsVisible = false;
				};
			}
			
			// Every rectangle uses absolute units derived from Display.Size, and an element is
			// centred by subtracting half its width from the centre. For a 320-wide screen,
			// emailSkin gets x = 160 - 120 = 40 and width 240.
			AbsoluteLayout.SetLayoutBounds (backgroundImage, new Rectangle (0, 0, Display.Size.Width, Display.Size.Height));
			AbsoluteLayout.SetLayoutBounds (facebookButton, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.4f, Display.Size.Height * 0.4f - Display.Size.Height * 0.05f, Display.Size.Width * 0.8f, Display.Size.Height * 0.1f));
			// The logo's top is 0.15H - 0.2H = -0.05H, which places it slightly above the screen
			// edge. On a 568-unit-tall display that is y = -28.4, with a height of 227.2.
			AbsoluteLayout.SetLayoutBounds (logoImage, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.15f, Display.Size.Height * 0.15f - Display.Size.Height * 0.2f, Display.Size.Width * 0.3f, Display.Size.Height * 0.4f));
			AbsoluteLayout.SetLayoutBounds (emailSkin, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.375f, Display.Size.Height * 0.6f - Display.Size.Height * 0.1f, Display.Size.Width * 0.75f, Display.Size.Height * 0.2f));
			AbsoluteLayout.SetLayoutBounds (passwordSkin, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.375f, Display.Size.Height * 0.7f - Display.Size.Height * 0.1f, Display.Size.Width * 0.75f, Display.Size.Height * 0.2f));
			// Each entry is inset 0.1W from its skin and centred on the skin's middle. With W =
			// 320 and H = 568, emailEntry gets x = 72, width 208, y = 340.8 - 21.3 = 319.5 and
			// height 42.6, matching the skin whose centre is at 0.6H.
			AbsoluteLayout.SetLayoutBounds (emailEntry, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.375f + Display.Size.Width * 0.1f, Display.Size.Height * 0.6f - Display.Size.Height * 0.0375f, Display.Size.Width * 0.65f, Display.Size.Height * 0.075f));
			AbsoluteLayout.SetLayoutBounds (passwordEntry, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.375f + Display.Size.Width * 0.1f, Display.Size.Height * 0.7f - Display.Size.Height * 0.0375f, Display.Size.Width * 0.65f, Display.Size.Height * 0.075f));
			// The two buttons sit side by side, each 0.45W wide with a 0.05W gap between them.
			// Create Account starts at 0.025W and Sign In at 0.525W, and both have their top at
			// 0.8125H - 10.
			AbsoluteLayout.SetLayoutBounds (submitButton, new Rectangle (Display.Size.Width / 2f + Display.Size.Width * 0.025f, Display.Size.Height * 0.85f - Display.Size.Height * 0.0375f - 10f, Display.Size.Width * 0.45f, Display.Size.Height * 0.075f));
			AbsoluteLayout.SetLayoutBounds (createAccountButton, new Rectangle (Display.Size.Width / 2f - Display.Size.Width * 0.475f, Display.Size.Height * 0.85f - Display.Size.Height * 0.0375f - 10f, Display.Size.Width * 0.45f, Display.Size.Height * 0.075f));
			AbsoluteLayout.SetLayoutBounds (contactButton, new Rectangle (0, Display.Size.Height * 0.95f - Display.Size.Height * 0.0375f - 10f, Display.Size.Width, Display.Size.Height * 0.075f));
			AbsoluteLayout.SetLayoutBounds (orLabel, new Rectangle (0, Display.Size.Height * 0.55f - Display.Size.Height * 0.0375f - 10f, Display.Size.Width, Display.Size.Height * 0.075f));

			ScrollView scrollView = new ScrollView ();
			scrollView.Content = layout;
			layout.BackgroundColor = Color.White;

			Content = scrollView;

			// The handler is attached once here. CreateAccountButtonClicked removes it, and
			// ReassignEvents adds it back, so keeping a single subscription depends on those two
			// calls being paired.
			facebookAuth = DependencyService.Get<IFacebookAuthenticator>();
			facebookAuth.DidAuthUser += DidAuthFacebookUser;
			Console.WriteLine ("FB AUTH");
		}

		/// <summary>
		/// Exchanges the Facebook access token for account credentials. The completion has three
		/// outcomes. With ok set, it logs in with the returned username and password. With both
		/// values null, the account is unknown, and a modal UnknownFacebookLogin page receives this
		/// page and the Facebook data. With both values empty, it shows a network error. Any other
		/// combination changes no UI and leaves the indicator running.
		/// </summary>
		void DidAuthFacebookUser(FBUserData data) {
			Console.WriteLine ("Auth USer");
			if (isUploadingToken)
				return;
			Console.WriteLine ("UPLOAD TOKEN");
			isUploadingToken = true;
			API api = new API ();
			if (loadingIndicator == null) {
				loadingIndicator = DependencyService.Get<IModalLoadingIndicator> ();
			} 
			// Start is posted to the main thread, as every UI change in this handler is.
			Device.BeginInvokeOnMainThread (() => {
				loadingIndicator.Start ();
			});
			api.FacebookTokenUploadComleted += (bool ok, string username, string password) => {
				// The guard is cleared before any branch runs, so another Facebook login can start
				// even while the modal page or alert is showing.
				isUploadingToken = false;
				Device.BeginInvokeOnMainThread(() => {
					if(ok) {
						MainDispatch.LogInfo("User's Facebook is known to the server. Continue.");
						// Passing fb = true skips field validation and leaves the submit button as
						// it is. loadingIndicator is already assigned here, so SubmitLogin keeps
						// the running indicator instead of starting another.
						SubmitLogin(username, password, true, false);
					}
					else if (username == null && password == null) {
						if (loadingIndicator != null)
							loadingIndicator.End ();
						MainDispatch.LogInfo ("User's Facebook is unknown to the server");
						NavigationPage nav = new NavigationPage (new UnknownFacebookLogin (this, data) { Title = "Account Setup" });
						nav.BarTextColor = Color.White;
						nav.BarBackgroundColor = Color.FromHex (App.LikeableOrange);
						Navigation.PushModalAsync (nav);
					}
					else if (username == string.Empty && password == string.Empty) {
						MainDispatch.LogError ("Failed to upload Facebook token to server.");
						if (loadingIndicator != null)
							loadingIndicator.End ();
						DisplayAlert ("Unable to Log In", "An error occured. Please check your internet settings and try again.\n(Error Code: apple)", "OK");
					}
				});
			};
			// The completion handler is attached before the request is sent, so the result cannot
			// arrive unobserved.
			api.UploadFacebookLoginAccessToken (data.AccessToken);
		}

		void FacebookButtonTapped(object sender, EventArgs e) {
			Console.WriteLine ("Attempt Login");
			// The result of this call comes back later through the DidAuthUser event handled by
			// DidAuthFacebookUser.
			facebookAuth.PresentLoginViewOrLogin ();
		}

		void CreateAccountButtonClicked(object sender, EventArgs e) {
			// Facebook logins are ignored while the account-creation flow is open.
			// CreateAccountPage receives this page, and ReassignEvents restores the handler.
			facebookAuth.DidAuthUser -= DidAuthFacebookUser;
			CreateAccountPage page = new CreateAccountPage (this);
			NavigationPage nav = new NavigationPage (page);
			nav.BarBackgroundColor = Color.FromHex (App.LikeableOrange);
			nav.BarTextColor = Color.White;
			Navigation.PushModalAsync (nav);
		}

		void ContactButtonPressed(object sender, EventArgs e) {
			SignupPage page = new SignupPage ();
			NavigationPage nav = new NavigationPage (page);
			Navigation.PushModalAsync (nav);
		}

		public void ReassignEvents() {
			// Each call adds one more subscription. Calling it without an earlier removal would
			// make DidAuthFacebookUser run twice per login.
			facebookAuth.DidAuthUser += DidAuthFacebookUser;
		}

		void SubmitButtonClicked(object sender, EventArgs e) {
			// A fresh indicator is fetched on every click, so SubmitLogin finds it non-null and
			// starts it itself.
			loadingIndicator = DependencyService.Get<IModalLoadingIndicator> ();
			SubmitLogin ();
		}

		void PasswordEntryReturn (object sender, EventArgs e) {
			passwordEntry.Unfocus ();
		}

		void EmailEntryReturn(object sender, EventArgs e) {
			passwordEntry.Focus ();
		}

		/// <summary>
		/// Both focus handlers put the normal skins back, clearing the red error skins left by a
		/// failed attempt as soon as the user edits a field.
		/// </summary>
		void PasswordEntryFocused (object sender, FocusEventArgs e) {
			emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
			passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
		}

		void EmailEntryFocused(object sender, FocusEventArgs e) {
			emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
			passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			// Image sources are reassigned each time the page appears, not only when it is
			// constructed.
			LoadImages ();
		}

		void LoadImages() {
			backgroundImage.Source = ImageSource.FromFile ("login_background.png");
			logoImage.Source = ImageSource.FromFile ("login_logo.png");
			emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
			passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
		}

		/// <summary>
		/// Logs in with explicit credentials, as the Facebook flow does after the token exchange.
		/// With fb false it validates and locks the form the same way the button path does.
		/// newAccount is stored under NEW_ACCOUNT, but only when the login succeeds.
		/// </summary>
		public void SubmitLogin(string username, string password, bool fb = false, bool newAccount = false) {

			if (!fb) {
				emailEntry.Unfocus ();
				passwordEntry.Unfocus ();

				// Null or empty values fail here and never reach the network. Both skins turn red,
				// and any running indicator is ended.
				if (String.IsNullOrEmpty (username) || String.IsNullOrEmpty (password)) {
					emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
					passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");
					DisplayAlert ("Email or Password Invalid", "Please double check what you entered, and try again.\n(Error Code: bee)", "OK");
					if(loadingIndicator != null)
						loadingIndicator.End ();
					return;
				}
				submitButton.Opacity = 0;
				submitButton.IsEnabled = false;
			} else {
				Console.WriteLine ("FB");
			}

			// The indicator is created and started only when none exists. If one is already
			// running, as in the Facebook flow, it keeps its current text and is not restarted.
			if (loadingIndicator == null) {
				loadingIndicator = DependencyService.Get<IModalLoadingIndicator> ();
				loadingIndicator.Start ("Logging in...");
			} 
			MainDispatch.LogInfo ("Attempting login...");

			API api = new API ();
			// Each call builds its own API instance. A password reset requested from the -100
			// branch goes through the same instance, so its reply reaches PasswordResetSent.
			api.SentPasswordReset += PasswordResetSent;
			// Codes map as follows: 1 means success, 0 means invalid credentials with red skins,
			// -101 means unknown username, -100 means wrong password with a reset offer, and -1,
			// -110 and any other value mean a generic network error. Every failure branch ends the
			// indicator and restores the submit button on the main thread.
			api.LoginCompleted += (code) => {

				MainDispatch.LogInfo("Brightway Login Completed. Code: " + code);
				if (code == 1) {
					MainDispatch.LogInfo ("Starting Login Actions...");
					// The flag is saved before the login actions begin, so whatever reads
					// NEW_ACCOUNT afterwards sees the value for this login.
					DependencyService.Get<ILocalStorage>().SaveBool(newAccount, "NEW_ACCOUNT");
					// On success the submit button stays hidden and disabled, and the flow
					// finishes inside DoLoginActions.
					DoLoginActions ();
				} else if (code == 0) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");
						MainDispatch.LogError ("Invalid Login Attempt. Username or Password is Invalid.");
						DisplayAlert ("Email or Password Invalid", "Please double check what you entered, and try again.\n(Error Code: monkey)", "OK");
					});
				} else if (code == -1) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.\n(Error Code: orange)", "OK");
					});
				} else if (code == -101) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("We couldn't find that username in our records", "Please double check what you entered and try again.", "OK");
					});
				} else if (code == -110) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.", "OK");
					});
				} else if (code == -100) {
					Device.BeginInvokeOnMainThread (async () => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						// DisplayAlert returns true for the accept button, OK. Negating it makes
						// forgot true only when "Forgot your password?" is chosen.
						var forgot = !await DisplayAlert ("Incorrect password", "Double check what you entered and try again.", "OK", "Forgot your password?");
						if(forgot) {
							ICustomAlertView textPromptView = DependencyService.Get<ICustomAlertView>();
							textPromptView.PresentTextEntry("Enter your Username", "", "Cancel", username, "Reset Password");
							// The prompt is prefilled with the username that was tried. A null or
							// empty result sends no request, and the indicator is left ended.
							textPromptView.TextAlertDone += (result) => {
								if(!String.IsNullOrEmpty(result)) {
									loadingIndicator.Start();
									// The reply arrives through SentPasswordReset, and
									// PasswordResetSent ends the indicator that was started here.
									api.RequestPasswordReset(result);
								}
							};
						}
					});
				} else {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.\n(Error Code: orange)", "OK");
					});
				}
			};
			api.LogInUser (username, password, false);
		}

		/// <summary>
		/// Ends the indicator and picks an alert. A username-not-found result is recognised only by
		/// an exact match on the server's error text; any other failure gets the generic message.
		/// </summary>
		void PasswordResetSent (bool ok, string error)
		{
			loadingIndicator.End();
			if(ok) {
				DisplayAlert("Check your email.", "We sent you a link to reset your password.", "OK");
			}
			else if(error == "That username was not found") {
				DisplayAlert("Username not Found", "The username you entered was not found. Double check what you entered and try again.","OK");
			}
			else {
				DisplayAlert("Something went wrong!", "We weren't able to send you a password reset link. Please try again later.\n(Error Code: grapes)", "OK");
			}
		}

		/// <summary>
		/// Button path that reads the two entries directly. Compared with the public overload, it
		/// always restarts the indicator, never stores NEW_ACCOUNT, and prefills the reset prompt
		/// with emailEntry.Text.
		/// </summary>
		void SubmitLogin() {
			emailEntry.Unfocus ();
			passwordEntry.Unfocus ();

			if (String.IsNullOrEmpty (emailEntry.Text) || String.IsNullOrEmpty (passwordEntry.Text)) {
				emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
				passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");
				DisplayAlert ("Email or Password Invalid", "Please double check what you entered, and try again.\n(Error Code: fern)", "OK");
				if(loadingIndicator != null)
					loadingIndicator.End ();
				return;
			}
			submitButton.Opacity = 0;
			submitButton.IsEnabled = false;
			// Start is always called here, even on an indicator that already exists.
			Device.BeginInvokeOnMainThread (() => {
				if(loadingIndicator == null) {
					loadingIndicator = DependencyService.Get<IModalLoadingIndicator> ();
				}
				loadingIndicator.Start("Logging in...");
			});

			API api = new API ();
			api.SentPasswordReset += PasswordResetSent;
			api.LoginCompleted += (code) => {
				
				MainDispatch.LogInfo("Brightway Login Completed. Code: " + code);
				if (code == 1) {
					MainDispatch.LogInfo ("Starting Login Actions...");
					DoLoginActions ();
				} else if (code == 0) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");
						MainDispatch.LogError ("Invalid Login Attempt. Username or Password is Invalid.");
						DisplayAlert ("Email or Password Invalid", "Please double check what you entered, and try again.\n(Error Code: ball)", "OK");
					});
				} else if (code == -1) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.\n(Error Code: house)", "OK");
					});
				} else if (code == -101) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("We couldn't find that username in our records", "Please double check what you entered and try again.", "OK");
					});
				} else if (code == -110) {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.", "OK");
					});
				} else if (code == -100) {
					Device.BeginInvokeOnMainThread (async () => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						var forgot = !await DisplayAlert ("Incorrect password", "Double check what you entered and try again.", "OK", "Forgot your password?");
						if(forgot) {
							ICustomAlertView textPromptView = DependencyService.Get<ICustomAlertView>();
							// The current text of the username field is offered as the default
							// name for the reset.
							textPromptView.PresentTextEntry("Enter your Username", "", "Cancel", emailEntry.Text, "Reset Password");
							textPromptView.TextAlertDone += (result) => {
								if(!String.IsNullOrEmpty(result)) {
									loadingIndicator.Start();
									api.RequestPasswordReset(result);
								}
							};
						}
					});
				} else {
					Device.BeginInvokeOnMainThread (() => {
						loadingIndicator.End ();
						submitButton.Opacity = 1;
						submitButton.IsEnabled = true;
						emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
						MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");
						passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
						DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.\n(Error Code: orange)", "OK");
					});
				}
			};
			api.LogInUser (emailEntry.Text, passwordEntry.Text, false);
		}

		/// <summary>
		/// Mirrors a Facebook-derived login into Parse under the name prefixed with "FB_", so
		/// "jane" becomes "FB_jane". It tries to sign up first and then to log in. If login fails,
		/// it looks up the row by name and sets its password through the REST users endpoint. After
		/// that it sets the legacy flag, subscribes to push and reports success.
		/// </summary>
		void DoLoginActions(string username, string password) {
			Device.BeginInvokeOnMainThread (async () => {
				MainDispatch.LogInfo ("Doing Login Actions...");
				string fixedUsername = "FB_" + username;

				try {
					ParseUser newUser = ParseObject.Create<ParseUser> ();
					newUser.Password = password;
					newUser.Username = fixedUsername;
					await newUser.SignUpAsync ();
				} catch {
					MainDispatch.LogInfo ("User Couldn't Sign Up for Parse. Perhaps the User already exists.");
				}

				try {
					MainDispatch.LogInfo ("Trying to Log User into Parse...");
					await ParseUser.LogInAsync (fixedUsername, password);
					MainDispatch.LogInfo ("User Signed into Parse.");
				} catch (Exception) {
					MainDispatch.LogInfo ("User could log into Brightway, but not into Parse. Perhaps the Password in Parse is outdated...");
					MainDispatch.LogInfo ("Trying to query and update the Parse User's row...");
					try {
						ParseQuery<ParseUser> query = ParseUser.Query;
						ParseQuery<ParseUser> sQuery = query.WhereEqualTo ("username", fixedUsername);
						ParseUser user = await sQuery.FirstAsync ();
						await user.SaveAsync ();

						// The password is written through a REST PUT on the user's ObjectId with
						// master-key headers, instead of through the SDK object that was just
						// saved.
						var webAddr = "https://api.parse.com/1/users/" + user.ObjectId;
						var httpRequest = (HttpWebRequest)WebRequest.Create (webAddr);
						httpRequest.ContentType = "application/json";
						httpRequest.Method = "PUT";
						httpRequest.Headers ["X-Parse-Application-Id"] = "YOUR_PARSE_APPLICATION_ID";
						httpRequest.Headers ["X-Parse-REST-API-Key"] = "YOUR_PARSE_REST_API_KEY";
						httpRequest.Headers ["X-Parse-Master-Key"] = "YOUR_PARSE_MASTER_KEY";

						// The body is compact JSON with a single key, in the form
						// {"password":"..."}, encoded as UTF-8.
						var data = Encoding.GetEncoding("UTF-8").GetBytes(new JObject { ["password"] = password }.ToString(Newtonsoft.Json.Formatting.None));
						var stream = await httpRequest.GetRequestStreamAsync();
						stream.Write(data, 0, data.Length);
						stream.Close();

						var httpResponse = await httpRequest.GetResponseAsync();
						// The response stream is opened and disposed without being read. Reaching
						// the next line means GetResponseAsync did not throw.
						using (var streamReader = new StreamReader(httpResponse.GetResponseStream())) { }
						MainDispatch.LogInfo("Parse User row Updated Successfully.");

					} catch (Exception ex) {
						MainDispatch.LogInfo ("Failed to Update Parse User row. Exception: " + ex.ToString ());
					}
				}

				DependencyService.Get<ILocalStorage>().SaveInt(1, "_LEGACY_LOGGED_IN_");
				DependencyService.Get<IPushNotifications>().Subscribe();
				// The outer lambda already runs on the main thread; Success is queued once more
				// behind it.
				Device.BeginInvokeOnMainThread(() => {
					MainDispatch.LogInfo ("All Login Actions Completed. Opening app for User...");
					if (loadingIndicator != null)
						loadingIndicator.Success ();
				});
			});
		}

		/// <summary>
		/// Finishes a successful login using saved user data. It reads the username and email from
		/// user.json in the documents folder and the password from USERINFO_PASS in secure storage.
		/// It tries a Parse sign-up first and then a login. Once logged in, it fills userEmail if
		/// that field is missing. If login fails, it updates the row through REST. userObject ends
		/// up holding whichever user row was created or found.
		/// </summary>
		void DoLoginActions() {
			Device.BeginInvokeOnMainThread (async () => {
				ILocalStorage localStorage = DependencyService.Get<ILocalStorage>();
				string pathToUserFolder = Path.Combine(localStorage.PathToDocumentFolder(), "user.json");
				// ReadAllText and JObject.Parse run before any try block, so a missing or
				// malformed user.json stops the method before any Parse call.
				string jsonString = File.ReadAllText(pathToUserFolder);
				JObject jsonObject = JObject.Parse(jsonString);

				ParseUser userObject = null;
				try {
					ParseUser newUser = ParseObject.Create<ParseUser> ();
					newUser.Add("userEmail", jsonObject["email"].ToString());
					newUser.Password = localStorage.GetStringSecure("USERINFO_PASS");
					newUser.Username = jsonObject["username"].ToString();
					await newUser.SignUpAsync ();
					userObject = newUser;
				} catch {
					MainDispatch.LogInfo ("User Couldn't Sign Up for Parse. Perhaps the User already exists.");
				}

				try {
					MainDispatch.LogInfo ("Trying to Log User into Parse...");
					await ParseUser.LogInAsync (jsonObject["username"].ToString(), localStorage.GetStringSecure("USERINFO_PASS"));
					MainDispatch.LogInfo ("User Signed into Parse.");

					MainDispatch.LogInfo("Updating 'userEmail' Field...");
					try {
						ParseQuery<ParseUser> query = ParseUser.Query;
						// Matches only a row for this username that has no userEmail, so an
						// already-filled field is never overwritten.
						ParseQuery<ParseUser> sQuery = query.WhereEqualTo("username", jsonObject["username"].ToString()).WhereDoesNotExist("userEmail");
						ParseUser user = await sQuery.FirstAsync();
						user.Add("userEmail", jsonObject["email"].ToString());
						await user.SaveAsync();
						userObject = user;
						MainDispatch.LogInfo("Updated 'userEmail' Field Successfully.");
					}
					catch {
						// Also reached when nothing matches, because FirstAsync throws on an empty
						// result, and likewise on any other failure.
						MainDispatch.LogInfo("'userEmail' Field is already up to date.");
					}

				} catch (Exception) {
					MainDispatch.LogInfo ("User could log into Brightway, but not into Parse. Perhaps the Password in Parse is outdated...");
					MainDispatch.LogInfo ("Trying to query and update the Parse User's row...");
					try {
						ParseQuery<ParseUser> query = ParseUser.Query;
						ParseQuery<ParseUser> sQuery = query.WhereEqualTo ("username", jsonObject["username"].ToString());
						ParseUser user = await sQuery.FirstAsync ();
						// The email is added only when the field is absent, so an existing value
						// is kept before the SaveAsync call.
						if (!user.ContainsKey("userEmail"))
							user.Add("userEmail", jsonObject["email"].ToString());
						await user.SaveAsync ();
						userObject = user;

						var webAddr = "https://api.parse.com/1/users/" + user.ObjectId;
						var httpRequest = (HttpWebRequest)WebRequest.Create (webAddr);
						httpRequest.ContentType = "application/json";
						httpRequest.Method = "PUT";
						httpRequest.Headers ["X-Parse-Application-Id"] = "YOUR_PARSE_APPLICATION_ID";
						httpRequest.Headers ["X-Parse-REST-API-Key"] = "YOUR_PARSE_REST_API_KEY";
						httpRequest.Headers ["X-Parse-Master-Key"] = "YOUR_PARSE_MASTER_KEY";

						// Sends compact JSON with the keys userEmail and password, so the row gets
						// the current email and the password from secure storage in one PUT.
						var data = Encoding.GetEncoding("UTF-8").GetBytes(new JObject { ["userEmail"] = jsonObject["email"].ToString(), ["password"] = localStorage.GetStringSecure("USERINFO_PASS") }.ToString(Newtonsoft.Json.Formatting.None));
						var stream = await httpRequest.GetRequestStreamAsync();
						stream.Write(data, 0, data.Length);
						stream.Close();

						var httpResponse = await httpRequest.GetResponseAsync();
						using (var streamReader = new StreamReader(httpResponse.GetResponseStream())) { }
						MainDispatch.LogInfo("Parse User row Updated Successfully.");

					} catch (Exception ex) {
						MainDispatch.LogInfo ("Failed to Update Parse User row. Exception: " + ex.ToString ());
					}
				}

				ParseInstallation pi = ParseInstallation.CurrentInstallation;
				// An installation is created only when none is current. It starts with enabled set
				// to false and an owner taken from userObject, which one of the branches above
				// set.
				if (pi == null) {
					pi = ParseObject.Create<ParseInstallation> ();
					pi.Add ("enabled", false);
					pi.Add("owner", userObject.ObjectId);
					await pi.SaveAsync ();
					MainDispatch.LogInfo ("Saved Parse Installation.");
				}

				// Login is recorded as 1 under _LEGACY_LOGGED_IN_ and push subscription starts
				// whether or not the Parse steps succeeded, since every Parse failure above is
				// caught.
				DependencyService.Get<ILocalStorage>().SaveInt(1, "_LEGACY_LOGGED_IN_");
				DependencyService.Get<IPushNotifications>().Subscribe();
				MainDispatch.LogInfo ("All Login Actions Completed. Opening app for User...");
				// Success is called directly, because this lambda already runs on the main thread.
				loadingIndicator.Success ();
			});
		}
	}
}
