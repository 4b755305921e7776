/*
 * Shows a three-step onboarding checklist whose Continue button only proceeds once every step is
 * done. CreateInterface builds all widgets invisible, then a two-second timer runs DoTransition1,
 * which slides the header up and fades the rows in; ApplyRealValues then fixes the final positions
 * and opacities. Progress lives in three fields. The public methods set them, and
 * Step2ButtonClicked also sets the hub flag; the step 1 and step 3 pages are handed this page.
 * OnAppearing reads the fields on each appearance, recolors finished steps, and unlocks Continue.
 * Continue clears the NEW_ACCOUNT storage flag and asks a platform service to reload the main
 * page.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
	public class NewUserWizardPage : PerformantContentPage
	{
		AbsoluteLayout layout;
		Label header;
		Button step1;
		Button step2;
		Button step3;
		Label step1Label;
		Label step2Label;
		Label step3Label;
		Button step1Button;
		Button step2Button;
		Button step3Button;
		Button continueButton;

		/// <summary>
		/// Progress state is read only in OnAppearing, so changes show up the next time this page
		/// appears.
		/// </summary>
		int accountCount = 0;
		bool hubSiteEnabled = false;
		bool postedContent = false;
		/// <summary>
		/// Set only in OnAppearing when all three steps are done, and never cleared;
		/// ContinueButtonClicked checks it.
		/// </summary>
		bool canContinue = false;

		public NewUserWizardPage()
		{ 
    		Title = "Welcome to Likeable Hub";
		}

		public void SetUpHubsite()
		{
			hubSiteEnabled = true;
		}

		public void AddSocialAccount()
		{
			accountCount++;
		}

		/// <summary>
		/// Clamps at zero, so extra removals can't leave a negative count that later additions
		/// would first have to cancel out.
		/// </summary>
		public void RemoveSocialAccount()
		{
			accountCount--;
			if(accountCount < 0)
			{
				accountCount = 0;
			}
		}

		public void PostedContent()
		{
			postedContent = true;
		}


		/// <summary>
		/// Runs each time the page returns from a page pushed by a step button. Recoloring is
		/// one-way: if accountCount drops back to 0, nothing here restores the orange.
		/// </summary>
		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			if(accountCount > 0)
			{
				step1.BackgroundColor = Color.FromHex("18D61B");
				step1Button.BorderColor = Color.FromHex("18D61B");
				step1Label.TextColor = Color.FromHex("18D61B");
			}

			if (hubSiteEnabled)
			{
				step2.BackgroundColor = Color.FromHex("18D61B");
				step2Button.BorderColor = Color.FromHex("18D61B");
				step2Label.TextColor = Color.FromHex("18D61B");
			}

			if (postedContent)
			{
				step3.BackgroundColor = Color.FromHex("18D61B");
				step3Button.BorderColor = Color.FromHex("18D61B");
				step3Label.TextColor = Color.FromHex("18D61B");
			}

			// Reached only when all three steps are complete.
			if (accountCount > 0 && hubSiteEnabled == true && postedContent == true)
			{
				canContinue = true;
				// Animates Continue from its resting 0.6 to full opacity, then sets Opacity to 1
				// explicitly so the final value holds.
				Device.BeginInvokeOnMainThread(async () => { await continueButton.FadeTo(1, 250); continueButton.Opacity = 1; });
			}
		}

		/// <summary>
		/// Rows sit at 0.2, 0.4 and 0.6 of screen height and Continue at 0.75. On a 600-unit-high
		/// display that gives y = 120, 240, 360 and 450. Every widget starts at opacity 0 so
		/// DoTransition1 can fade it in.
		/// </summary>
		protected override void CreateInterface ()
		{
			layout = new AbsoluteLayout();
			layout.BackgroundColor = Color.White;

			header = new Label();
			header.Text = "Welcome to Likeable Hub!\nJust 3 more easy steps and you'll be on your way to Social Media Success!";
			header.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium);
			header.TextColor = Color.Black;
			header.XAlign = TextAlignment.Center;
			header.YAlign = TextAlignment.Center;
			// The header starts at 30% of the height; DoTransition1 and ApplyRealValues later move
			// it to y = 0.
			AbsoluteLayout.SetLayoutBounds (header, new Rectangle (5, (Display.Size.Height * 0.3), Display.Size.Width - 5, Display.Size.Height * 0.2));



			//steps

			step1 = new Button ();
			step1.Text = "1";
			step1.BackgroundColor = Color.FromHex(App.LikeableOrange);
			step1.TextColor = Color.White;
			step1.BorderRadius = 25;
			step1.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Large);
			step1.Opacity = 0;
			// A 50x50 box with BorderRadius 25 draws the step number as a circle.
			AbsoluteLayout.SetLayoutBounds (step1, new Rectangle (10, (Display.Size.Height * 0.2), 50, 50));

			step2 = new Button ();
			step2.Text = "2";
			step2.BackgroundColor = Color.FromHex(App.LikeableOrange);
			step2.TextColor = Color.White;
			step2.BorderRadius = 25;
			step2.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Large);
			step2.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step2, new Rectangle (10, (Display.Size.Height * 0.4), 50, 50));

			step3 = new Button ();
			step3.Text = "3";
			step3.BackgroundColor = Color.FromHex(App.LikeableOrange);
			step3.TextColor = Color.White;
			step3.BorderRadius = 25;
			step3.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Large);
			step3.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step3, new Rectangle (10, (Display.Size.Height * 0.6), 50, 50));

			//labels

			step1Label = new Label ();
			step1Label.Text = "Add Your Social Profiles";
			step1Label.YAlign = TextAlignment.Center;
			step1Label.TextColor = Color.FromHex(App.LikeableOrange);
			step1Label.Font = Font.OfSize ("MuseoSans-300", NamedSize.Medium);
			step1Label.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step1Label, new Rectangle (70, (Display.Size.Height * 0.2), Display.Size.Width * 0.8, 50));

			step2Label = new Label ();
			step2Label.Text = "Create Your Likeable Hub Site";
			step2Label.YAlign = TextAlignment.Center;
			step2Label.TextColor = Color.FromHex(App.LikeableOrange);
			step2Label.Font = Font.OfSize ("MuseoSans-300", NamedSize.Medium);
			step2Label.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step2Label, new Rectangle (70, (Display.Size.Height * 0.4), Display.Size.Width * 0.8, 50));

			step3Label = new Label ();
			step3Label.Text = "Start Sharing!";
			step3Label.YAlign = TextAlignment.Center;
			step3Label.TextColor = Color.FromHex(App.LikeableOrange);
			step3Label.Font = Font.OfSize ("MuseoSans-300", NamedSize.Medium);
			step3Label.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step3Label, new Rectangle (70, (Display.Size.Height * 0.6), Display.Size.Width * 0.8, 50));


			//buttons

			step1Button = new Button ();
			step1Button.Text = "";
			step1Button.BorderWidth = 2;
			step1Button.BorderRadius = 25;
			step1Button.BackgroundColor = Color.Transparent;
			step1Button.BorderColor = Color.FromHex(App.LikeableOrange);
			step1Button.Clicked += Step1ButtonClicked;
			step1Button.Opacity = 0;
			// Each outlined, text-less button starts at the same x as its circle and is 0.7 ×
			// width + 80 wide, so it frames the circle and label as one tappable row.
			AbsoluteLayout.SetLayoutBounds (step1Button, new Rectangle (10, (Display.Size.Height * 0.2), Display.Size.Width * 0.7 + 80, 50));

			step2Button = new Button ();
			step2Button.Text = "";
			step2Button.BorderWidth = 2;
			step2Button.BorderRadius = 25;
			step2Button.BackgroundColor = Color.Transparent;
			step2Button.BorderColor = Color.FromHex(App.LikeableOrange);
			step2Button.Clicked += Step2ButtonClicked;
			step2Button.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step2Button, new Rectangle (10, (Display.Size.Height * 0.4), Display.Size.Width * 0.7 + 80, 50));

			step3Button = new Button ();
			step3Button.Text = "";
			step3Button.BorderWidth = 2;
			step3Button.BorderRadius = 25;
			step3Button.BackgroundColor = Color.Transparent;
			step3Button.BorderColor = Color.FromHex(App.LikeableOrange);
			step3Button.Clicked += Step3ButtonClicked;
			step3Button.Opacity = 0;
			AbsoluteLayout.SetLayoutBounds (step3Button, new Rectangle (10, (Display.Size.Height * 0.6), Display.Size.Width * 0.7 + 80, 50));





			//continue

			continueButton = new Button ();
			continueButton.Text = "Continue";
			continueButton.BorderRadius = 25;
			continueButton.BackgroundColor = Color.FromHex(App.LikeableOrange);
			continueButton.Opacity = 0;
			continueButton.TextColor = Color.White;
			continueButton.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium);
			continueButton.Clicked += ContinueButtonClicked;
			AbsoluteLayout.SetLayoutBounds (continueButton, new Rectangle (10, (Display.Size.Height * 0.75), Display.Size.Width * 0.7 + 80, 50));






			layout.Children.Add (header);
			layout.Children.Add (step1);
			layout.Children.Add (step2);
			layout.Children.Add (step3);
			layout.Children.Add (step1Label);
			layout.Children.Add (step2Label);
			layout.Children.Add (step3Label);
			layout.Children.Add (step1Button);
			layout.Children.Add (step2Button);
			layout.Children.Add (step3Button);
			layout.Children.Add (continueButton);

			Content = layout;

			// Kick off our transition in 2 seconds so UI remains as async
			Device.StartTimer(TimeSpan.FromSeconds(2), () => 
				{
				DoTransition1();
				return false;
			});

		}

		/// <summary>
		/// If not all steps are done, only an alert is shown and the page stays put.
		/// </summary>
		void ContinueButtonClicked (object sender, EventArgs e)
		{
			if (canContinue == true)
			{
				var storage = DependencyService.Get<ILocalStorage>();
				storage.SaveBool(false, "NEW_ACCOUNT");

				var recreateMainPage = DependencyService.Get<IRecreateMainPage>();
				recreateMainPage.ReloadMainPage();
			}
			else
			{
				DisplayAlert("Almost There", "Complete the last few steps to continue.", "OK");
			}
		}


		void DoTransition1()
		{
			// Animations run on the main thread. Within each row, only the last fade is awaited,
			// so a row's three widgets fade together and the rows appear one after another. The
			// fade durations shrink from 450 to 350 to 250 ms.
			Device.BeginInvokeOnMainThread(async () =>
				{
					await header.LayoutTo (new Rectangle (5, 0, Display.Size.Width - 5, Display.Size.Height * 0.2), 350, Easing.SinInOut);
					step1.FadeTo(1, 450, Easing.SinInOut); step1Label.FadeTo(1, 450, Easing.SinInOut); await step1Button.FadeTo(1, 450, Easing.SinInOut);
					// step2Button fades only to 0.5 here; ApplyRealValues later sets it to 1.
					step2.FadeTo(1, 350, Easing.SinInOut); step2Label.FadeTo(1, 350, Easing.SinInOut); await step2Button.FadeTo(0.5, 350, Easing.SinInOut);
					step3.FadeTo(1, 250, Easing.SinInOut); step3Label.FadeTo(1, 250, Easing.SinInOut); await step3Button.FadeTo(1, 250, Easing.SinInOut);
					await continueButton.FadeTo (0.6, 250, Easing.SinInOut);

					// Make our final adjustments now that the animation is complete.
					ApplyRealValues ();
				});
		}

		/// <summary>
		/// Writes the resting bounds and opacities directly, so the layout no longer depends on the
		/// animated state. Continue stays at 0.6 until OnAppearing finds all steps done.
		/// </summary>
		void ApplyRealValues()
		{
			AbsoluteLayout.SetLayoutBounds (header, new Rectangle (5, (0)           , Display.Size.Width - 5, Display.Size.Height * 0.2));
			step1.Opacity = 1;
			step1Label.Opacity = 1;
			step1Button.Opacity = 1;

			step2.Opacity = 1;
			step2Label.Opacity = 1;
			step2Button.Opacity = 1;

			step3.Opacity = 1;
			step3Label.Opacity = 1;
			step3Button.Opacity = 1;

			continueButton.Opacity = 0.6;

		}


		void Step1ButtonClicked(object sender, EventArgs e)
		{
			// Passes this page so the connect page has a reference back to this wizard.
			var connectPage = new ConnectSocialAccounts(this);
			Navigation.PushAsync(connectPage);
		}

		async void Step2ButtonClicked(object sender, EventArgs e)
		{
			// The hub flag is set before navigating, so the step is counted even if the user backs
			// out of the hub page right away.
			var hub = new HubTab(new TabPageManager());
			hub.ClearToolbar();

			hubSiteEnabled = true;

			await Navigation.PushAsync(hub);
			// Runs only after PushAsync completes: the hub page is shown first, then given the URL
			// stored under USERINFO_HUB_URL and refreshed.
			hub.SetWebPageUrl(DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_HUB_URL"));
			hub.RefreshSite();
		}

		void Step3ButtonClicked(object sender, EventArgs e)
		{
			// The ideas page receives this wizard, as the connect page does in step 1.
			var ideas = new IdeasTab(this);
			Navigation.PushAsync(ideas);
		}
	}
}
