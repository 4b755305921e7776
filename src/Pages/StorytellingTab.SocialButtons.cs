/*
 * Manages the storytelling page's social-account tabs and the message text each tab holds. The
 * editor handler writes text into PlatformMessages: slot 0 is the master message and each tab has
 * its own slot at PlatformMessageIndex. Linked tabs copy the master text, and a tab whose own edit
 * differs from the master becomes unlinked. RenderSocialButtons reads stored account JSON, builds
 * a TabImageButton for each kept account, wires its tap to SocialButtonTapped and lays the buttons
 * out in the absolute layout. SocialButtonTapped moves the highlight to the tapped tab and loads
 * that tab's message into the editor; FormattedDateString turns a scheduled time into a short
 * label relative to now.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using BeldaTra.Utils;
using System.Runtime.CompilerServices;
using System.Timers;
using BeldaTra.Core;
using BeldaTra.Enums;
using BeldaTra.Interfaces;
using BeldaTra.Controls;
namespace BeldaTra.Pages
{
    /*
     *   Main page for the creation of stories that can be posted to any social account,
     *   scheduled, or updated to any other similar service. 
     */
    public partial class StorytellingTab : PerformantContentPage
    {
        /*
         *
         * 
         * Event Handlers
         * 
         * 
         *
        */
        #region EVENT HANDLERS
        void MasterEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            // Null and empty text both count as empty, so the placeholder shows again once all
            // text is deleted.
            if (!String.IsNullOrEmpty(e.NewTextValue))
            {
                // Hide the placeholder
                masterTextPlaceholder.Opacity = 0;
            }
            else
            {
                // Show the placeholder
                masterTextPlaceholder.Opacity = 0.8f;
            }

            // Save text to copies of whatever platform is actively selected
            if (selectedTabButton == null)
            {
                // Master Tab is Selected
                if (PlatformMessages.Count == 0)
                {
                    // The first write creates slot 0, so index 0 always holds the master text;
                    // later edits overwrite it in place.
                    PlatformMessages.Add(e.NewTextValue);
                }
                else
                {
                    PlatformMessages[0] = e.NewTextValue;
                }

                // Make sure all active tabs that are linked also have the same message
                foreach (var button in activeButtons)
                {
                    // Each linked tab gets the master text in its own slot; PlatformMessageIndex
                    // must already be a valid index, or the list indexer throws
                    // ArgumentOutOfRangeException.
                    if (!button.UnlinkedFromMaster)
                    {
                        PlatformMessages[button.PlatformMessageIndex] = e.NewTextValue;
                    }
                }
            }
            else
            {
                // The selected tab's slot is written first so the comparison below sees the new
                // text.
                PlatformMessages[selectedTabButton.PlatformMessageIndex] = e.NewTextValue;
                if (!selectedTabButton.UnlinkedFromMaster)
                {
                    // A linked tab unlinks as soon as its text stops matching slot 0; for example,
                    // master "Hi" and tab edited to "Hi!" unlinks it, and later master edits no
                    // longer reach that tab. Index 0 is excluded because it is the master slot
                    // itself.
                    if (selectedTabButton.PlatformMessageIndex != 0 && PlatformMessages[selectedTabButton.PlatformMessageIndex] != PlatformMessages[0])
                    {
                        // Unlink button from master message
                        selectedTabButton.UnlinkedFromMaster = true;
                    }
                }
            }

            // Both run after the slot is stored, so they work from the newly saved text.
            UpdateCharacterCount();
            UpdateAutosave(masterTextEditor.Text, false);
        }
        #endregion
        /*
         *
         * 
         * Social Button Logic
         * 
         * 
         *
        */
        #region SOCIAL BUTTONS
        void RenderSocialButtons()
        {
            // Prevent User from selecting other social buttons while in edit mode
            if (isEditMode)
            {
                // In edit mode the existing button lists are left as they are, so the set of tabs
                // cannot change mid-edit.
                return;
            }
            try
            {
                // The lists are rebuilt on every render, so a failure further down leaves them
                // empty rather than stale.
                gestureButtons = new List<TabImageButton>();
                inactiveButtons = new List<TabImageButton>();
                activeButtons = new List<TabImageButton>();

                //
                // FETCH ACCOUNTS
                //
                var legacyapiuser = DependencyService.Get<ILocalStorage>().GetStringSecure("LegacyUser");
                // The raw accounts JSON is copied unchanged under the storytelling cache key
                // before it is parsed.
                string apiresponse = DependencyService.Get<ILocalStorage>().GetStringSecure("SocialAccounts");
                DependencyService.Get<ILocalStorage>().SaveStringSecure(apiresponse, "Storytelling_Account_Cache");

                // Parse throws on null or malformed JSON; the outer catch logs it, and no buttons
                // are rendered.
                var masterapi = Newtonsoft.Json.Linq.JObject.Parse(legacyapiuser);
                var userinfo = masterapi["user"];

                var apiresponseObject = Newtonsoft.Json.Linq.JArray.Parse(apiresponse);

                var accnts = new List<SocialAccount>();

                // Each element must carry every key read below; a missing key yields a null token,
                // whose ToString throws and aborts the whole render through the outer catch.
                foreach (var jobj in apiresponseObject)
                {
                    var s = new SocialAccount();
                    s.BrandID = jobj["brand_id"].ToString();
                    s.Platform = jobj["platform"].ToString();
                    s.PlatformID = jobj["platform_id"].ToString();
                    s.Username = jobj["username"].ToString();
                    s.Link = jobj["link"].ToString();
                    s.Token = jobj["token"].ToString();
                    s.Secret = jobj["secret"].ToString();
                    s.Network = SocialAccount.StringToSocialNetwork(s.Platform);
                    // LastAuthed is optional: a missing or unconvertible value is ignored and the
                    // property keeps its default.
                    try
                    {
                        s.LastAuthed = jobj["last_authed"].ToObject<DateTime>();
                    }
                    catch
                    {
                    }

                    if (jobj["avatar_url"] != null && !string.IsNullOrEmpty(jobj["avatar_url"].ToString()))
                    {
                        if (s.Network == SocialNetwork.Twitter)
                        {
                            // Twitter: Remove '_normal' suffix
                            if (jobj["avatar_url"].ToString().Contains("_normal"))
                            {
                                // Twitter avatar URLs have every "_normal" removed, so
                                // "abc_normal.jpg" becomes "abc.jpg".
                                s.AvatarUrl = jobj["avatar_url"].ToString().Replace("_normal", string.Empty);
                            }
                            else
                            {
                                // No '_normal' suffix to remove
                                s.AvatarUrl = jobj["avatar_url"].ToString();

                            }
                        }
                        else
                        {
                            s.AvatarUrl = jobj["avatar_url"].ToString();
                        }
                    }
                    else if (s.Platform.ToLower().Contains("facebook"))
                    {
                        // With no avatar URL, any platform whose name contains "facebook" in any
                        // case gets a Graph picture URL built from its PlatformID.
                        s.AvatarUrl = string.Format("https://graph.facebook.com/{0}/picture?type=large&width=100&height=100", s.PlatformID);
                    }
                    s.Valid = jobj["valid"].ToObject<bool>();
                    s.Selected = jobj["selected"].ToObject<bool>();
                    if (s.Selected)
                    {
                        // Only selected accounts are kept, and selected accounts on Unknown,
                        // GooglePlus, Instagram, Pinterest or Yelp are logged and skipped.
                        if (s.Network != SocialNetwork.Unknown && s.Network != SocialNetwork.GooglePlus && s.Network != SocialNetwork.Instagram && s.Network != SocialNetwork.Pinterest && s.Network != SocialNetwork.Yelp)
                        {
                            accnts.Add(s);
                        }
                        else
                        {
                            Analytics.Dispatch.MainDispatch.LogInfo("Skipping Account. Not valid network type.");
                        }
                    }
                }

                for (int i = 0; i < accnts.Count; i++)
                {
                    var account = accnts[i];
                    bool activeByDefault = true;
                    if (isEditMode && apiresponseObject.Count < 4)
                    {
                        activeByDefault = false;
                    }
                    else
                    {
                        activeByDefault = true;
                    }
                    var tab = new TabImageButton(activeByDefault);
                    tab.Account = account;
                    if (string.IsNullOrEmpty(account.AvatarUrl))
                    {
                        // Checked before Source is assigned, so the pop-in animation runs only
                        // when the button had no image yet.
                        var updateImage = tab.Source == null;
                        switch (account.Network)
                        {
                            // Without an avatar, a tab gets its network's colour and a bundled
                            // logo; networks with no case here drop the tab entirely.
                            case SocialNetwork.Facebook_page:
                                {
                                    tab.BackgroundColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.DefaultColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.Source = ImageSource.FromFile("fb_logo.png");
                                }
                                break;
                            case SocialNetwork.Facebook_profile:
                                {
                                    tab.BackgroundColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.DefaultColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.Source = ImageSource.FromFile("fb_logo.png");
                                }
                                break;
                            case SocialNetwork.LinkedIn_page:
                                {
                                    tab.BackgroundColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.DefaultColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.Source = ImageSource.FromFile("linkedin_logo.png");
                                }
                                break;
                            case SocialNetwork.LinkedIn_profile:
                                {
                                    tab.BackgroundColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.DefaultColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.Source = ImageSource.FromFile("linkedin_logo.png");
                                }
                                break;
                            case SocialNetwork.LinkedIn_company:
                                {
                                    tab.BackgroundColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.DefaultColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.Source = ImageSource.FromFile("linkedin_logo.png");
                                }
                                break;
                            case SocialNetwork.Twitter:
                                {
                                    tab.BackgroundColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.DefaultColor = Utilities.SocialNetworkColor(account.Network);
                                    tab.Source = ImageSource.FromFile("twitter_logo.png");
                                }
                                break;
                            default:
                                {
                                    // A null tab is skipped below, so the account gets no button.
                                    tab = null;
                                }
                                break;
                        }
                        if (updateImage && tab != null)
                        {
                            // The tab starts at half size and fully transparent, then grows and
                            // fades to full over 250 ms.
                            tab.Scale = 0.5f;
                            tab.Opacity = 0;
                            tab.ScaleTo(1.0f, 250, Easing.BounceOut);
                            tab.FadeTo(1.0f, 250, Easing.CubicIn);
                        }
                    }
                    else
                    {
                        // Accounts that have an avatar URL skip the colour and logo setup and the
                        // pop-in animation.
                        TrySetAvatarImage(tab, tab.Account.AvatarUrl);
                    }
                    if (tab != null)
                    {
                        tab.BorderRadius = 0;
                        // account is declared inside the loop body, so each lambda captures its
                        // own account rather than the last one.
                        tab.Clicked += (sender, e) => SocialButtonTapped((TabImageButton)sender, account);
                        // Every tab starts inactive whatever the constructor argument was, and
                        // every tab goes into inactiveButtons below.
                        tab.IsActive = false;
                        tab.Text = tab.Account.Username;
                        tab.TextColor = Color.White;

                        gestureButtons.Add(tab);
                    }
                }
                // Position Social Buttons
                for (int i = 0; i < gestureButtons.Count; i++)
                {
                    inactiveButtons.Add(gestureButtons[i]);
                    layout.Children.Add(gestureButtons[i]);

                    // With more than three tabs, each gets the same strip at the origin, 70% of
                    // the display width wide and 15% tall, and shows its username.
                    if (gestureButtons.Count > 3)
                    {
                        // Restore LAYED OUT rectangle
                        var tabRectangle = new Rectangle(0, 0, Core.Display.Size.Width * 0.7f, Core.Display.Size.Width * 0.15f);
                        AbsoluteLayout.SetLayoutBounds(gestureButtons[i], tabRectangle);
                        // ProperRectangle records the laid-out bounds so ApplyProperTabRectangles
                        // can restore them.
                        gestureButtons[i].ProperRectangle = tabRectangle;
                        gestureButtons[i].Text = gestureButtons[i].Account.Username;
                        gestureButtons[i].TextColor = Color.White;
                    }
                    else
                    {
                        // Restore LAYED OUT rectangle
                        var tabRectangle = new Rectangle(Core.Display.Size.Width - ((Core.Display.Size.Width * 0.15f) + 1) * (i + 1), 0, Core.Display.Size.Width * 0.15f, Core.Display.Size.Width * 0.15f);
                        AbsoluteLayout.SetLayoutBounds(gestureButtons[i], tabRectangle);
                        gestureButtons[i].ProperRectangle = tabRectangle;
                    }
                }
            }
            catch (Exception e)
            {
                // Buttons already added to the layout before the failure stay on screen.
                Analytics.Dispatch.MainDispatch.LogError("Failed to Render Social Buttons. Exception: " + e.ToString());
            }
        }

        void SocialButtonTapped(TabImageButton sender, SocialAccount account)
        {
            // Rectangles are restored on every tap, including taps on inactive tabs, which do
            // nothing else.
            ApplyProperTabRectangles();
            if (sender.IsActive)
            {
                // Change Border Around Master Tab to Show Inactive Status
                if (masterTab.HasDropShadow)
                {
                    // The master tab's highlight is cleared separately because it is never stored
                    // in selectedTabButton.
                    masterTab.RemoveDropShadow();
                    masterTab.BorderWidth = 0;
                    masterTab.BorderColor = Color.FromHex("E5E233");
                    masterTab.BorderRadius = 1;
                }
                masterTextEditor.Unfocus();
                if (selectedTabButton != null)
                {
                    selectedTabButton.RemoveDropShadow();
                    selectedTabButton.BorderWidth = 0;
                    selectedTabButton.BorderColor = Color.FromHex("E5E233");
                    selectedTabButton.BorderRadius = 1;
                }
                // Tapping the master tab stores null, which MasterEditorTextChanged treats as the
                // master being selected and writes to slot 0.
                selectedTabButton = sender == masterTab ? null : sender;
                sender.AddDropShadow(false);
                sender.BorderWidth = 2;
                sender.BorderColor = Color.FromHex("E5E233");
                sender.BorderRadius = 1;
                // The character count refreshes here only for non-empty text.
                if (!String.IsNullOrEmpty(masterTextEditor.Text))
                {
                    UpdateCharacterCount();
                }

                // Update upcoming posts color stripe
                Color col = Color.FromHex(App.LikeableOrange);
                // A null account, as for the master tab, keeps the orange default for the stripe
                // and the navigation bar.
                if (account != null)
                {
                    col = Utilities.SocialNetworkColor(account.Network);
                }
                upcomingPostsBar.BackgroundColor = col;
                upcomingPostsBar.Color = col;
                App.RootNavigationPage.BarBackgroundColor = col;

                // An unlinked tab shows its own slot; a linked tab shows the master text from slot
                // 0. Setting Text raises the editor's TextChanged event.
                if (sender.UnlinkedFromMaster)
                {
                    masterTextEditor.Text = PlatformMessages[sender.PlatformMessageIndex];
                }
                else
                {
                    masterTextEditor.Text = PlatformMessages[0];
                }
            }
        }


        #endregion
        /*
         *
         * 
         * Helper Functions
         * 
         * 
         *
        */
        #region HELPER FUNCTIONS

        string FormattedDateString(DateTime dt)
        {
            DateTime currentTime = DateTime.Now;
            // The stored value is a system time-zone ID; an ID the system does not know makes
            // ConvertTimeBySystemTimeZoneId throw TimeZoneNotFoundException.
            string timezone = DependencyService.Get<ILocalStorage>().GetStringForKey("USER_DEFAULT_TIMEZONE");

            if (!string.IsNullOrEmpty(timezone))
            {
                dt = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dt, timezone);
                currentTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, timezone);
            }
            else
            {
                // ToLocalTime leaves Local values unchanged and treats Unspecified values as UTC.
                dt = dt.ToLocalTime();
                currentTime = DateTime.Now.ToLocalTime();
            }
            // Any time at or before now is shown as "Now" rather than as a date.
            if (dt <= currentTime)
            {
                return "Now";
            }
            string month = String.Empty;
            string day = String.Empty;
            string hour = String.Empty;
            string minute = String.Empty;
            string year = String.Empty;
            // Month names are abbreviated unevenly ("June", "July", "Sept" against "Jan" or
            // "Aug").
            switch (dt.Month)
            {
                case 1:
                    month = "Jan";
                    break;
                case 2:
                    month = "Feb";
                    break;
                case 3:
                    month = "Mar";
                    break;
                case 4:
                    month = "Apr";
                    break;
                case 5:
                    month = "May";
                    break;
                case 6:
                    month = "June";
                    break;
                case 7:
                    month = "July";
                    break;
                case 8:
                    month = "Aug";
                    break;
                case 9:
                    month = "Sept";
                    break;
                case 10:
                    month = "Oct";
                    break;
                case 11:
                    month = "Nov";
                    break;
                case 12:
                    month = "Dec";
                    break;
            }
            day = dt.Day.ToString();
            // "%h" gives the 12-hour hour with no leading zero, while minutes are always padded to
            // two digits.
            hour = dt.ToString("%h");
            minute = dt.Minute.ToString("00");
            year = dt.Year.ToString();
            // "Today" replaces the month and day only when day, month and year all match the
            // current time.
            if (day == currentTime.Day.ToString())
            {
                if (year == currentTime.Year.ToString() && dt.Month == currentTime.Month)
                {
                    month = String.Empty;
                    day = "Today";
                }
            }
            // The year is shown, after a comma, only when it differs from the current year.
            if (year == currentTime.Year.ToString())
            {
                year = String.Empty; 
            }
            else
            {
                year = ", " + dt.Year.ToString();
            }
            // 14:07 on day 5 of month 3 in a later year gives "Mar 5, year", a newline, then "2:07
            // PM"; the same time today gives " Today", with a leading space, then the time. The
            // "tt" designator depends on the current culture.
            string final = month + " " + day + year + "\n" + hour + ":" + minute + " " + dt.ToString("tt");
            return final;
        }

        #endregion
    }
}
