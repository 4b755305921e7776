/*
 * Animations and prompts for the storytelling page, with every UI change posted to the main
 * thread. Active buttons slide off to the right, and one path moves them from `layout` into
 * `inactiveScrollLayout`. The upcoming-posts panel switches between a short strip near the bottom
 * and a full-height list, chosen by `slideActive`. Dialogs confirm deleting an upcoming post and
 * confirm editing one platform's message apart from the shared text.
 */
using Xamarin.Forms;
using BeldaTra.Controls;

namespace BeldaTra.Pages
{
    public partial class StorytellingTab : PerformantContentPage
    {
        /// <summary>
        /// Target size for buttons sliding out, and the bounds they are given once they leave
        /// `layout`.
        /// </summary>
        Rectangle transitionaryRectangle;
        bool slideActive;

        private void EnableOverflowMenu()
        {
            // Each button gets its own queued animation, so all of them start together. `btn` is
            // declared inside the loop, so each closure captures its own button.
            for (var i = 0; i < activeButtons.Count; i++)
            {
                var btn = activeButtons[i];

                Device.BeginInvokeOnMainThread(async () => {
                    // An x of 1.5 times the display width puts the button half a screen past the
                    // right edge: a width of 400 gives x = 600.
                    await btn.LayoutTo(new Rectangle(Core.Display.Size.Width * 1.5, 0, transitionaryRectangle.Width, transitionaryRectangle.Height), 650, Easing.BounceOut);

                    // `LayoutTo` only moves the view for now, so the attached bounds are set too,
                    // and they hold if the view is laid out again.
                    AbsoluteLayout.SetLayoutBounds(btn, transitionaryRectangle);
                    btn.Opacity = 0;

                    layout.Children.Remove(btn);
                    inactiveScrollLayout.Children.Add(btn);

                    if (overflowActiveButtons.Count == 0)
                    {
                        // Runs in each button's callback, so it can be reached once per button.
                        CloseOverflowPanel (true);
                    }
                });
            }
        }

        private void TransitionInputCellsOut()
        {
            for (var i = 0; i < activeButtons.Count; i++)
            {
                var btn = activeButtons[i];

                Device.BeginInvokeOnMainThread(async () => {
                    // Same slide as above, but the buttons stay in `layout` and are only made
                    // invisible.
                    await btn.LayoutTo(new Rectangle(Core.Display.Size.Width * 1.5, 0, transitionaryRectangle.Width, transitionaryRectangle.Height), 650, Easing.BounceOut);

                    btn.Opacity = 0;
                });
            }
        }

        private void PromptDeleteUpcomingPost(FeedImageCell cell)
        {
            Device.BeginInvokeOnMainThread(async () => {
                var action = await DisplayActionSheet("Delete Post?", "Cancel", "Delete");

                if (action == "Delete")
                {
                    var rowIndex = 0;

                    // The first row whose title equals the cell text is used, so with duplicate
                    // titles the earliest one is deleted.
                    for (var i = 0; i < upcomingPostsList.TableItems.Count; i++)
                    {
                        var title = upcomingPostsList.TableItems[i].Title;

                        if (title == cell.Text)
                        {
                            rowIndex = i;
                            break;
                        }
                    }

                    DeleteUpcomingPostRow(rowIndex);
                }
            });
        }

        private void ShowEditorPage(StorytellingTab editor)
        {
            Device.BeginInvokeOnMainThread(async () => {
                await Navigation.PushAsync(editor);
            });
        }

        private void SlideInUpcomingPosts()
        {
            if (!slideActive)
            {
                Device.BeginInvokeOnMainThread(async () => {
                    // Collapsed position: for a height of 800 the list spans y 522 to 681, with
                    // the bar and its text at y 480.
                    await upcomingPostsList.LayoutTo(new Rectangle(0, Core.Display.Size.Height - 278, Core.Display.Size.Width, 159), 800, Easing.SpringOut);

                    AbsoluteLayout.SetLayoutBounds(upcomingPostsList, new Rectangle(0, Core.Display.Size.Height - 278, Core.Display.Size.Width, 159));
                    AbsoluteLayout.SetLayoutBounds(upcomingPostsBackground, new Rectangle(0, Core.Display.Size.Height - 260, Core.Display.Size.Width, Core.Display.Size.Height));
                    AbsoluteLayout.SetLayoutBounds(upcomingPostsBar, new Rectangle(0, Core.Display.Size.Height - 320, Core.Display.Size.Width, 44));
                    AbsoluteLayout.SetLayoutBounds(upcomingPostsText, new Rectangle(0, Core.Display.Size.Height - 320, Core.Display.Size.Width, 44));
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () => {
                    // Expanded position: the list starts under the 44-high bar, and for a height
                    // of 800 it is 644 tall.
                    await upcomingPostsList.LayoutTo(new Rectangle(0, 44, Core.Display.Size.Width, Core.Display.Size.Height - 156), 800, Easing.SpringOut);

                    AbsoluteLayout.SetLayoutBounds(upcomingPostsList, new Rectangle(0, 44, Core.Display.Size.Width, Core.Display.Size.Height - 156));
                    AbsoluteLayout.SetLayoutBounds(upcomingPostsBackground, new Rectangle(0, 0, Core.Display.Size.Width, Core.Display.Size.Height * 0.9f));
                    // The bar and its text move to the top but keep the bar's current measured
                    // size.
                    AbsoluteLayout.SetLayoutBounds(upcomingPostsBar, new Rectangle(0, 0, upcomingPostsBar.Bounds.Width, upcomingPostsBar.Bounds.Height));
                    AbsoluteLayout.SetLayoutBounds(upcomingPostsText, new Rectangle(0, 0, upcomingPostsBar.Bounds.Width, upcomingPostsBar.Bounds.Height));
                });
            }
        }

        private async void ConfirmPlatformPostEdit()
        {
            // Disabled while the alert is open so the text can't change before the choice is made.
            masterTextEditor.IsEnabled = false;

            // Only the first word of the platform name is shown: "Alpha Page" becomes "Alpha".
            var platformName = selectedTabButton.Account.Platform.Split(' ')[0];
            var editConfirmed = await DisplayAlert("Edit your " + platformName + " post?", "Any edits will change only your " + platformName + " post.", "OK", "Cancel");

            masterTextEditor.IsEnabled = true;

            if (editConfirmed)
            {
                selectedTabButton.UnlinkedFromMaster = true;
            }
            else
            {
                // On cancel, this platform's slot is overwritten with entry 0 and shown in the
                // editor, then the tab is marked as linked again.
                PlatformMessages[selectedTabButton.PlatformMessageIndex] = PlatformMessages[0];
                masterTextEditor.Text = PlatformMessages[selectedTabButton.PlatformMessageIndex];
                selectedTabButton.UnlinkedFromMaster = false;
            }
        }
    }
}
