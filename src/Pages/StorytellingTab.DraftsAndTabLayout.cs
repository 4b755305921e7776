/*
 * Fills the post editor from outside text and keeps a draft of the post's text, image and date in
 * three files in the document folder. When the text is an idea, PrePopulateData strips placeholder
 * markers and selects the part to fill in. It writes the result through UpdateAutosave before the
 * editor shows it, so the draft matches the editor. LoadAutosave reads the draft files back, and
 * DeleteAutosave removes them. The account tab buttons are placed either in the main layout or in
 * the inactive scroll layout. Their avatar images are downloaded off the main thread, with network
 * logos as a fallback, and their active states are written to a preferences file. Edit mode skips
 * the draft files and uses its own preferences file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using RestSharp;
using XLabs.Enums;
using Xamarin.Forms;

using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Enums;
using BeldaTra.Interfaces;
using BeldaTra.Utils;
using SwipeDirection = BeldaTra.Enums.SwipeDirection;


namespace BeldaTra.Pages
{
	public partial class StorytellingTab : PerformantContentPage
	{
		/// <summary>
		/// Handles the image first. When no image is passed but one is already shown, the shown
		/// image is removed so the filled-in post carries no image from before. The text and date
		/// are then handled by the private overload.
		/// </summary>
		public void PrePopulateData(string message, StreamImageSource image, IModalLoadingIndicator loading, bool isIdea, DateTime date = default(DateTime))
		{
			if (image != null)
			{
				AddImageToPost(image, false);
			}
			else if (addedImage.Source != null)
			{
				RemoveAddedImage(this, new EventArgs());
			}

			PrePopulateData(message, loading, isIdea, date);
		}

		private void PrePopulateData(string message, IModalLoadingIndicator loading, bool isIdea, DateTime date = default(DateTime))
		{
			isPrepopulatingPost = true;
			CreatePostBackup(message, date);

			// cache is the text that ends up in both the editor and the draft file. It stays the
			// original message unless an idea branch strips markers from it.
			string cache = message;

			// Every recognised idea pattern sets the text and selection and then returns. So the
			// date and panel-layout steps below run only for non-ideas, for ideas with no
			// recognised markers, or after a parse exception.
			if (isIdea)
			{
				try
				{
					// Double angle markers: both markers are removed everywhere, and the selection
					// starts where the first "<<" was. SelectText takes the start and end index.
					// Example: "Try <<name>> now" gives "Try name now", with loc 4 and end 8
					// (index of ">>" 10 minus the 2 chars of "<<").
					if (message.Contains("<<") && message.Contains(">>"))
					{
						int loc = 0;
						int select = 0;

						string val = message;
						val = val.Replace("<<", string.Empty);
						val = val.Replace(">>", string.Empty);
						loc = message.IndexOf("<<");
						// The end is measured in the original text, so it is only right when
						// "<<" comes right before the first ">>" with no other marker between
						// them.
						select = message.IndexOf(">>") - 2;
						cache = val;

						// The loading indicator is ended before the editor text is set, on every
						// idea path that returns.
						if (loading != null) loading.End();

						UpdateAutosave(cache, false, null, false);
						CreatePostBackup(cache, date);

						masterTextEditor.Text = cache;

						// Keeps the selection end from running past the stripped text.
						if (select > cache.Length)
						{
							select = cache.Length;
						}

						masterTextEditor.SelectText(loc, select);
						return;
					}
					else if (message.Contains("_") && message.Contains(":"))
					{
						// Underscore blanks with a bracketed value: the text between the first '_'
						// and the last '_' is replaced by the bracket content. The bracket content
						// is taken up to its colon, provided the first ':' after the first '['
						// lies inside the brackets.
						if (message.Contains("[") && message.Contains("]"))
						{
							int loc = message.IndexOf('_');
							int select = message.IndexOf(':');

							// The selection end starts at the first ':' and is shifted by the
							// distance from the last '_' to that colon.
							int interval = select - message.LastIndexOf('_');
							select += interval;

							// The text from the first '[' onward is joined to the text before the
							// last ']'. With '[' dropped and everything from the first ':' cut
							// off, only the bracket text before the colon is left.
							string removed = string.Format("{0}{1}", message.Remove(0, message.IndexOf('[')), message.Remove(message.LastIndexOf(']')));
							removed = removed.Replace("[", string.Empty);
							removed = removed.Remove(removed.IndexOf(":"));
							// The result is the text before the first '_', then the bracket value,
							// then everything after the last '_'.
							cache = string.Format("{0}{1}{2}", message.Split('_')[0], removed, message.Remove(0, message.LastIndexOf('_') + 1));

							int selectAmount = 0;

							// Walks on from the shifted end and counts each ']' and digit it
							// passes. The walk stops at the second space, and the count widens the
							// selection end.
							bool seenOnce = false;
							for (int i = select; i < message.Length; i++)
							{
								if (message[i] == ' ')
								{
									if (seenOnce)
									{
										break;
									}
									else
									{
										seenOnce = true;
									}
								}
								else if (message[i] == ']' || message[i] == '0' || message[i] == '1' || message[i] == '2' || message[i] == '3' || message[i] == '4' || message[i] == '5' || message[i] == '6' || message[i] == '7' || message[i] == '8' || message[i] == '9')
								{
									selectAmount += 1;
								}
							}

							if (loading != null) loading.End();

							UpdateAutosave(cache, false, null, false);
							CreatePostBackup(cache, date);

							masterTextEditor.Text = cache;
							masterTextEditor.SelectText(loc, select + selectAmount);
							return;
						}
						else
						{
							// Underscore blanks without brackets: the message is shown as is. The
							// selection runs from the first '_' to the first non-underscore char
							// after it (SelectText takes the start and end index).
							int loc = message.IndexOf('_');
							int select = loc;

							// Example: "Add ___ here" has its first '_' at 4 and its first other
							// char at 7, so SelectText(4, 7) covers the three underscores. If the
							// underscores run to the end of the text, select stays equal to loc.
							for (int i = loc; i < message.Length; i++)
							{
								if (message[i] != '_')
								{
									select = i;
									break;
								}
							}

							if (loading != null) loading.End();

							// In this branch cache is still the unchanged message, so the draft
							// and the editor hold the same text.
							UpdateAutosave(cache, false, null, false);
							CreatePostBackup(cache, date);

							masterTextEditor.Text = message;

							masterTextEditor.SelectText(loc, select);
							return;
						}
					}
					else if (message.Contains("[") && message.Contains("]") && message.Contains(":"))
					{
						// The selection starts at the '[' index. That is also where the kept
						// bracket text begins, because everything before it is copied unchanged.
						int loc = message.IndexOf('[');
						int select = message.IndexOf(':');

						// The end starts at the first ':' and is shifted by the distance from the
						// last ']' to that colon, which moves it back toward the bracket.
						int interval = select - message.LastIndexOf(']');
						select += interval;

						string removed = string.Format("{0}{1}", message.Remove(0, message.IndexOf('[')), message.Remove(message.LastIndexOf(']')));
						removed = removed.Replace("[", string.Empty);
						removed = removed.Remove(removed.IndexOf(":"));
						// The result is the text before the first '[', then the bracket value,
						// then everything after the last ']'.
						cache = string.Format("{0}{1}{2}", message.Split('[')[0], removed, message.Remove(0, message.LastIndexOf(']') + 1));

						int selectAmount = 0;

						// Like the underscore branch, but the count of ']' and digits stops at the
						// first space rather than the second.
						for (int i = select; i < message.Length; i++)
						{
							if (message[i] == ' ')
							{
								break;
							}
							else if (message[i] == ']' || message[i] == '0' || message[i] == '1' || message[i] == '2' || message[i] == '3' || message[i] == '4' || message[i] == '5' || message[i] == '6' || message[i] == '7' || message[i] == '8' || message[i] == '9')
							{
								selectAmount += 1;
							}
						}

						if (loading != null) loading.End();

						UpdateAutosave(cache, false, null, false);
						CreatePostBackup(cache, date);

						masterTextEditor.Text = cache;
						masterTextEditor.SelectText(loc, select + selectAmount);
						return;
					}
				}
				catch (Exception ex)
				{
					MainDispatch.LogError("Failed to parse autoselect parts of idea: " + ex);
					UpdateAutosave(cache, false, null, false);
					CreatePostBackup(cache, date);
					masterTextEditor.Text = cache;
				}
			}
				
			UpdateAutosave(cache, false, null, false);
			CreatePostBackup(cache, date);
			masterTextEditor.Text = cache;

			// default(DateTime) stands for no date given. Only a real date also updates
			// calendarLabel; otherwise the picker is reset to now and the label is left as it is.
			if (date != default(DateTime))
			{
				datePicker.Date = date;
				calendarLabel.Text = FormattedDateString(date);
			}
			else
			{
				datePicker.Date = DateTime.Now;
			}

			if (loading != null) loading.End();

			upcomingPostsText.IsActive = false;

			// Places the upcoming-posts panel relative to the bottom of the screen. The bar and
			// its text sit 320 above the bottom at a height of 44, the list sits 278 above it at
			// 159, and the background starts 260 above it. With a height of 800, the bar is at y
			// 480, the list at 522 and the background at 540.
			Device.BeginInvokeOnMainThread(() => {
				AbsoluteLayout.SetLayoutBounds(upcomingPostsList, new Rectangle(0, Display.Size.Height - 278, Display.Size.Width, 159));
				AbsoluteLayout.SetLayoutBounds(upcomingPostsBackground, new Rectangle(0, Display.Size.Height - 260, Display.Size.Width, Display.Size.Height));
				AbsoluteLayout.SetLayoutBounds(upcomingPostsBar, new Rectangle(0, Display.Size.Height - 320, Display.Size.Width, 44));
				AbsoluteLayout.SetLayoutBounds(upcomingPostsText, new Rectangle(0, Display.Size.Height - 320, Display.Size.Width, 44));
			});
		}


		private void CreatePostBackup(string message, DateTime date)
		{
		}

		private void TryLoadFromPostBackup()
		{
		}

		/// <summary>
		/// Writes one line per tab button, its username and 1 or 0 for active, for example
		/// "name:1". WriteAllLines replaces the whole file, and edit mode keeps its states in a
		/// separate file.
		/// </summary>
		private void SaveTabStates()
		{
			List<string> preferences = new List<string>();

			foreach (TabImageButton btn in gestureButtons)
			{
				String saveItem = String.Format("{0}:{1}", btn.Account.Username, System.Convert.ToInt32(btn.IsActive));
				preferences.Add(saveItem);
			}

			string pathToDoc = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder();

			if (!this.isEditMode)
			{
				File.WriteAllLines(pathToDoc + "/social_tab_prefs.txt", preferences.ToArray());
			}
			else
			{
				File.WriteAllLines(pathToDoc + "/social_tab_prefs_edit.txt", preferences.ToArray());
			}
		}

		/// <summary>
		/// Buttons that came from the scroll view move between layouts by state: active ones go
		/// into the main layout at their ProperRectangle, and inactive ones into the inactive
		/// scroll layout when it exists. All other buttons only get their bounds reset. Any
		/// exception is logged and swallowed, so the layout can be left partly updated.
		/// </summary>
		public void ApplyProperTabRectangles()
		{
			try
			{
				for (int i = 0; i < gestureButtons.Count; i++)
				{
					if (fromScrollViewButtons.Contains(gestureButtons[i]))
					{
						if (gestureButtons[i].IsActive)
						{
							if (inactiveScrollLayout != null)
							{
								inactiveScrollLayout.Children.Remove(gestureButtons[i]);
							}
							layout.Children.Add(gestureButtons[i], gestureButtons[i].ProperRectangle);
							gestureButtons[i].Text = gestureButtons[i].Account.Username;
							gestureButtons[i].TextColor = Color.White;
						}
						else
						{
							// Removing a button that is not a child leaves the collection
							// unchanged, so this line is harmless for buttons already out of the
							// main layout.
							layout.Children.Remove(gestureButtons[i]);
							if (inactiveScrollLayout != null)
							{
								inactiveScrollLayout.Children.Add(gestureButtons[i], gestureButtons[i].ProperRectangle);
								gestureButtons[i].Text = gestureButtons[i].Account.Username;
								gestureButtons[i].TextColor = Color.White;
							}
						}
					}
					else
					{
						AbsoluteLayout.SetLayoutBounds(gestureButtons[i], gestureButtons[i].ProperRectangle);
						gestureButtons[i].Text = gestureButtons[i].Account.Username;
						gestureButtons[i].TextColor = Color.White;
					}

					// A button hidden at opacity 0 is shown again, unless it belongs to the
					// overflow set that stays hidden.
					if (!overflowActiveButtons.Contains(gestureButtons[i]) && gestureButtons[i].Opacity == 0)
					{
						gestureButtons[i].Opacity = 1;
					}
				}

				// Raising the four views in this order keeps the upcoming-posts panel above the
				// tab buttons, with its text on top. This only happens while no overflow overlay
				// exists.
				if (overflowOverlayBackground == null && upcomingPostsBackground != null && upcomingPostsList != null && upcomingPostsBar != null && upcomingPostsText != null)
				{
					layout.RaiseChild(upcomingPostsBackground);
					layout.RaiseChild(upcomingPostsList);
					layout.RaiseChild(upcomingPostsBar);
					layout.RaiseChild(upcomingPostsText);
				}

				if (layout != null)
				{
					layout.ForceLayout();
				}
			}
			catch (Exception ex)
			{
				MainDispatch.LogError(ex);
			}



		}

		/// <summary>
		/// Only resets bounds; unlike ApplyProperTabRectangles, it never moves buttons between
		/// layouts or changes their text.
		/// </summary>
		public void ApplyProperTabRectanglesToInactive()
		{
			for (int i = 0; i < inactiveButtons.Count; i++)
			{	
				AbsoluteLayout.SetLayoutBounds(inactiveButtons[i], inactiveButtons[i].ProperRectangle);
			}
		}

		public void ApplyProperTabRectanglesToActive()
		{
			for (int i = 0; i < activeButtons.Count; i++)
			{	
				AbsoluteLayout.SetLayoutBounds(activeButtons[i], activeButtons[i].ProperRectangle);
			}
		}

		/// <summary>
		/// Image sizes scale with the screen density divided by 1.5. At width 1080 and density 3,
		/// the master tab image is 1080 × 0.15 × 2 = 324, and the add-image icon is 44 × 2 = 88.
		/// </summary>
		void LoadImages()
		{
			masterTab.Source = ImageSource.FromFile("white_likeable_logo.png");
			addImageButton.Source = ImageSource.FromFile("photo_library_icon.png");
			calendarButton.Source = ImageSource.FromFile("calendar_picker_icon.png");
			calendarButton.Opacity = 0.8f;
			removeAddedImage.Source = ImageSource.FromFile("x_icon.png");

			if (overflowMoreButton != null)
			{
				overflowMoreButton.Source = ImageSource.FromFile("overflow_active_tab_icon.png");
			}

			if (closeOverflowWindowButton != null)
			{
				closeOverflowWindowButton.Source = ImageSource.FromFile("close_circle_button.png");
			}
		
			masterTab.ImageWidthRequest = (int)(Display.Size.Width * .15f * (App.AndroidMainActivity.ScreenDensity / 1.5f));
			masterTab.ImageHeightRequest = (int)(Display.Size.Width * .15f * (App.AndroidMainActivity.ScreenDensity / 1.5f));
			masterTab.Orientation = ImageOrientation.ImageOnTop;

			addImageButton.ImageWidthRequest = (int)(44 * (App.AndroidMainActivity.ScreenDensity / 1.5f));
			addImageButton.ImageHeightRequest = (int)(44 * (App.AndroidMainActivity.ScreenDensity / 1.5f));
			addImageButton.Orientation = ImageOrientation.ImageOnTop;

			removeAddedImage.ImageHeightRequest = (int)(Display.Size.Width * .05f * (App.AndroidMainActivity.ScreenDensity / 1.5f));
			removeAddedImage.ImageWidthRequest = (int)(Display.Size.Width * .05f * (App.AndroidMainActivity.ScreenDensity / 1.5f));

			// Only inactive buttons get an image here, and both inactive branches do the same
			// work. Without an avatar URL a network logo is used; with one, a download is started.
			// Active buttons keep their current source but still get the size, orientation and
			// colour set below.
			for (int i = 0; i < gestureButtons.Count; i++)
			{
				if (!gestureButtons[i].IsActive && !gestureButtons[i].IsInMorePanel)
				{
					if (string.IsNullOrEmpty(gestureButtons[i].Account.AvatarUrl))
					{
						// A button with no source yet is getting its first image, so it pops in:
						// it scales from 0.5 to 1 and fades from 0 to 1 over 250 ms. A network
						// that matches none of the cases keeps its empty source.
						bool anim = gestureButtons[i].Source == null;
						if (gestureButtons[i].Account.Network == SocialNetwork.Facebook_page || gestureButtons[i].Account.Network == SocialNetwork.Facebook_profile)
						{
							gestureButtons[i].Source = ImageSource.FromFile("fb_logo.png");
						}
						else if (gestureButtons[i].Account.Network == SocialNetwork.LinkedIn_page || gestureButtons[i].Account.Network == SocialNetwork.Unknown || gestureButtons[i].Account.Network == SocialNetwork.LinkedIn_company)
						{
							gestureButtons[i].Source = ImageSource.FromFile("linkedin_logo.png");

						}
						else if (gestureButtons[i].Account.Network == SocialNetwork.Twitter)
						{
							gestureButtons[i].Source = ImageSource.FromFile("twitter_logo.png");
						}

						if (anim)
						{
							gestureButtons[i].BackgroundColor = gestureButtons[i].Account.Network.SocialNetworkColor();
							gestureButtons[i].Scale = 0.5;
							gestureButtons[i].Opacity = 0;
							gestureButtons[i].ScaleTo(1, 250, Easing.BounceOut);
							gestureButtons[i].FadeTo(1, 250, Easing.CubicIn);
						}
					}
					else
					{
						TrySetAvatarImage(gestureButtons[i], gestureButtons[i].Account.AvatarUrl);
					}
				}
				else if (!gestureButtons[i].IsActive && gestureButtons[i].IsInMorePanel)
				{
					if (string.IsNullOrEmpty(gestureButtons[i].Account.AvatarUrl))
					{
						bool anim = gestureButtons[i].Source == null;

						if (gestureButtons[i].Account.Network == SocialNetwork.Facebook_page || gestureButtons[i].Account.Network == SocialNetwork.Facebook_profile)
						{
							gestureButtons[i].Source = ImageSource.FromFile("fb_logo.png");
						}
						else if (gestureButtons[i].Account.Network == SocialNetwork.LinkedIn_page || gestureButtons[i].Account.Network == SocialNetwork.Unknown || gestureButtons[i].Account.Network == SocialNetwork.LinkedIn_company)
						{
							gestureButtons[i].Source = ImageSource.FromFile("linkedin_logo.png");
						}
						else if (gestureButtons[i].Account.Network == SocialNetwork.Twitter)
						{
							gestureButtons[i].Source = ImageSource.FromFile("twitter_logo.png");
						}

						if (anim)
						{
							gestureButtons[i].BackgroundColor = gestureButtons[i].Account.Network.SocialNetworkColor();
							gestureButtons[i].Scale = 0.5;
							gestureButtons[i].Opacity = 0;
							gestureButtons[i].ScaleTo(1, 250, Easing.BounceOut);
							gestureButtons[i].FadeTo(1, 250, Easing.CubicIn);
						}
					}
					else
					{
						TrySetAvatarImage(gestureButtons[i], gestureButtons[i].Account.AvatarUrl);
					}
				}

				gestureButtons[i].ImageWidthRequest = Convert.ToInt32(Display.Size.Width * .15f * (App.AndroidMainActivity.ScreenDensity / 1.5f));
				gestureButtons[i].ImageHeightRequest = Convert.ToInt32(Display.Size.Width * .15f * (App.AndroidMainActivity.ScreenDensity / 1.5f));
				gestureButtons[i].Orientation = ImageOrientation.ImageToLeft;

				// The network colour is set on every button each pass, whatever happened in the
				// image step above.
				gestureButtons[i].BackgroundColor = gestureButtons[i].Account.Network.SocialNetworkColor();
			}
		}

		/// <summary>
		/// Downloads the avatar on a new thread, and that thread's start is itself posted to the
		/// main thread. Every change to the button is posted back to the main thread. An empty or
		/// failed download falls back to the network logo with the same pop-in animation.
		/// </summary>
		void TrySetAvatarImage(TabImageButton btn, string url)
		{
			Thread img_thread = new Thread(() => {
				try
				{
					using (var wc = new System.Net.WebClient())
					{
						var bytes = wc.DownloadData(url);

						if (bytes != null && bytes.Length > 0)
						{
							// The lambda builds a new MemoryStream over the same bytes each time
							// the image source is read.
							StreamImageSource imgSrc = (StreamImageSource)ImageSource.FromStream(() => new MemoryStream(bytes));

							Device.BeginInvokeOnMainThread(() => {

								bool anim = btn.Source == null;
								btn.Source = imgSrc;

								if (anim)
								{
									btn.Scale = 0.5;
									btn.Opacity = 0;
									btn.ScaleTo(1, 250, Easing.BounceOut);
									btn.FadeTo(1, 250, Easing.CubicIn);
								}
							});
						}
						else
						{
							Device.BeginInvokeOnMainThread(() => {

								bool anim = btn.Source == null;
								if (btn.Account.Network == SocialNetwork.Facebook_page || btn.Account.Network == SocialNetwork.Facebook_profile)
								{
									btn.Source = ImageSource.FromFile("fb_logo.png");
								}
								else if (btn.Account.Network == SocialNetwork.LinkedIn_page || btn.Account.Network == SocialNetwork.Unknown || btn.Account.Network == SocialNetwork.LinkedIn_company)
								{
									btn.Source = ImageSource.FromFile("linkedin_logo.png");
								}
								else if (btn.Account.Network == SocialNetwork.Twitter)
								{
									btn.Source = ImageSource.FromFile("twitter_logo.png");
								}

								if (anim)
								{
									btn.BackgroundColor = btn.Account.Network.SocialNetworkColor();
									btn.Scale = 0.5;
									btn.Opacity = 0;
									btn.ScaleTo(1, 250, Easing.BounceOut);
									btn.FadeTo(1, 250, Easing.CubicIn);
								}
							});
						}
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError(e);
					Device.BeginInvokeOnMainThread(() => {

						bool anim = btn.Source == null;
						if (btn.Account.Network == SocialNetwork.Facebook_page || btn.Account.Network == SocialNetwork.Facebook_profile)
						{
							btn.Source = ImageSource.FromFile("fb_logo.png");
						}
						else if (btn.Account.Network == SocialNetwork.LinkedIn_page || btn.Account.Network == SocialNetwork.Unknown || btn.Account.Network == SocialNetwork.LinkedIn_company)
						{
							btn.Source = ImageSource.FromFile("linkedin_logo.png");
						}
						else if (btn.Account.Network == SocialNetwork.Twitter)
						{
							btn.Source = ImageSource.FromFile("twitter_logo.png");
						}

						btn.BackgroundColor = btn.Account.Network.SocialNetworkColor();

						if (anim)
						{
							btn.Scale = 0.5;
							btn.Opacity = 0;
							btn.ScaleTo(1, 250, Easing.BounceOut);
							btn.FadeTo(1, 250, Easing.CubicIn);
						}
					});
				}
			});

			// Because the start is posted, this method returns before the download has begun.
			Device.BeginInvokeOnMainThread(() => {
				img_thread.Start();
			});

		}

		/// <summary>
		/// The upcoming-posts text swipes down, and the master tab and every account button swipe
		/// right.
		/// </summary>
		void SetGestureButtonDirections()
		{
			upcomingPostsText.AllowedDirection = SwipeDirection.Down;
			masterTab.AllowedDirection = SwipeDirection.Right;
			for (int i = 0; i < gestureButtons.Count; i++)
			{
				gestureButtons[i].AllowedDirection = SwipeDirection.Right;
			}
		}

		protected override void OnDisappearing()
		{
			try
			{
			}
			catch { }

			base.OnDisappearing();
		}
	


		/// <summary>
		/// Does nothing in edit mode. When the one-time flag key is still false, it sets the flag
		/// and deletes the three draft files instead of loading them. Otherwise it restores the
		/// saved text, image and date.
		/// </summary>
		void LoadAutosave()
		{
			ILocalStorage saver = Xamarin.Forms.DependencyService.Get<ILocalStorage>();

			if (!isEditMode)
			{
				string imgpath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress.jpg";
				string textpath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress.txt";
				string datepath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress_date.txt";

				if (!saver.GetBoolForKey("HAS_LAUCHED_2.0_AUTOSAVE"))
				{
					saver.SaveBool(true, "HAS_LAUCHED_2.0_AUTOSAVE");

					if (File.Exists(textpath))
					{
						File.Delete(textpath);
					}
					if (File.Exists(imgpath))
					{
						File.Delete(imgpath);
					}
					if (File.Exists(datepath))
					{
						File.Delete(datepath);
					}   

					TryLoadFromPostBackup();
				}
				else
				{
					MainDispatch.LogInfo("Loading Post Autosave...");

					if (File.Exists(textpath))
					{
						masterTextEditor.Text = File.ReadAllText(textpath);
					}

					if (File.Exists(imgpath))
					{
						try
						{
							// The stream lambda reads the image file when the source is loaded,
							// not here. A failure while adding the image is ignored.
							StreamImageSource src = (StreamImageSource)StreamImageSource.FromStream(() => { return new MemoryStream(File.ReadAllBytes(imgpath)); });
							AddImageToPost(src, false);
						}
						catch
						{}
					}

					if (File.Exists(datepath))
					{
						string datestring = File.ReadAllText(datepath);

						// Convert.ToDateTime parses with the current culture, which matches the
						// "F" string that UpdateAutosave writes under that same culture.
						DateTime date = Convert.ToDateTime(datestring);

						// A saved date that is not in the future is ignored, so the picker keeps
						// its current value.
						if (date > DateTime.Now)
						{
							datePicker.Date = date;
							timePicker.Time = date.TimeOfDay;
							calendarLabel.Text = FormattedDateString(datePicker.Date + timePicker.Time);
						}
					}

					TryLoadFromPostBackup();
				}
			}
		}

		/// <summary>
		/// Unlike UpdateAutosave, this has no edit-mode check and removes the draft files in either
		/// mode.
		/// </summary>
		void DeleteAutosave()
		{
			string imgpath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress.jpg";
			string textpath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress.txt";
			string datepath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress_date.txt";

			if (File.Exists(textpath))
			{
				File.Delete(textpath);
			}
			if (File.Exists(imgpath))
			{
				File.Delete(imgpath);
			}
			if (File.Exists(datepath))
			{
				File.Delete(datepath);
			}

			// Resets the picker to the current local date, as the other paths do.
			datePicker.Date = DateTime.Now;

			MainDispatch.LogInfo("Deleted Post Autosave");


			DeletePostBackup();
		}

		void DeletePostBackup()
		{
		}

		/// <summary>
		/// Updates the draft files outside edit mode. A null image leaves any saved image in place,
		/// and the date file is written only when date is true.
		/// </summary>
		void UpdateAutosave(string message, bool date, byte[] img = null, bool force = false)
		{
			if (isEditMode) return;

			string imgpath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress.jpg";
			string textpath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress.txt";
			string datepath = Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/_postprogress_date.txt";

			if (img != null)
			{
				File.WriteAllBytes(imgpath, img);
			}

			if (date)
			{
				// "F" is the full date and time pattern that LoadAutosave parses back; the picked
				// time of day is saved with the date.
				File.WriteAllText(datepath, (datePicker.Date + timePicker.Time).ToString("F"));
			}

			// Empty text is handled by force. Without force, the saved text is cleared only when
			// it is exactly one character, so deleting the last character clears the draft. For
			// example, a saved "a" is cleared, while a saved "Hello" is kept. With force, the text
			// file is always overwritten.
			if (!string.IsNullOrEmpty(message))
			{
				File.WriteAllText(textpath, message);
			}
			else if (!force)
			{
				if (File.Exists(textpath))
				{
					string fileContents = File.ReadAllText(textpath);

					if (!string.IsNullOrEmpty(fileContents) && fileContents.Length == 1)
					{
						File.WriteAllText(textpath, message);
					}
				}
			}
			else
			{
				MainDispatch.LogInfo("Autosave created. Clause: 2");
				File.WriteAllText(textpath, message);
				CreatePostBackup(message, default(DateTime));
			}

			MainDispatch.LogInfo("Created Post Autosave. Message: " + message);
		}
	}
}
