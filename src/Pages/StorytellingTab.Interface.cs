/*
 * Builds the post composer screen entirely in code and routes its events to handlers in other
 * parts of the class. CreateInterface resets the tab button lists and sets up a toolbar submit
 * action, a master tab with a text editor, image attach and preview controls, and hidden date and
 * time pickers for scheduling. Outside edit mode it also adds a list of upcoming posts that slides
 * up from the bottom. Every child is placed in one AbsoluteLayout with coordinates derived from
 * Display.Size, and the layout then fades in. The remaining methods are event handlers: lifecycle
 * hooks load or save the autosave, pull-to-refresh reloads upcoming posts, long-press copies a
 * post, and tapping a post pushes another StorytellingTab in edit mode.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Controls;
using BeldaTra.Misc;
using System.Collections.Generic;
using System.Threading;
using BeldaTra.Enums;
using BeldaTra.Utils;
using BeldaTra.Interfaces;
using System.Runtime.CompilerServices;
using static BeldaTra.Analytics.Dispatch;
using System.Linq;
using System.Collections.Concurrent;
using SwipeDirection = BeldaTra.Enums.SwipeDirection;

namespace BeldaTra.Pages
{
    public partial class StorytellingTab : PerformantContentPage
    {
        /// <summary>
        /// Builds and wires every control, then adds them to the layout. In an AbsoluteLayout,
        /// children added later draw on top of earlier ones, so the order of the Children.Add calls
        /// decides what overlaps what.
        /// </summary>
        protected override void CreateInterface()
        {
            // These lists start empty here and are read again only after RenderSocialButtons runs:
            // inactiveButtons at the count check and gestureButtons at the swipe wiring.
            activeButtons = new List<TabImageButton>();
            inactiveButtons = new List<TabImageButton>();
            gestureButtons = new List<TabImageButton>();
            selectedTabButton = null;

            tabManager = manager;
            // Index 0 is an empty message reserved for masterTab, which is given
            // PlatformMessageIndex 0 below.
            PlatformMessages = new List<string>();
            PlatformMessages.Add(string.Empty);
            // The label defaults to "TurboPost" and becomes "Post" only when the stored
            // subscription type is exactly "free". Any other value, including a missing one, keeps
            // the default.
            string postString = "TurboPost";
            string accountType = DependencyService.Get<ILocalStorage>().GetStringSecure("SUBSCRIPTION_TYPE");
            if (accountType == "free") postString = "Post";
            // Post button
            ToolbarItems.Clear();
            ToolbarItems.Add(new ToolbarItem(postString, null, () =>
            {
                SubmitPost();
            }, ToolbarItemOrder.Primary, 0));

            layout = new AbsoluteLayout();

            // The master tab is active, linked, fixed at message index 0, and cannot be swiped
            // away. Taps go through the same SocialButtonTapped path as the platform tabs.
            masterTab = new TabImageButton(true);
            masterTab.Source = ImageSource.FromFile("white_likeable_logo.png");
            masterTab.BackgroundColor = Color.FromHex(App.LikeableOrange);
            masterTab.BorderRadius = 0;
            masterTab.IsActive = true;
            masterTab.UnlinkedFromMaster = false;
            masterTab.PlatformMessageIndex = 0;
            masterTab.CanSwipe = false;
            masterTab.Clicked += (a, b) =>
            {
                SocialButtonTapped(masterTab, masterTab.Account);
            };

            masterTextEditor = new ExtendedEditor();
            masterTextEditor.BackgroundColor = Color.Transparent;
            masterTextEditor.TextChanged += MasterEditorTextChanged;
            masterTextEditor.Font = Font.OfSize("MuseoSans-300", NamedSize.Medium);
            masterTextEditor.Keyboard = Keyboard.Create(KeyboardFlags.All);
            masterTextEditor.Focused += (a, b) =>
            {
                ApplyProperTabRectangles();
            };
            // Long-press opens a "Clear Progress" sheet with "Clear All" plus one entry per active
            // button. Each entry is built from the first word of the account's platform name, so a
            // platform "Alpha Beta" gives "Clear Alpha".
            masterTextEditor.PerformedLongClick += () =>
            {
                masterTextEditor.Unfocus();
                ApplyProperTabRectangles();
                masterTextEditor.Unfocus();
                List<string> accNames = new List<string>();
                accNames.Add("Clear All");
                foreach (var item in activeButtons)
                {
                    var newTitle = item.Account.Platform.Split(' ')[0];
                    newTitle = "Clear " + newTitle;
                    accNames.Add(newTitle);
                }
                // ContinueWith runs off the UI thread, so both clear calls are marshalled back
                // with BeginInvokeOnMainThread. The result is lowercased first, so ClearProgress
                // receives a lowercase word such as "alpha". "cancel" does nothing.
                DisplayActionSheet("Clear Progress", "Cancel", null, accNames.ToArray()).ContinueWith((arg) =>
                {
                    var result = arg.Result.ToLower();

                    if (result == "clear all")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ClearAllProgress();
                        });
                    }
                    else if (result != "cancel")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ClearProgress(result.Replace("clear ", string.Empty));
                        });
                    }
                });
            };

            // Tell us a story
            var masterTextPlaceholderLine = new BoxView();
            masterTextPlaceholderLine.BackgroundColor = Color.FromHex("CCCCCC");
            masterTextPlaceholderLine.Color = Color.FromHex("CCCCCC");

            // The placeholder sits behind the editor, because the editor is added after it and has
            // a transparent background.
            masterTextPlaceholder = new Label();
            masterTextPlaceholder.Text = "Tell us a story.";
            masterTextPlaceholder.Opacity = 0.8;
            masterTextPlaceholder.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300italic", NamedSize.Medium));

            // Upcoming posts
            upcomingPostsBar = new ExtendedBoxView();
            upcomingPostsBar.BackgroundColor = Color.FromHex(App.LikeableOrange);
            upcomingPostsBar.Color = Color.FromHex(App.LikeableOrange);

            // The header is a button whose IsActive flag tracks whether the panel is open. A tap
            // is turned into a synthetic swipe, Down when active and Up when inactive, so tapping
            // and swiping share OnUpcomingSwipe.
            upcomingPostsText = new TabImageButton(true);
            upcomingPostsText.Text = "Upcoming Posts";
            upcomingPostsText.Font = Font.OfSize("MuseoSans-500", NamedSize.Medium);
            upcomingPostsText.IsActive = false;
            upcomingPostsText.TextColor = Color.White;
            upcomingPostsText.BackgroundColor = Color.FromRgba(0, 0, 0, 0);
            upcomingPostsText.Clicked += (sender, e) =>
            {
                if (upcomingPostsText.IsActive) OnUpcomingSwipe(upcomingPostsText, new SwipeInfo(SwipeDirection.Down, new Point(0, 0)));
                else OnUpcomingSwipe(upcomingPostsText, new SwipeInfo(SwipeDirection.Up, new Point(0, 0)));
            };

            upcomingPostsBackground = new BoxView();
            upcomingPostsBackground.BackgroundColor = Color.White;
            upcomingPostsBackground.Color = Color.White;

            postControlsBackground = new BoxView();
            postControlsBackground.BackgroundColor = Color.FromHex("F2F2F2");
            postControlsBackground.Color = Color.FromHex("F2F2F2");

            var bottomBarLine = new BoxView();
            bottomBarLine.BackgroundColor = Color.FromHex("CCCCCC");
            bottomBarLine.Color = Color.FromHex("CCCCCC");

            addImageButton = new XLabs.Forms.Controls.ImageButton();
            addImageButton.Opacity = 0.8;
            addImageButton.Source = ImageSource.FromFile("photo_library_icon.png");
            addImageButton.BackgroundColor = Color.FromRgba(0, 0, 0, 0);
            // The tab rectangles are recalculated and the editor unfocused before the image prompt
            // opens.
            addImageButton.Clicked += (sender, e) =>
            {
                ApplyProperTabRectangles();
                masterTextEditor.Unfocus();

                PromptForImage();
            };

            calendarButton = new Image();
            calendarButton.Source = Xamarin.Forms.ImageSource.FromFile("calendar_picker_icon.png");
            calendarButton.BackgroundColor = Color.FromRgba(0, 0, 0, 0);

            calendarLabel = new Label();
            calendarLabel.XAlign = TextAlignment.Center;
            calendarLabel.YAlign = TextAlignment.Center;
            calendarLabel.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300", NamedSize.Medium));
            calendarLabel.TextColor = Color.FromRgb(85, 85, 85);

            // The thumbnail stays hidden, and its transparent overlay button stays disabled, until
            // an image is attached. The overlay uses the same bounds so a tap on the thumbnail
            // opens the viewer.
            addedImage = new Image();
            addedImage.BackgroundColor = Color.White;
            addedImage.IsVisible = false;

            addedImageButton = new Xamarin.Forms.Button();
            addedImageButton.BackgroundColor = Color.Transparent;
            addedImageButton.IsEnabled = false;
            addedImageButton.Clicked += (sender, e) =>
            {
                // Nothing opens until an image source is set. PushModalAsync is not awaited, so
                // suppressReload is set while the modal is still being pushed.
                if (addedImage.Source != null)
                {
                    var viewerPage = new PostImageViewer(addedImage.Source, true, "Added Image", false);
                    var navPage = new NavigationPage(viewerPage);

                    Navigation.PushModalAsync(navPage);
                    suppressReload = true;
                }
            };

            removeAddedImage = new XLabs.Forms.Controls.ImageButton();
            removeAddedImage.Source = Xamarin.Forms.ImageSource.FromFile("x_icon.png");
            removeAddedImage.BackgroundColor = Color.Transparent;
            removeAddedImage.IsVisible = false;
            removeAddedImage.IsEnabled = false;
            removeAddedImage.Clicked += RemoveAddedImage;

            // Neither picker is visible as such. The date picker sits over the calendar label at
            // 0.01 opacity to catch taps. The time picker is parked off-screen and only opens by
            // being focused from the date picker.
            timePicker = new TimePicker();
            datePicker = new DatePicker();
            // MinimumDate keeps past days from being picked.
            datePicker.MinimumDate = DateTime.Now;
            datePicker.BackgroundColor = Color.Transparent;
            datePicker.Date = DateTime.Now;
            timePicker.Time = DateTime.Now.TimeOfDay;
            datePicker.Opacity = 0.01;
            // Closing the date picker stores the date and opens the time picker, so one scheduling
            // action runs through both pickers in order.
            datePicker.Unfocused += (sender, e) =>
            {
                selectedDate = datePicker.Date;
                timePicker.Focus();
            };

            timePicker.Unfocused += (sender, e) =>
            {
                // The timer callback returns false, so it runs once after 0.1 s. Example: a
                // selected date at midnight plus a time of 14:30 gives that day at 14:30. The
                // label, the autosave and datePicker.Date are all updated to the combined value.
                Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
                {
                    selectedTime = timePicker.Time;
                    var newDateTime = selectedDate + selectedTime;
                    ApplyProperTabRectangles();
                    calendarLabel.Text = FormattedDateString(newDateTime);
                    UpdateAutosave(masterTextEditor.Text, true, null, false);
                    datePicker.Date = newDateTime;
                    return false;
                });
            };

            // The label starts from the picker's initial date, which is the current moment.
            calendarLabel.Text = FormattedDateString(datePicker.Date);

            sendingSpinner = new ActivityIndicator();
            sendingSpinner.Color = Color.Black;

            characterCountLabel = new Label();
            characterCountLabel.Text = "0";
            characterCountLabel.XAlign = TextAlignment.Center;
            characterCountLabel.YAlign = TextAlignment.Center;
            characterCountLabel.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300", NamedSize.Medium));

            // The list offers one swipe action, "Delete", shown in red. It starts disabled,
            // presumably until the panel is opened.
            upcomingPostsList = new RefreshableListView(new string[]
                        { "Delete" }, new Color[] { Color.Red }, "upcomingCells", true);
            upcomingPostsList.CanLongTab = true;
            upcomingPostsList.CanHighlightOnSelect = true;
            upcomingPostsList.IsEnabled = false;
            upcomingPostsList.ActionButtonTapped += UpcomingPostsActionTapped;
            upcomingPostsList._ItemTapped += OnUpcomingPostTapped;
            upcomingPostsList._Scrolled += UpcomingPostsList__Scrolled;

            // Both pull-to-refresh and the manual trigger in UpcomingPostsList__Scrolled end in
            // GetUpcomingPosts through this event.
            upcomingPostsList.DidRefresh += UpcomingPostsWillRefresh;
            upcomingPostsList.DidLongPress += UpcomingPostsLongPress;

            viewBackground = new BoxView();
            viewBackground.BackgroundColor = Color.White;
            viewBackground.Color = Color.White;

            // The white background goes in first, so it stays behind everything else.
            layout.Children.Add(viewBackground);

            layout.Children.Add(masterTextPlaceholder);
            layout.Children.Add(masterTextEditor);
            layout.Children.Add(bottomBarLine);
            layout.Children.Add(postControlsBackground);
            layout.Children.Add(characterCountLabel);
            layout.Children.Add(addImageButton);

            // Size	
            AbsoluteLayout.SetLayoutBounds(viewBackground, new Xamarin.Forms.Rectangle(0, 0, Display.Size.Width, Display.Size.Height));

            AbsoluteLayout.SetLayoutBounds(masterTextPlaceholderLine, new Xamarin.Forms.Rectangle(0, Display.Size.Width * 0.15 + 1, Display.Size.Width, 1));
            AbsoluteLayout.SetLayoutBounds(masterTextEditor, new Xamarin.Forms.Rectangle(5, Display.Size.Width * 0.15, Display.Size.Width - 10, Display.Size.Height * 0.2));
            AbsoluteLayout.SetLayoutBounds(masterTab, new Xamarin.Forms.Rectangle(0, 0, Display.Size.Width * 0.15, Display.Size.Width * 0.15));
            AbsoluteLayout.SetLayoutBounds(masterTextPlaceholder, new Xamarin.Forms.Rectangle(10, Display.Size.Width * 0.17, Display.Size.Width, 50));

            // Everything here hangs off Height-320. For an 800-high screen the upcoming bar is at
            // 480 (44 tall), the list at 522 (159 tall), and the post controls strip at 436.
            AbsoluteLayout.SetLayoutBounds(upcomingPostsBackground, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 260, Display.Size.Width, Display.Size.Height));
            AbsoluteLayout.SetLayoutBounds(upcomingPostsList, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 278, Display.Size.Width, 159));
            AbsoluteLayout.SetLayoutBounds(upcomingPostsBar, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 320, Display.Size.Width, 44));
            AbsoluteLayout.SetLayoutBounds(upcomingPostsText, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 320, Display.Size.Width, 44));

            // In edit mode there is no upcoming list, so the grey controls background extends to
            // the bottom and covers that area.
            if (!isEditMode)
                AbsoluteLayout.SetLayoutBounds(postControlsBackground, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 320 - 44, Display.Size.Width, 44));
            else
                AbsoluteLayout.SetLayoutBounds(postControlsBackground, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 320 - 44, Display.Size.Width, Display.Size.Height));
            // The line starts one unit above the controls background. Because the background is
            // added after the line and covers the rest of it, only a one-unit grey border shows.
            AbsoluteLayout.SetLayoutBounds(bottomBarLine, new Xamarin.Forms.Rectangle(0, Display.Size.Height - 320 - 45, Display.Size.Width, 45));

            AbsoluteLayout.SetLayoutBounds(addImageButton, new Xamarin.Forms.Rectangle(4, Display.Size.Height - 320 - 42, 40, 40));

            AbsoluteLayout.SetLayoutBounds(calendarButton, new Xamarin.Forms.Rectangle(Display.Size.Width - 40, Display.Size.Height - 320 - 42, 35, 35));

            AbsoluteLayout.SetLayoutBounds(datePicker, new Xamarin.Forms.Rectangle(Display.Size.Width * 0.8 - 44, Display.Size.Height - 320 - 44, Display.Size.Width * 0.3, 44));

            AbsoluteLayout.SetLayoutBounds(calendarLabel, new Xamarin.Forms.Rectangle(Display.Size.Width * 0.8 - 44, Display.Size.Height - 320 - 44, Display.Size.Width * 0.2, 44));

            // The thumbnail is a square 25% of the width, flush right, sitting just above the
            // controls strip. For a 400-wide screen it is 100x100 at x=300, and the remove button
            // is 30x30 at x=280, overlapping the thumbnail's top-left corner.
            AbsoluteLayout.SetLayoutBounds(addedImage, new Xamarin.Forms.Rectangle(Display.Size.Width - Display.Size.Width * 0.25, Display.Size.Height - 322 - 44 - Display.Size.Width * 0.25 + 1, Display.Size.Width * 0.25, Display.Size.Width * 0.25));
            AbsoluteLayout.SetLayoutBounds(addedImageButton, new Xamarin.Forms.Rectangle(Display.Size.Width - Display.Size.Width * 0.25, Display.Size.Height - 322 - 44 - Display.Size.Width * 0.25 + 1, Display.Size.Width * 0.25, Display.Size.Width * 0.25));
            AbsoluteLayout.SetLayoutBounds(removeAddedImage, new Xamarin.Forms.Rectangle(Display.Size.Width - Display.Size.Width * 0.30, Display.Size.Height - 322 - 44 - Display.Size.Width * 0.30, Display.Size.Width * 0.075, Display.Size.Width * 0.075));

            // The spinner is 5% of the width and is centred on the point ((W-10)/2, 0.475W).
            AbsoluteLayout.SetLayoutBounds(sendingSpinner, new Xamarin.Forms.Rectangle((Display.Size.Width - 10) / 2 - Display.Size.Width * 0.025, Display.Size.Width * 0.475f - Display.Size.Width * 0.025, Display.Size.Width * 0.05, Display.Size.Width * 0.05));

            AbsoluteLayout.SetLayoutBounds(characterCountLabel, new Xamarin.Forms.Rectangle(44, Display.Size.Height - 320 - 44, 44 * 2, 44));

            // A 1x1 box at negative coordinates keeps the time picker off-screen while it can
            // still take focus.
            AbsoluteLayout.SetLayoutBounds(timePicker, new Xamarin.Forms.Rectangle(-Display.Size.Width, -Display.Size.Height, 1, 1));

            layout.Children.Add(masterTextPlaceholderLine);

            // Social buttons are rendered before masterTab is added, so the master tab draws above
            // them.
            RenderSocialButtons();
            layout.Children.Add(masterTab);
            if (!isEditMode)
                layout.Children.Add(upcomingPostsBackground);
            layout.Children.Add(timePicker);

            // With more than three inactive buttons, they are moved out of view.
            if (inactiveButtons.Count > 3)
            {
                MoveInactiveButtonsOffScreen();
            }

            layout.BackgroundColor = Color.FromHex("3D3D3D");
            this.Content = layout;

            // Swipe handlers are attached only now, after RenderSocialButtons has had the chance
            // to fill gestureButtons.
            upcomingPostsText.SwipeVertical += OnUpcomingSwipe;
            foreach (var btn in gestureButtons) btn.SwipeHorizontal += OnTabSwipe;

            // In edit mode the text is filled in at once. Parsing the date and loading the image
            // happen on a background thread.
            if (isEditMode && editingTargetItem != null)
            {
                masterTextEditor.Text = editingTargetItem.Title;
                Thread initialLaunchThread = new Thread(() =>
                    {
                        MainDispatch.LogInfo("Fetching Data to Edit Upcoming Post.");
                        // The "Post Date: " prefix is removed, and the text is cut one character
                        // before the first hyphen, so "X - Y" becomes "X" without the trailing
                        // space.
                        var completeDate = editingTargetItem.Detail.Replace("Post Date: ", string.Empty);
                        if (completeDate.Contains("-"))
                        {
                            completeDate = completeDate.Remove(completeDate.IndexOf("-") - 1);
                        }
                        DateTime postDate = DateTime.Now;
                        // If the remaining text does not convert to a date, postDate stays at the
                        // current time.
                        try
                        {
                            postDate = Convert.ToDateTime(completeDate);
                        }
                        catch
                        {

                        }
                        // The picker is a UI element, so its date is set on the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                datePicker.Date = postDate;
                            });

                        if (!string.IsNullOrEmpty(editingTargetItem.ImageUrl))
                        {
                            MainDispatch.LogInfo("Getting image from URL: " + editingTargetItem.ImageUrl);
                            ImageSource source = ImageSource.FromUri(new Uri(editingTargetItem.ImageUrl));
                            AddImageToPostFromUpcoming(source);
                        }


                        MainDispatch.LogInfo("Got Editing item Data");
                    });

                // The thread is registered in Threads before it starts.
                this.Threads.Add(initialLaunchThread);
                initialLaunchThread.Start();
            }

            // These controls are added after the upcoming-posts background, so they draw above it.
            layout.Children.Add(addedImage);
            layout.Children.Add(addedImageButton);
            layout.Children.Add(removeAddedImage);
            layout.Children.Add(calendarLabel);
            layout.Children.Add(calendarButton);
            layout.Children.Add(datePicker);
            // The upcoming list, bar and header exist only outside edit mode, and they go on top
            // of everything else.
            if (!isEditMode)
            {
                layout.Children.Add(upcomingPostsList);
                layout.Children.Add(upcomingPostsBar);
                layout.Children.Add(upcomingPostsText);
            }

            // The master tab is styled after it is added: a drop shadow plus a two-unit border
            // with radius 1.
            masterTab.AddDropShadow(false);
            masterTab.BorderWidth = 2;
            masterTab.BorderRadius = 1;
            masterTab.BorderColor = Color.FromHex("E5E233");

            // The layout starts invisible. After 0.25 s it fades to full opacity over 250 ms, and
            // the timer returning false keeps it to a single run.
            layout.Opacity = 0;
            Device.StartTimer(TimeSpan.FromSeconds(0.25), () =>
                {
                    layout.FadeTo(1, 250, Easing.CubicIn);
                    return false;
                });
        }

        /// <summary>
        /// A pull past 70 units above the top starts a refresh unless one is already running: an
        /// offset of -80 triggers it, -50 does not.
        /// </summary>
        void UpcomingPostsList__Scrolled(Point offset, Size contentSize)
        {
            if (offset.Y <= -70 && !upcomingPostsList.IsRefreshing)
            {
                upcomingPostsList.BeginRefresh();
            }
        }

        /// <summary>
        /// The autosave is loaded both on first launch and on return to the foreground, so the
        /// editor reflects the last saved state.
        /// </summary>
        void AppFinishedLaunching()
        {
            LoadAutosave();
        }

        void AppEnteredForeground()
        {
            LoadAutosave();
        }

        /// <summary>
        /// On entering the background, the current editor text is saved with the same arguments the
        /// time picker uses.
        /// </summary>
        void AppEnteredBackground()
        {
            UpdateAutosave(masterTextEditor.Text, true, null, false);
        }

        /// <summary>
        /// Long-pressing an upcoming post offers plain copy, plus image copy when the cell has an
        /// image. Cancel or any other result does nothing.
        /// </summary>
        void UpcomingPostsLongPress(FeedImageCell cell)
        {
            Device.BeginInvokeOnMainThread(async () =>
                {
                    var item = (TableViewItem)cell.BindingContext;
                    var buttons = cell.ImageSource != null ? new[] { "Copy to Clipboard", "Copy Image to Clipboard" } : new[] { "Copy to Clipboard" };
                    switch (await DisplayActionSheet(null, "Cancel", null, buttons))
                    {
                        case "Copy to Clipboard":
                            // The null is cast to ImageSource to pick the CopyToClipboard overload
                            // that takes an image source.
                            DependencyService.Get<IShareHelpers>().CopyToClipboard(item.Title, (ImageSource)null);
                            ShowToast("Copied to clipboard.");

                            break;
                        case "Copy Image to Clipboard":
                            DependencyService.Get<IShareHelpers>().CopyToClipboard("", cell.ImageSource);
                            ShowToast("Copied image to clipboard.");
                            break;
                    }
                });
        }

        /// <summary>
        /// The toast uses the Android widget directly, with the main activity stored on App as its
        /// context.
        /// </summary>
        void ShowToast(string message)
        {
            global::Android.Widget.Toast.MakeText(App.AndroidMainActivity, message, global::Android.Widget.ToastLength.Short).Show();
        }

        void UpcomingPostsWillRefresh()
        {
            GetUpcomingPosts();
        }

        /// <summary>
        /// Tapping a post opens it in a new editor page. Out-of-range indexes are caught and
        /// ignored, and so are null or empty titles.
        /// </summary>
        void OnUpcomingPostTapped(int atIndex)
        {
            ApplyProperTabRectangles();
            try
            {
                if (upcomingPosts[atIndex] == null || string.IsNullOrEmpty(upcomingPosts[atIndex].Title)) return;
            }
            catch { return; }

            // The new page gets a fresh TabPageManager, the edit flag, and the list's matching
            // table item, which supplies the title, the detail date and the image URL.
            var editor = new StorytellingTab(new TabPageManager(), true, upcomingPostsList.TableItems[atIndex]);
            editor.Title = "Cancel";
            // When any StorytellingTab is popped, the edit preferences file in the documents
            // folder is deleted.
            App.RootNavigationPage.Popped += (sender, e) =>
            {
                if (e.Page.GetType() == typeof(StorytellingTab))
                {
                    System.IO.File.Delete(DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "social_tab_prefs_edit.txt");
                }
            };

            // The push runs on the main thread.
            Device.BeginInvokeOnMainThread(() =>
                {
                    App.RootNavigationPage.PushAsync(editor);
                });
        }
    }
}
