/*
 * Builds an Android settings screen as a table of cells for app version, GPS use, push
 * notifications, contact and account, and wires each cell to a handler that reads or writes
 * ILocalStorage keys. The constructor creates the cells and restores their state from storage.
 * OnAppearing, which ForceReload also calls, re-reads the push and time zone keys so the page
 * shows values changed elsewhere. Tapping the username cell counts taps in devTapCount, and the
 * logout handler checks that count to choose between a development-mode logout and a normal one.
 * Both logout paths clear the keychain, reset stored keys, delete files under the document folder,
 * notify the first tab and reload the activity.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace BeldaTra.Pages
{
    /* Views */
    public class SettingsTab : PerformantContentPage
    {
        #region Global Variables
        /// <summary>
        /// On and Text are set from the PUSH_ENABLED key in both the constructor and OnAppearing;
        /// user changes go to PushToggleChanged.
        /// </summary>
        private SwitchCell pushSwitch;
        /// <summary>
        /// timeZoneCell shows "Post Time Zone:" with the standard name of the saved
        /// USER_DEFAULT_TIMEZONE, or of the current zone when nothing is saved.
        /// </summary>
        private TextCell questionsCell, timeZoneCell;
        /// <summary>
        /// Logout casts this manager's first child to StorytellingTab, so that child must be of
        /// that type.
        /// </summary>
        private TabPageManager tabManager;

        /// <summary>
        /// A non-null value makes a tap on the time zone cell close the picker instead of opening
        /// one; the push, questions and reset handlers also hide it and set it to null before
        /// acting.
        /// </summary>
        private ICustomPicker timeZonePicker;
        #endregion

        #region Initialize Page
        public SettingsTab(TabPageManager manager)
        {
            // Reads the version name from Android's package manager for this app's own package; it
            // is shown in the General section.
            appVersion = App.AndroidMainActivity.ApplicationContext.PackageManager.GetPackageInfo(App.AndroidMainActivity.ApplicationContext.PackageName, 0).VersionName;

            ILocationServices locationServices = DependencyService.Get<ILocationServices>();

            gpsToggle = new SwitchCell();
            gpsToggle.Text = "Use my GPS Location";
            // The GPS switch starts on only when location services are both enabled and
            // authorized; the branch below then requests or disables services so the platform
            // state matches the switch.
            gpsToggle.On = locationServices.LocationServicesEnabled() && locationServices.HasAuthorized();
            if(gpsToggle.On)
            {
                locationServices.RequestLocationServices();
            }
            else
            {
                locationServices.DisableLocationServices();
            }

            // Tapped fires on any tap of the cell, separately from OnChanged, and only shows an
            // explanation.
            gpsToggle.Tapped += (sender, e) =>
            {
                if(!gpsToggle.On)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // "Enable GPS" is the cancel button, and DisplayAlert returns false for
                        // cancel, so a false answer means the user chose to enable GPS.
                        var answer = await DisplayAlert("Why?", "When you allow us to use your GPS location, we will use it to try and find news stories and ideas that are important in your area.", "OK", "Enable GPS");

                        if(answer == false)
                        {
                            gpsToggle.On = true;
                            locationServices.RequestLocationServices();
                        }
                    });
                }
                else
                {
                    DisplayAlert("Why?", "When you allow us to use your GPS location, we will use it to try and find news stories and ideas that are important in your area.", "OK");
                }
            };

            // Turning the switch on while device location services are off logs the failure,
            // forces the switch back off and disables services, so the switch can only stay on
            // when services are enabled.
            gpsToggle.OnChanged += (sender, e) =>
            {
                if(e.Value)
                {
                    if(locationServices.LocationServicesEnabled())
                    {
                        locationServices.RequestLocationServices();
                    }
                    else
                    {
                        Analytics.Dispatch.MainDispatch.LogInfo("Location services are disabled.");
                        gpsToggle.On = false;

                        locationServices.DisableLocationServices();
                    }
                }
                else
                {
                    Analytics.Dispatch.MainDispatch.LogInfo("Disable Location Services");
                    locationServices.DisableLocationServices();
                }
            };

            tabManager = manager;
            // The lambdas below capture this storage instance.
            var storage = DependencyService.Get<ILocalStorage>();

            this.Title = "Settings";
            this.Icon = (FileImageSource)ImageSource.FromFile("settings_icon.png");

            pushSwitch = new SwitchCell();
            questionsCell = new TextCell();
            questionsCell.Text = "Questions or Comments?";
            questionsCell.TextColor = Color.FromHex("2196F3");
            questionsCell.Tapped += QuestionsTapped;

            timeZoneCell = new TextCell
            {
                Text = string.Format("Post Time Zone: {0}", TimeZone.CurrentTimeZone.StandardName),
                TextColor = Color.Black
            };

            // FindSystemTimeZoneById throws if the saved Id is not a zone known to this device.
            string savedTimeZone = DependencyService.Get<ILocalStorage>().GetStringForKey("USER_DEFAULT_TIMEZONE");
            if(!string.IsNullOrEmpty(savedTimeZone))
            {
                timeZoneCell.Text = string.Format("Post Time Zone: {0}", TimeZoneInfo.FindSystemTimeZoneById(savedTimeZone).StandardName);
            }

            // Each tap either closes an existing picker or builds the zone lists and pushes a new
            // picker page.
            timeZoneCell.Tapped += (sender, e) =>
            {
                if(timeZonePicker != null)
                {
                    if(timeZonePicker.isShown())
                        timeZonePicker.Hide();

                    timeZonePicker = null;
                }
                else
                {
                    var timeZones = TimeZoneInfo.GetSystemTimeZones();

                    var uniqueZone = new List<string>();

                    // Removes duplicates by StandardName and keeps the first zone seen for each
                    // name. For example, if two zones share one standard name but have different
                    // Ids, only the Id that comes first is offered.
                    foreach(var zone in timeZones)
                    {
                        var alreadyAdded = false;

                        foreach(var added in uniqueZone)
                        {
                            // Compares only the name part before the '|' of each stored "Name|Id"
                            // entry.
                            if(zone.StandardName == added.Split('|')[0])
                                alreadyAdded = true;
                        }

                        if(alreadyAdded == false)
                            uniqueZone.Add(string.Format("{0}|{1}", zone.StandardName, zone.Id));
                    }

                    // Name and Id stay joined in one string while sorting, so each pair moves
                    // together; the sort orders entries by name first.
                    uniqueZone.Sort();

                    var ids = new List<string>();
                    
                    // After splitting, uniqueZone and ids are parallel lists: the name at index i
                    // belongs to the Id at index i. The picker relies on this pairing.
                    for(var i = 0; i < uniqueZone.Count; i++)
                    {
                        var split = uniqueZone[i].Split('|');

                        uniqueZone[i] = split[0];
                        // The Id after the '|' goes into ids at the same index as its name.
                        ids.Add(split[1]);
                    }
                    
                    // The picker page receives the sorted names, their matching Ids and this page.
                    Navigation.PushAsync(new AndroidTimeZonePicker(uniqueZone.ToArray(), ids.ToArray(), this));
                }
            };

            // PUSH_ENABLED is stored as "TRUE" or "FALSE"; Convert.ToBoolean reads these without
            // regard to case and throws on any other text. A missing value means push is off.
            var pushEnabled = storage.GetStringSecure("PUSH_ENABLED");
            if (!string.IsNullOrEmpty(pushEnabled))
            {
                var value = Convert.ToBoolean(pushEnabled);
                pushSwitch.On = value;

                if(value)
                {
                    pushSwitch.Text = "Enabled";
                }
                else
                {
                    pushSwitch.Text = "Disabled";
                }
            }
            else
            {
                pushSwitch.On = false;
                pushSwitch.Text = "Disabled";
            }

            // The handler is attached only after On has been set from storage, so restoring the
            // saved value here does not subscribe or unsubscribe.
            pushSwitch.OnChanged += PushToggleChanged;

            var resetDefaultCell = new TextCell
            {
                Text = "Reset Defaults",
                TextColor = Color.Black
            };

            resetDefaultCell.Tapped += (o, e) =>
                {
                    // Resetting stores the device's local zone Id, so later reads of
                    // USER_DEFAULT_TIMEZONE show that zone.
                    storage.SaveString(TimeZoneInfo.Local.Id, "USER_DEFAULT_TIMEZONE");
                    timeZoneCell.Text = string.Format("Post Time Zone: {0}", TimeZoneInfo.Local.StandardName);
                    timeZoneCell.TextColor = Color.Black;

                    if(timeZonePicker != null)
                    {
                        if(timeZonePicker.isShown())
                            timeZonePicker.Hide();
                        
                        timeZonePicker = null;
                    }
                };
            
            logOutCell = new TextCell();
            logOutCell.Text = "Log Out";
            logOutCell.TextColor = Color.FromHex("EB0C31");
            logOutCell.Tapped += LogOutUserTapped;

            tutorialCell = new TextCell();
            tutorialCell.Text = "View Tutorial";
            tutorialCell.TextColor = Color.FromHex("2196F3");
            tutorialCell.Tapped += (o, e) =>
                {
                    // Sets IDEAS_HAS_CONSTRUCTED_NEWS back to 0 before showing the tutorial
                    // modally.
                    storage.SaveInt(0, "IDEAS_HAS_CONSTRUCTED_NEWS");

                    Navigation.PushModalAsync(new TutorialPage(false));
                };

            // The stored username is used for the label and is also passed to StoredAccountsPage.
            var un = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_UN");
            TextCell usernameCell = new TextCell();
            usernameCell.Text = "Signed in as " + un;
            usernameCell.TextColor = Color.Black;
            usernameCell.Tapped += UsernameCellTapped;

            TextCell switchAccountCell = new TextCell();
            switchAccountCell.Text = "Switch Account";
            switchAccountCell.TextColor = Color.FromHex("2196F3");
            switchAccountCell.Tapped += (o, e) =>
                {
                    Navigation.PushAsync(new StoredAccountsPage(un));
                };

            TableSection accountSection = new TableSection("Account");
            accountSection.Add(usernameCell);

            string subType = DependencyService.Get<ILocalStorage>().GetStringSecure("SUBSCRIPTION_TYPE");
            // Switch Account is hidden only when SUBSCRIPTION_TYPE equals "free"; a missing value
            // is not equal to "free", so the cell is shown.
            if (subType != "free") {
                accountSection.Add(switchAccountCell);
            }

            TableView tv = new TableView ();
            tv.Intent = TableIntent.Settings;

            // Sections appear in this order: General, Push Notifications, Contact, Account, then
            // an untitled section holding Log Out.
            tv.Root = new TableRoot("Settings")
            {
                new TableSection("General")
                {
                    new TextCell
                    {
                        Text = string.Format("App Version: {0}", appVersion),
                        TextColor = Color.Black
                    },
                    gpsToggle
                },
                new TableSection ("Push Notifications") 
                {
                    pushSwitch,
                },
                new TableSection ("Contact") 
                {
                    questionsCell,
                },
                accountSection,
                new TableSection 
                {
                    logOutCell
                }
            };
            tv.BackgroundColor = Color.White;

            Content = tv;
        }
        #endregion

        #region Reload
        /// <summary>
        /// Calls OnAppearing directly so the stored push and time zone state is applied again
        /// without navigating; this also resets devTapCount.
        /// </summary>
        public void ForceReload()
        {
            OnAppearing();
        }
        #endregion

        #region Appearing
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The count restarts on each appearance, so the seven taps must all happen during one
            // visit to the page.
            devTapCount = 0;

            var storage = DependencyService.Get<ILocalStorage>();

            var pushEnabled = storage.GetStringSecure("PUSH_ENABLED");
            if (!string.IsNullOrEmpty(pushEnabled))
            {
                var value = Convert.ToBoolean(pushEnabled);
                // PushToggleChanged is attached by this point, so if the stored value differs from
                // the switch, this assignment runs that handler. For example, a stored "TRUE" with
                // the switch off saves "TRUE" again and subscribes.
                pushSwitch.On = value;

                if(value)
                {
                    pushSwitch.Text = "Enabled";
                }
                else
                {
                    pushSwitch.Text = "Disabled";
                }
            }
            else
            {
                pushSwitch.On = false;
                pushSwitch.Text = "Disabled";
            }

            string savedTimeZone = DependencyService.Get<ILocalStorage>().GetStringForKey("USER_DEFAULT_TIMEZONE");
            if(!string.IsNullOrEmpty(savedTimeZone))
            {
                timeZoneCell.Text = string.Format("Post Time Zone: {0}", TimeZoneInfo.FindSystemTimeZoneById(savedTimeZone).StandardName);
            }
        }
        #endregion

        #region Cell Actions        
        private void LogOutUserTapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
                {
                    // Only exactly seven username taps select development mode; eight or more taps
                    // lead to the normal logout.
                    if(devTapCount == 7)
                    {
                        var answer = await DisplayAlert("Entering Development Mode", "Logging out now will switch the app into Development mode.", "Continue", "Cancel");

                        // Choosing Cancel resets the count, so the next logout tap does a normal
                        // logout unless seven more taps come first.
                        if(answer == true)
                        {
                            Analytics.Dispatch.MainDispatch.LogInfo("Logging out User and Switching to Development Mode...");
                            var storage = DependencyService.Get<ILocalStorage>();
                            // Unlike the normal path, this path also empties USERINFO_TOKENPASS,
                            // stores DEV_MODE as "YES" and deletes every file, logs included.
                            storage.DeleteAllInKeychain();

                            storage.SaveStringSecure(string.Empty, "USERINFO_TOKENPASS");
                            storage.SaveInt(0, "_LEGACY_LOGGED_IN_");
                            storage.SaveString(TimeZoneInfo.Local.Id, "USER_DEFAULT_TIMEZONE");
                            // DEVELOPMENT MODE DROID ONLY
                            storage.SaveStringSecure("YES", "DEV_MODE");
                            // END DEVELOPMENT MODE DROID ONLY
                            storage.SaveStringSecure("YES", "DROID_PUSH_NOTIFICATION_REG"); //Don't unsub for push notifications anymore.

                            // SearchOption.AllDirectories collects files from all subfolders of
                            // the document folder, not just the top level.
                            var deleteFiles = Directory.GetFiles(storage.PathToDocumentFolder(), "*", SearchOption.AllDirectories);
                            Analytics.Dispatch.MainDispatch.LogInfo("Deleting " + deleteFiles.Length + " Cache files...");
                            foreach(var file in deleteFiles)
                            {
                                var toDelete = Path.Combine(storage.PathToDocumentFolder(), file);
                                File.Delete(toDelete);
                            }

                            // Casting fails with InvalidCastException if the first tab is not a
                            // StorytellingTab.
                            StorytellingTab tab = (StorytellingTab)tabManager.Children[0];
                            tab.WillLogout();

                            Analytics.Dispatch.MainDispatch.LogInfo("User Logged out Successfully.");

                            // Reloads the main activity once storage and files are cleared, so the
                            // app starts again from the reset state.
                            App.AndroidMainActivity.Reload();
                        }
                        else
                            devTapCount = 0;
                    }
                    else
                    {
                        Analytics.Dispatch.MainDispatch.LogInfo("Logging out User...");
                        var storage = DependencyService.Get<ILocalStorage>();
                        storage.DeleteAllInKeychain();

                        storage.SaveInt(0, "_LEGACY_LOGGED_IN_");
                        storage.SaveString(TimeZoneInfo.Local.Id, "USER_DEFAULT_TIMEZONE");
                        storage.SaveStringSecure("YES", "DROID_PUSH_NOTIFICATION_REG"); //Don't unsub for push notifications anymore.

                        var deleteFiles = Directory.GetFiles(storage.PathToDocumentFolder(), "*", SearchOption.AllDirectories);
                        Analytics.Dispatch.MainDispatch.LogInfo("Deleting " + deleteFiles.Length + " Cache files...");
                        foreach(var file in deleteFiles)
                        {
                            // Keep Logs...
                            var fileName = Path.GetFileName(file);
                            // Files named "dispatch" or "log.txt" are kept in any subfolder, so
                            // logs survive a normal logout.
                            if(fileName == "dispatch" || fileName == "log.txt") continue;

                            var toDelete = Path.Combine(storage.PathToDocumentFolder(), file);
                            File.Delete(toDelete);
                        }

                        StorytellingTab tab = (StorytellingTab)tabManager.Children[0];
                        tab.WillLogout();

                        Analytics.Dispatch.MainDispatch.LogInfo("User Logged out Successfully.");

                        App.AndroidMainActivity.Reload();
                    }
                });
        }

        /// <summary>
        /// Counts username taps since the page last appeared; logout compares it with 7.
        /// </summary>
        private int devTapCount;

        /// <summary>
        /// Each tap adds one; nothing is shown to the user.
        /// </summary>
        private void UsernameCellTapped(object sender, EventArgs e)
        {
            devTapCount += 1;
        }

        /// <summary>
        /// Closes any open time zone picker before pushing the contact form.
        /// </summary>
        private void QuestionsTapped(object sender, EventArgs e)
        {
            if(timeZonePicker != null)
            {
                if(timeZonePicker.isShown())
                    timeZonePicker.Hide();
                
                timeZonePicker = null;
            }
            
            var contactPage = new ContactFormPage();
            Navigation.PushAsync(contactPage);
        }

        /// <summary>
        /// e.Value is the new switch state. Turning it on stores "TRUE" and subscribes, and turning
        /// it off stores "FALSE" and unsubscribes.
        /// </summary>
        private void PushToggleChanged(object sender, ToggledEventArgs e)
        {
            if(timeZonePicker != null)
            {
                if(timeZonePicker.isShown())
                    timeZonePicker.Hide();
                
                timeZonePicker = null;
            }

            var storage = DependencyService.Get<ILocalStorage>();
            var pushEnabled = storage.GetStringSecure("PUSH_ENABLED");

            // The switch follows the user's choice. Turning it off while PUSH_ENABLED has never
            // been stored keeps it off, stores "FALSE" and unsubscribes push.
            if (!string.IsNullOrEmpty(pushEnabled) || e.Value)
            {
                // Only reached when a value is already stored or the switch is being turned on.
                if(e.Value == true)
                {
                    pushSwitch.Text = "Enabled";
                    storage.SaveStringSecure("TRUE", "PUSH_ENABLED");
                    DependencyService.Get<IPushNotifications>().Subscribe();
                }
                else
                {
                    pushSwitch.Text = "Disabled";
                    storage.SaveStringSecure("FALSE", "PUSH_ENABLED");
                    DependencyService.Get<IPushNotifications>().Unsubscribe();
                }
            }
            else
            {
                pushSwitch.On = false;
                pushSwitch.Text = "Disabled";
                storage.SaveStringSecure("FALSE", "PUSH_ENABLED");

                DependencyService.Get<IPushNotifications>().Unsubscribe();
            }
        }
        #endregion

        private TextCell logOutCell;
        private TextCell tutorialCell;
        private string appVersion;

        /// <summary>
        /// Created in the constructor with its On state taken from location services; its Tapped
        /// and OnChanged handlers share the same locationServices instance.
        /// </summary>
        private SwitchCell gpsToggle; 
    }
}
