/*
 * Handles a Facebook sign-in that matched no account, offering either to link an existing account
 * or to create one from the Facebook user data. CreateInterface builds both view sets, and the Yes
 * and Back handlers swap them in one shared AbsoluteLayout with fades. The No path calls
 * ShowCreateAccountFB, whose result arrives in DidCreateAccount; on success, signup questions are
 * drawn, and Next submits the answers and hands login back to the LoginPage. The Yes path logs in,
 * links the Facebook token, then DoLoginActions signs into Parse, stores login state and signals
 * the loading indicator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

using Xamarin;
using Xamarin.Forms;

using BeldaTra.Core;
using BeldaTra.Controls;
using BeldaTra.Interfaces;
using static BeldaTra.Analytics.Dispatch;

using Newtonsoft.Json.Linq;

using Parse;

namespace BeldaTra.Pages
{
	/// <summary>
	/// Fields such as header, yesButton and the entries are assigned only in CreateInterface, so
	/// every click, focus and result handler below depends on it having run first.
	/// </summary>
	public class UnknownFacebookLogin : PerformantContentPage
	{
		ActivityIndicator creatingSpinner;
		AbsoluteLayout layout;
		/// <summary>
		/// Copied from the Facebook user data in the constructor; it is read only in SubmitLogin,
		/// to link Facebook to the account the user logs into.
		/// </summary>
		String accessToken;
		Button yesButton;
		Label header;
		Button noButton;
		Label header2;

		/// <summary>
		/// Holds entries created for a picker's follow-up option; the list is shared by every
		/// picker question, so choosing a plain option in any picker removes all follow-up entries.
		/// </summary>
		List<View> followUpAddonViews = new List<View>();

		Image emailSkin;
		Image passwordSkin;

		LoginEntry emailEntry;
		LoginEntry passwordEntry;

		Button backButton;
		Button continueButton;

		Label creatinglabel;

		/// <summary>
		/// Assigned only inside SubmitLogin's queued main-thread action; End and Success are called
		/// on it later, so those calls assume a login was submitted.
		/// </summary>
		IModalLoadingIndicator loadingIndicator;

		BeldaTra.Facebook.FBUserData userData;

		LoginPage loginPage;

		ToolbarItem cancelToolbarItem;

		/// <summary>
		/// This instance's CreatedAccount event is subscribed once in the constructor, so every
		/// CreateAccount call on it reports to DidCreateAccount; other methods create their own API
		/// objects with their own handlers.
		/// </summary>
		Core.API api;

		public UnknownFacebookLogin (LoginPage login, BeldaTra.Facebook.FBUserData uData)
		{
			api = new Core.API ();

			userData = uData;
			accessToken = uData.AccessToken;

			layout = new AbsoluteLayout ();

			Image background = new Image {
				Aspect = Aspect.AspectFill,
				Source = ImageSource.FromFile ("geo_background.png")
			};

            // The background spans the full display width and the display height minus 64.
            AbsoluteLayout.SetLayoutBounds(background,
                new Rectangle(0,
				              0,
                              Core.Display.Size.Width,
                              Core.Display.Size.Height - 64));

			layout.Children.Add (background);

			loginPage = login;

			// Subscribing here rather than in ShowCreateAccountFB means a Try Again retry reuses
			// this one subscription instead of adding another handler per attempt.
			api.CreatedAccount += DidCreateAccount;
		}

		/// <summary>
		/// Copies each answer into a JObject keyed by dbfield_name and records it as an event, then
		/// closes this page and logs in with the credentials DidCreateAccount stored, so it must
		/// only run after a successful creation.
		/// </summary>
		void SubmitSignupQuestions (Dictionary<String, String> dict)
		{
			JObject obj = new JObject ();

			foreach (var x in dict) {
				obj.Add (x.Key, x.Value);
			}

			API api = new API ();
			api.RecordEvent (obj);
			Device.BeginInvokeOnMainThread (async () => {
				await Navigation.PopModalAsync ();
				loginPage.SubmitLogin (createdUsername, createdPassword, false, true);
            });
		}

		/// <summary>
		/// The handler is attached before GetSignupQuestions is called so the reply cannot be
		/// missed; a null reply skips the questions and logs in directly.
		/// </summary>
		void CreatedValidAccount()
		{
			// Ask Questions
			API api = new API ();
			api.GotSignupQuestions += (obj) => {
				Device.BeginInvokeOnMainThread (async () => {
					if (obj != null) {
						Label createdLabel = new Label {
							Text = "Account Created",
							Font = Font.OfSize ("MuseoSlab-300", NamedSize.Large),
							TextColor = Color.White,
							XAlign = TextAlignment.Center,
							YAlign = TextAlignment.Center,
							Opacity = 0
						};

						AbsoluteLayout.SetLayoutBounds (createdLabel,
							new Rectangle (5, 
								0, 
								Core.Display.Size.Width - 10, 
								Core.Display.Size.Height * 0.2));

						Label introLabel = new Label {
							Text = "To help us better serve you, please answer the following quick questions.",
							Font = Font.OfSize ("MuseoSans-300", NamedSize.Small),
							Opacity = 0,
							TextColor = Color.White,
							XAlign = TextAlignment.Center
						};

						AbsoluteLayout.SetLayoutBounds (introLabel,
							new Rectangle (5, 
								Core.Display.Size.Height * 0.15, 
								Core.Display.Size.Width - 10, 
								Core.Display.Size.Height * 0.2));

						layout.Children.Add (createdLabel);
						layout.Children.Add (introLabel);

						// Vertical slot counter: it advances once at the end of each question,
						// once more after a picker, and once per follow-up of any option. A picker
						// at row 0 with one option holding two follow-ups puts its entries at rows
						// 1 and 2 and leaves row at 4 for the next question.
						int row = 0;
						// Keyed by dbfield_name; Dictionary.Add throws if two questions share the
						// same dbfield_name.
						var responseDictionary = new Dictionary<String, String> ();

						foreach (JToken q in obj ["questions"]) {
							// Draw Question
							Label l = new Label ();
							l.Font = Font.OfSize ("MuseoSans-500", NamedSize.Medium);
							l.TextColor = Color.White;
							l.XAlign = TextAlignment.Center;
							// Every question needs "label" and "type"; a missing property yields a
							// null token, and calling ToString on it throws.
							l.Text = q["label"].ToString ();

							layout.Children.Add (l, new Rectangle (5, 
								Core.Display.Size.Height * 0.30 + Core.Display.Size.Height * 0.1 * row, 
								Core.Display.Size.Width - 10, 
								Core.Display.Size.Height * 0.1));

							if (q["type"].ToString () == "select") {
								// A select answer starts as an empty string, so a picker the user
								// never touches submits "".
								responseDictionary.Add (q["dbfield_name"].ToString (), "");

								// Both are captured by the picker's handler; if several options
								// carry followups, each overwrites these, so only the last such
								// option keeps its follow-ups.
								JObject[] followUps = null;
								String rootFollowUpTitle = null;

								int pickerRow = row;
								Picker p = new Picker ();
								p.Title = "Select One";
								p.BackgroundColor = Color.White;

								layout.Children.Add (p, new Rectangle (20, 
									Core.Display.Size.Height * 0.30 + (44 * row) + 25,
									Core.Display.Size.Width - 40,
									44));

								// Each option label becomes a picker item, and row is bumped once
								// per follow-up to reserve space below the picker.
								foreach (JObject option in q["options"].Values<JObject>()) {
									p.Items.Add (option ["label"].ToString ());
									if (option ["followups"] != null) {
										List<JObject> followUpList = new List<JObject> ();
										foreach (JObject o in option["followups"].Children<JObject>()) {
											followUpList.Add (o);
											row = row + 1;
										}
										followUps = followUpList.ToArray ();
										rootFollowUpTitle = option ["label"].ToString ();
									}
								}

								p.SelectedIndexChanged += (sender, e) => {
									// Matching is case-insensitive, done by lowercasing both the
									// chosen item and the stored option label.
									if (rootFollowUpTitle != null && p.Items [p.SelectedIndex].ToLower () == rootFollowUpTitle.ToLower ()) {
										if (followUps != null && followUps.Length > 0) {
											for (int i = 0; i < followUps.Length; i ++) {
												JObject followUp = followUps [i];

												// The i-th follow-up goes in the rows reserved under
												// the picker; with pickerRow 0, the entries sit at
												// 0.30*H + 44 + 25 and 0.30*H + 88 + 25.
												int y = pickerRow + 1 + i;

												// Only follow-ups of type "entry" get a view; any
												// other type is ignored.
												if (followUp ["type"].ToString () == "entry") {
													Entry entry = new Entry {
														BackgroundColor = Color.White
													};

													followUpAddonViews.Add (entry);

													entry.Placeholder = followUp ["label"].ToString ();
													entry.Text = "";
													AbsoluteLayout.SetLayoutBounds (entry, new Rectangle (20, 
														Core.Display.Size.Height * 0.30 + (44 * y) + 25,
														Core.Display.Size.Width - 40,
														44));

													// The answer is the bare option label until the
													// entry has text; with option "Other" and typed text
													// "Radio" it becomes "Other (Radio)", and clearing
													// the text reverts it to "Other".
													responseDictionary [q["dbfield_name"].ToString ()] = p.Items [p.SelectedIndex];

													entry.TextChanged += (object s, TextChangedEventArgs arg) => {
														if (String.IsNullOrEmpty (entry.Text))
															responseDictionary [q["dbfield_name"].ToString ()] = p.Items [p.SelectedIndex];
														else
															responseDictionary [q["dbfield_name"].ToString ()] = String.Format ("{0} ({1})",
																p.Items [p.SelectedIndex],
																entry.Text);
													};

													layout.Children.Add (entry);
												}
											}
										}
									}
									else {
										// Remove Custom View if needed..
										responseDictionary [q["dbfield_name"].ToString ()] = p.Items [p.SelectedIndex];

										// Each view is removed only if it is still in the layout,
										// then the list is emptied so the next follow-up selection
										// starts fresh.
										foreach (View v in followUpAddonViews) {
											if (layout.Children.Contains (v))
												layout.Children.Remove (v);
										}

										followUpAddonViews.Clear ();
									}
								};

								row = row + 1;
							}
							else if (q["type"].ToString () == "radio") {

								// The default_value is parsed as a boolean and stored as "True" or
								// "False", matching what the switch's Toggled handler writes
								// later.
								responseDictionary.Add (q["dbfield_name"].ToString (), q["default_value"].ToObject<Boolean> ().ToString ());

								l.XAlign = TextAlignment.Start; // Change alignment


								// These bounds were set by Children.Add above; the label is
								// narrowed to 70% width and doubled in height so the switch fits
								// at its right, starting at 0.8 of the width minus 64.
								Rectangle lBounds = AbsoluteLayout.GetLayoutBounds (l);
								AbsoluteLayout.SetLayoutBounds (l,
									new Rectangle (lBounds.X,
										lBounds.Y,
										Core.Display.Size.Width * 0.7, // change layout
										lBounds.Height * 2));

								Switch s = new Switch ();
								s.IsToggled = q ["default_value"].ToObject<Boolean> ();

								AbsoluteLayout.SetLayoutBounds (s,
									new Rectangle (Core.Display.Size.Width * 0.8 - 64,
										lBounds.Y,
										128,
										24));

								s.Toggled += (sender, e) => {
									responseDictionary [q["dbfield_name"].ToString ()] = e.Value.ToString ();
								};

								layout.Children.Add (s);
							}

							row = row + 1;
						} 


						// The spinner fade is not awaited and runs alongside the label fade; both
						// views are removed after the label fade ends. Next is added only once
						// every question is drawn, so answers cannot be submitted earlier.
						creatingSpinner.FadeTo (0, 250);
						await creatinglabel.FadeTo (0, 250);
						layout.Children.Remove (creatinglabel);
						layout.Children.Remove (creatingSpinner);
						createdLabel.FadeTo (1, 250);
						introLabel.FadeTo (1, 250);
						this.ToolbarItems.Add (new ToolbarItem ("Next", null, 
							() => {
								SubmitSignupQuestions (responseDictionary);
							}));
					}
					else {
						// With no question set, the user is logged in straight away with the new
						// credentials.
						Device.BeginInvokeOnMainThread (async () => {
							await Navigation.PopModalAsync ();
							loginPage.SubmitLogin (createdUsername, createdPassword, false, true);
						});
					}
				});
			};
			api.GetSignupQuestions ();
		}

		String createdUsername;
		String createdPassword;

		/// <summary>
		/// An okCode of 1 means success and stores the credentials for the later login; -1 offers a
		/// retry, -2 reports the email as taken, and any other code shows a generic error. Every
		/// failure restores the yes/no prompt.
		/// </summary>
		void DidCreateAccount (int okCode, String username, String password)
		{
			// Take Action
			Device.BeginInvokeOnMainThread (async () => {
				if (okCode == 1) {
					createdUsername = username;
					createdPassword = password;

					CreatedValidAccount ();
				} 
				else {
					// ShowCreateAccountFB removed the Cancel item, so each failure adds a new one
					// back.
					cancelToolbarItem = new ToolbarItem ("Cancel", null, () => {
						Navigation.PopModalAsync ();
					});

					ToolbarItems.Add (cancelToolbarItem);

					Device.BeginInvokeOnMainThread (async () => {
						creatingSpinner.FadeTo (0, 250);
						await this.creatinglabel.FadeTo(0, 250);
						layout.Children.Remove(this.creatinglabel);
						layout.Children.Remove(this.creatingSpinner);
						layout.Children.Add(header);
						layout.Children.Add(noButton);
						layout.Children.Add(yesButton);
						header.FadeTo(1, 250);
						yesButton.FadeTo(1, 250);
						noButton.FadeTo(1, 250);
					});

					if (okCode == -1) {
						// Try Again calls ShowCreateAccountFB again, which fades out the prompt
						// that was just restored and starts another CreateAccount on the shared
						// api.
						bool answer = await DisplayAlert ("Failed to Create Account", "An error occured. Please try again.\n(Error Code: keyboard)", "Try Again", "Cancel");

						if (answer) {
							// Try Again clicked
							ShowCreateAccountFB ();
						}
					}
					else if (okCode == -2) {
						await DisplayAlert ("Failed to Create Account", "The email you entered is already associated with another account.\n(Error Code: sand)", "OK");
					}
					else
						await DisplayAlert ("Failed to Create Account", "Please try again later.\n(Error Code: fan)", "OK");
				}
			});
		}

		/// <summary>
		/// Builds every view once; only the header and the yes/no buttons are added at first, while
		/// the login form starts at opacity 0 and is added by YesButtonClicked. The layout is
		/// wrapped in a ScrollView.
		/// </summary>
		protected override void CreateInterface ()
		{
            cancelToolbarItem = new ToolbarItem("Cancel", null, () => {
                Navigation.PopModalAsync();
            });

            ToolbarItems.Add(cancelToolbarItem);

			header = new Label {
				Text = "Sorry! We can't find an account connected with this Facebook account.\n\nDo you already have a TorriRex account?",
				Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium),
				XAlign = TextAlignment.Center,
				YAlign = TextAlignment.Center,
				TextColor = Color.White
			};

			AbsoluteLayout.SetLayoutBounds (header,
				new Rectangle (10, 
					0, 
					Core.Display.Size.Width - 10, 
					Core.Display.Size.Height * 0.25));

			header2 = new Label {
				Text = "Please login with your TorriRex username and password.",
				Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium),
				XAlign = TextAlignment.Center,
				YAlign = TextAlignment.Center,
				TextColor = Color.White,
				Opacity = 0
			};

			AbsoluteLayout.SetLayoutBounds (header2, 
				new Rectangle (10, 
					0, 
					Core.Display.Size.Width - 10, 
					Core.Display.Size.Height * 0.25));

			yesButton = new Button {
				BorderColor = Color.FromHex (App.LikeableOrange),
				BorderRadius = 10,
				Text = "Yes, I do!",
				Opacity = 0.9,
				Font = Font.OfSize ("MuseoSans-500", 23),
				TextColor = Color.FromHex (App.LikeableOrange),
				BackgroundColor = Color.White
			};

			yesButton.Clicked += YesButtonClicked;

			AbsoluteLayout.SetLayoutBounds (yesButton,
				new Rectangle (Core.Display.Size.Width * 0.2,
					Core.Display.Size.Height * 0.5,
					Core.Display.Size.Width * 0.6,
					Core.Display.Size.Height * 0.125));
			
			noButton = new Button {
				BorderColor = Color.FromHex (App.LikeableOrange),
				BorderRadius = 10,
				Opacity = 0.9,
				Text = "No, not yet.",
				Font = Font.OfSize ("MuseoSans-500", 23),
				TextColor = Color.FromHex (App.LikeableOrange),
				BackgroundColor = Color.White
			};

			noButton.Clicked += NoButtonClicked;

			emailSkin = new Image {
				Source = ImageSource.FromFile ("login_email_skin.png"),
				Aspect = Aspect.AspectFit,
				Opacity = 0
			};

			passwordSkin = new Image {
				Source = ImageSource.FromFile ("login_password_skin.png"),
				Aspect = Aspect.AspectFit,
				Opacity = 0
			};

			emailEntry = new LoginEntry (ReturnKeyType.Next, false) {
				Placeholder = "Username",
				BackgroundColor = Color.FromRgba (0, 0, 0, 0),
				Keyboard = Keyboard.Email,
			};

			emailEntry.Focused += EmailEntryFocused;
			emailEntry.Completed += EmailEntryReturn;

			passwordEntry = new LoginEntry (ReturnKeyType.Done, true) {
				Placeholder = "Password",
				BackgroundColor = Color.FromRgba (0, 0, 0, 0),
				IsPassword = true,
				Keyboard = Keyboard.Text 
			};

			passwordEntry.Focused += PasswordEntryFocused;
			passwordEntry.Completed += PasswordEntryReturn;

			continueButton = new Button { 
				Text = "Continue",
				BorderRadius = 5,
				BorderWidth = 2,
				BorderColor = Color.FromHex (App.LikeableOrange),
				BackgroundColor = Color.FromHex (App.LikeableOrange),
				TextColor = Color.White,
				Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium),
				Opacity = 0
			};

			continueButton.Clicked += ContinueButtonClicked;

			backButton = new Button { 
				Text = "Back",
				BorderRadius = 5,
				BorderWidth = 2,
				BorderColor = Color.White,
				BackgroundColor = Color.Transparent,
				TextColor = Color.White,
				Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium),
				Opacity = 0
			};

			backButton.Clicked += BackButtonClicked;

            // Layout example with W=320: the skins span x=40 to 280 (0.125W to 0.875W), the
            // entries are inset by 0.1W to x=72 with width 208, and Back and Continue split the
            // bottom row at 0.025W and 0.525W, each 0.45W wide.
            AbsoluteLayout.SetLayoutBounds(noButton,
                new Rectangle(Core.Display.Size.Width * 0.2,
                              Core.Display.Size.Height * 0.65,
                              Core.Display.Size.Width * 0.6,
                              Core.Display.Size.Height * 0.125));

            AbsoluteLayout.SetLayoutBounds(emailSkin,
                new Rectangle(Core.Display.Size.Width / 2 - Core.Display.Size.Width * 0.375,
                              Core.Display.Size.Height * 0.30 - Core.Display.Size.Height * 0.10,
                              Core.Display.Size.Width * 0.75,
                              Core.Display.Size.Height * 0.20));

            AbsoluteLayout.SetLayoutBounds(passwordSkin,
                new Rectangle(Core.Display.Size.Width / 2 - Core.Display.Size.Width * 0.375,
                              Core.Display.Size.Height * 0.40 - Core.Display.Size.Height * 0.10,
                              Core.Display.Size.Width * 0.75,
                              Core.Display.Size.Height * 0.20));

            // Each entry's height of 0.075H is centered on the same line as its skin: 0.30H for
            // email and 0.40H for password.
            AbsoluteLayout.SetLayoutBounds(emailEntry,
                new Rectangle(Core.Display.Size.Width / 2 - Core.Display.Size.Width * 0.375 + Core.Display.Size.Width * 0.1,
                              Core.Display.Size.Height * 0.30 - Core.Display.Size.Height * 0.0375,
                              Core.Display.Size.Width * 0.65,
                              Core.Display.Size.Height * 0.075));

            AbsoluteLayout.SetLayoutBounds(passwordEntry,
                new Rectangle(Core.Display.Size.Width / 2 - Core.Display.Size.Width * 0.375 + Core.Display.Size.Width * 0.1,
                              Core.Display.Size.Height * 0.40 - Core.Display.Size.Height * 0.0375,
                              Core.Display.Size.Width * 0.65,
                              Core.Display.Size.Height * 0.075));

            // With H=568, the bottom row's top is 0.85*568 - 0.0375*568 - 10 = 451.5.
            AbsoluteLayout.SetLayoutBounds(continueButton,
                new Rectangle(Core.Display.Size.Width / 2 + Core.Display.Size.Width * 0.025,
                              Core.Display.Size.Height * 0.85 - Core.Display.Size.Height * 0.0375 - 10,
                              Core.Display.Size.Width * 0.45,
                              Core.Display.Size.Height * 0.075));

            AbsoluteLayout.SetLayoutBounds(backButton,
                new Rectangle(Core.Display.Size.Width / 2 - Core.Display.Size.Width * 0.475,
                              Core.Display.Size.Height * 0.85 - Core.Display.Size.Height * 0.0375 - 10,
                              Core.Display.Size.Width * 0.45,
                              Core.Display.Size.Height * 0.075));

            layout.Children.Add(header);
            layout.Children.Add(yesButton);
            layout.Children.Add(noButton);

            Content = new ScrollView
            {
                Content = layout
            };
		}
			
		void ContinueButtonClicked (object sender, EventArgs e)
		{
			SubmitLogin ();
		}

        /// <summary>
        /// With null Facebook data, only an error is logged and the page stays on the prompt.
        /// </summary>
        void NoButtonClicked(object sender, EventArgs e)
        {
            // Continue
            if (userData != null)
            {
                // Good to Go
                ShowCreateAccountFB();
            }
            else
            {
                MainDispatch.LogError("Fb User data is null");
            }
        }

        /// <summary>
        /// Creates a fresh label and spinner on each call, so a retry replaces both fields. The
        /// fade is only queued to the main thread, and CreateAccount starts right away; its result
        /// comes back through DidCreateAccount.
        /// </summary>
        void ShowCreateAccountFB ()
        {
            ToolbarItems.Remove(cancelToolbarItem);

            creatinglabel = new Label
            {
                Text = "Creating Your Account!\nHold tight for a moment...",
                Font = Font.OfSize("MuseoSlab-300", NamedSize.Medium),
                XAlign = TextAlignment.Center,
                YAlign = TextAlignment.Center,
                TextColor = Color.White,
                Opacity = 0
            };

            AbsoluteLayout.SetLayoutBounds(creatinglabel,
                new Rectangle(10,
                              0,
                              Core.Display.Size.Width - 10,
                              Core.Display.Size.Height * 0.25));

            creatingSpinner = new ActivityIndicator
            {
                IsRunning = true,
                Color = Color.White,
                Opacity = 0
            };

            AbsoluteLayout.SetLayoutBounds(creatingSpinner,
                new Rectangle(Core.Display.Size.Width / 2 - 25,
                              Core.Display.Size.Height * 0.4 - 25,
                              50,
                              50));
            
            Device.BeginInvokeOnMainThread(async () =>
            {
                header.FadeTo(0, 250);
                yesButton.FadeTo(0, 250);
                await noButton.FadeTo(0, 250);
                layout.Children.Remove(header);
                layout.Children.Remove(yesButton);
                layout.Children.Remove(noButton);
                layout.Children.Add(creatinglabel);
                layout.Children.Add(creatingSpinner);
                creatinglabel.FadeTo(1, 250);
                creatingSpinner.FadeTo(1, 250);
            });
            
            api.CreateAccount (userData);
        }

		/// <summary>
		/// Reverses YesButtonClicked; the entries are removed without a fade, and because the same
		/// instances are reused, their text is kept if the form is shown again.
		/// </summary>
		void BackButtonClicked (object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread (async () => {
				header2.FadeTo (0, 250);
				emailSkin.FadeTo (0, 250);
				passwordSkin.FadeTo (0, 250);
				continueButton.FadeTo (0, 250);
				await backButton.FadeTo (0, 250);

				layout.Children.Remove (header2);
				layout.Children.Remove (emailSkin);
				layout.Children.Remove (passwordSkin);
				layout.Children.Remove (emailEntry);
				layout.Children.Remove (passwordEntry);
				layout.Children.Remove (continueButton);
				layout.Children.Remove (backButton);

				layout.Children.Add (header);
				layout.Children.Add (yesButton);
				layout.Children.Add (noButton);

				header.FadeTo (1, 250);
				yesButton.FadeTo (1, 250);
				noButton.FadeTo (1, 250);
			});
		}

		/// <summary>
		/// The prompt's three views fade in parallel, and the removal waits only on the last fade,
		/// which has the same 250 ms length as the others.
		/// </summary>
		void YesButtonClicked (object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread (async () => {
				header.FadeTo (0, 250);
				yesButton.FadeTo (0, 250);
				await noButton.FadeTo (0, 250);

				layout.Children.Remove (header);
				layout.Children.Remove (yesButton);
				layout.Children.Remove (noButton);

				layout.Children.Add (header2);
				layout.Children.Add (emailSkin);
				layout.Children.Add (passwordSkin);
				layout.Children.Add (emailEntry);
				layout.Children.Add (passwordEntry);
				layout.Children.Add (continueButton);
				layout.Children.Add (backButton);

				header2.FadeTo (1, 250);
				emailSkin.FadeTo (1, 250);
				passwordSkin.FadeTo (1, 250);
				continueButton.FadeTo (1, 250);
				backButton.FadeTo (1, 250);
			});
		}

		/// <summary>
		/// Return on the password field only dismisses the keyboard; it does not submit, which
		/// needs Continue.
		/// </summary>
		void PasswordEntryReturn (object sender, EventArgs e)
		{
			passwordEntry.Unfocus ();
		}

		/// <summary>
		/// Return on the email field moves focus to the password field.
		/// </summary>
		void EmailEntryReturn (object sender, EventArgs e)
		{
			passwordEntry.Focus ();
		}

		/// <summary>
		/// Both focus handlers reset the two skins to their normal images, clearing any error skins
		/// that SubmitLogin set.
		/// </summary>
		void PasswordEntryFocused (object sender, FocusEventArgs e)
		{
			emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
			passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
		}

		void EmailEntryFocused (object sender, FocusEventArgs e)
		{
			emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
			passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
		}

		/// <summary>
		/// Validates the input, then hides and disables Continue to block a second submit; every
		/// failure branch re-enables it and ends the indicator. Flow: LogInUser, then
		/// LoginCompleted; a code of 1 links Facebook, then ConnectedFacebook; true leads to
		/// DoLoginActions.
		/// </summary>
		void SubmitLogin ()
		{
			// Unfocus all
			emailEntry.Unfocus ();
			passwordEntry.Unfocus ();

			MainDispatch.LogInfo ("Submitting Login...");

			// Check if proper input is there
			if (String.IsNullOrEmpty (emailEntry.Text) || String.IsNullOrEmpty (passwordEntry.Text)) {
				// Invalid input
				emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
				passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");
				// An empty username or password is rejected before any network call, and Continue
				// stays enabled.
				this.DisplayAlert ("Email or Password Invalid", "Please double check what you entered, and try again.\n(Error Code: watermelon)", "OK");
			} else {
				continueButton.Opacity = 0;
				continueButton.IsEnabled = false;

				Device.BeginInvokeOnMainThread(() => {
					loadingIndicator = DependencyService.Get<IModalLoadingIndicator> (DependencyFetchTarget.GlobalInstance);
					this.loadingIndicator.Start (null);
				});

				// A fresh API per submit keeps handlers from piling up on one instance across
				// repeated submits.
				API api = new API ();

				api.LoginCompleted += (code) => {
					MainDispatch.LogInfo ("Likeable Login Completed. Code: " + code);
					switch (code) {
					case 1:
						// Everything Okay
						api.ConnectedFacebook += (ok) => {
							if (ok) {
								MainDispatch.LogInfo ("Starting Login Actions");
								DoLoginActions ();
							}
							else {
								Device.BeginInvokeOnMainThread(() => {
									this.loadingIndicator.End ();
									continueButton.Opacity = 1;
									continueButton.IsEnabled = true;

									emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
									passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");

									MainDispatch.LogError ("Failed to Connect Facebook Account");
									this.DisplayAlert ("Error", "An unknown error occured. Please try again later.\n(Error Code: spinach)", "OK");
								});
							}
						};
						api.ConnectFacebookToAccount (accessToken);
						break;

					case 0:
						Device.BeginInvokeOnMainThread(() => {
							this.loadingIndicator.End ();
							continueButton.Opacity = 1;
							continueButton.IsEnabled = true;

							emailSkin.Source = ImageSource.FromFile ("login_email_skin_error.png");
							passwordSkin.Source = ImageSource.FromFile ("login_password_skin_error.png");

							MainDispatch.LogError ("Invalid Login Attempt. Username or Password is Invalid.");
							this.DisplayAlert ("Email or Password Invalid", "Please double check what you entered, and try again.\n(Error Code: carrot)", "OK");
						});
						break;

					case -1:
						Device.BeginInvokeOnMainThread(() => {
							this.loadingIndicator.End ();
							continueButton.Opacity = 1;
							continueButton.IsEnabled = true;

							emailSkin.Source = ImageSource.FromFile ("login_email_skin.png");
							MainDispatch.LogError ("Invalid Login Attempt. Server error occured.");

							passwordSkin.Source = ImageSource.FromFile ("login_password_skin.png");
							this.DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.\n(Error Code: lettuce)", "OK");
						});
						break;

					// Codes -100, -101 and -110 get specific messages, and any other code gets the
					// generic one.
					default:
						Device.BeginInvokeOnMainThread(() => {
							this.loadingIndicator.End ();
							continueButton.Opacity = 1;
							continueButton.IsEnabled = true;

							if (code == -100)
								this.DisplayAlert ("Incorrect password", "Double check what you entered and try again.", "OK");
							else if (code == -101)
								this.DisplayAlert ("We couldn't find that username in our records", "Please double check what you entered and try again.", "OK");
							else if (code == -110)
								this.DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.", "OK");
							else
								this.DisplayAlert ("An Error Occured", "Failed to log you in. Please check your network settings and try again.\n(Error Code: orange)", "OK");
						});
						break;
					}
				};

				// Do login...
				api.LogInUser (
					emailEntry.Text,
					passwordEntry.Text,
					false
				);
			}
		}

		/// <summary>
		/// Identifies the user for Insights using the stored account data. It then tries a Parse
		/// sign-up and ignores any failure, and after that a Parse login. If the login works, it
		/// fills in a missing userEmail; if it fails, it saves the user's row and pushes email and
		/// password over the REST API. Whatever the Parse outcome, it saves local login state,
		/// subscribes to push and finishes.
		/// </summary>
		void DoLoginActions ()
		{
			Device.BeginInvokeOnMainThread(async () => {
				var user = LegacyUser.GetLegacyUser (); 

				// Identify User
				var traits = new Dictionary<String, String> ();
				// The "name" trait is the text typed into the username entry, not a field of the
				// stored user.
				traits.Add ("name", emailEntry.Text);
				traits.Add ("firstName", user.FirstName);
				traits.Add ("lastName", user.LastName);
				traits.Add ("email", user.Email);
				traits.Add ("phone", user.MobileNumber);
				// createdAt is the device time of this login, written in the "g" short date and
				// time form of the current culture.
				traits.Add ("createdAt", DateTime.Now.ToLocalTime ().ToString ("g"));
				Insights.Identify (user.Id, traits);

				try {
					// Create User

					ParseUser puser = ParseObject.Create<ParseUser> ();
					puser.Add ("userEmail", user.Email);
					puser.Password = user.Password;
					puser.Username = user.Username;

					await puser.SignUpAsync ();
				}
				catch {
					MainDispatch.LogInfo ("User Couldn't Sign Up for Parse. Perhaps the User already exists.");
				}

				try {
					MainDispatch.LogInfo ("Trying to Log User into Parse...");
					await ParseUser.LogInAsync (user.Username, user.Password);
					MainDispatch.LogInfo ("User Signed into Parse.");

					MainDispatch.LogInfo ("Updating 'userEmail' Field...");
					try {
						// Matches only a row with this username and no userEmail; when FirstAsync
						// finds no row it throws, and the catch below treats that as the field
						// already being set.
						var pUser = await ParseUser.Query
							.WhereEqualTo ("username", user.Username)
							.WhereDoesNotExist ("userEmail")
							.FirstAsync ();

						pUser.Add ("userEmail", user.Email);
						await pUser.SaveAsync ();

						MainDispatch.LogInfo ("Updated 'userEmail' Field Successfully.");
					}
					catch {
						MainDispatch.LogInfo ("'userEmail' Field is already up to date.");
					}
				}
				catch (Exception) {
					MainDispatch.LogInfo ("User could log into Likeable, but not into Parse. Perhaps the Password in Parse is outdated...");
					MainDispatch.LogInfo ("Trying to query and update the Parse User's row...");
					try {
						// The user could login to Likeable Servers but could not log into parse
						// They have an outdated password in Parse

						var pUser = await ParseUser.Query
													.WhereEqualTo ("username", user.Username)
													.FirstAsync ();
						// userEmail is added only when the row lacks it, so an existing value is
						// not changed here.
						if (!pUser.ContainsKey ("userEmail"))
							pUser.Add ("userEmail", user.Email);
						await pUser.SaveAsync ();

						// Update the USer in parse, with new metadata such as password and email.
						WebRequest req = WebRequest.Create ("https://api.parse.com/1/users/" + pUser.ObjectId);
						req.ContentType = "application/json";
						req.Method = "PUT";
						req.Headers ["X-Parse-Application-Id"] = "YOUR_PARSE_APPLICATION_ID";
						req.Headers ["X-Parse-REST-API-Key"] = "YOUR_PARSE_REST_API_KEY";
						req.Headers ["X-Parse-Master-Key"] = "YOUR_PARSE_MASTER_KEY";

						// Write User Data
						var body = new JObject ();
						body.Add ("userEmail", user.Email);
						body.Add ("password", user.Password);
						// The body is compact JSON encoded as UTF-8, with only userEmail and
						// password.
						var write = Encoding.GetEncoding ("UTF-8")
												.GetBytes (body.ToString (Newtonsoft.Json.Formatting.None));

						using (Stream stream = await req.GetRequestStreamAsync()) {
							// Might Throw an exception
							stream.Write (write, 0, write.Length);
							stream.Close ();
						}

						WebResponse response = await req.GetResponseAsync ();

						// The response body is opened and disposed unread; reaching the next line
						// means the request raised no exception.
						using (new System.IO.StreamReader (response.GetResponseStream ())) {
						}
						MainDispatch.LogInfo ("Parse User row Updated Successfully.");
					}
					catch (Exception x) {
						MainDispatch.LogInfo ("Failed to Update Parse User row. Exception: " + x.ToString ());
					}
				}

				// Save User State!
				DependencyService.Get<ILocalStorage> (DependencyFetchTarget.GlobalInstance).SaveInt (1, "_LEGACY_LOGGED_IN_");

				// Subcribe
				DependencyService.Get<IPushNotifications> (DependencyFetchTarget.GlobalInstance).Subscribe ();

				// FinishLoginActions is queued to the main thread after the Parse and push steps.
				Device.BeginInvokeOnMainThread(FinishLoginActions);
			});
		}

		/// <summary>
		/// Reports success on the indicator fetched in SubmitLogin, so it relies on that field
		/// being set.
		/// </summary>
		void FinishLoginActions () {
			MainDispatch.LogInfo ("All Login Actions Completed. Opening app for User...");
			loadingIndicator.Success ();
		}
    }
}
