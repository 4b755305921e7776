/*
 * Builds a swipeable tutorial from full-screen images: three pages in the short form, nine in the
 * long form. Each page's image file is picked by its zero-based index, and the long form swaps in
 * long variants for indexes 2 and 3. Only the last page gets a Got It button, which stores
 * SHOWN_TUT as 1 and calls Reload on App.AndroidMainActivity. Paging loads the current and next
 * images and drops the previous one, so the pages and layouts lists must stay index-aligned.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using BeldaTra.Interfaces;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
    public class TutorialPage : CarouselPage
    {
        private List<ContentPage> pages;
        private List<AbsoluteLayout> layouts;
        public TutorialPage(bool isShort)
        {
            DependencyService.Get<INetworkIndicator>().Hide();
            pages = new List<ContentPage>();
            layouts = new List<AbsoluteLayout>();

            // All nine layouts are created, but the short form adds only the first three to
            // layouts.
            AbsoluteLayout tut1Layout = new AbsoluteLayout();
            AbsoluteLayout tut2Layout = new AbsoluteLayout();
            AbsoluteLayout tut3Layout = new AbsoluteLayout();
            AbsoluteLayout tut4Layout = new AbsoluteLayout();
            AbsoluteLayout tut5Layout = new AbsoluteLayout();
            AbsoluteLayout tut6Layout = new AbsoluteLayout();
            AbsoluteLayout tut7Layout = new AbsoluteLayout();
            AbsoluteLayout tut8Layout = new AbsoluteLayout();
            AbsoluteLayout tut9Layout = new AbsoluteLayout();

            layouts.Add(tut1Layout);
            layouts.Add(tut2Layout);
            layouts.Add(tut3Layout);
            if (!isShort)
            {
                layouts.Add(tut4Layout);
                layouts.Add(tut5Layout);
                layouts.Add(tut6Layout);
                layouts.Add(tut7Layout);
                layouts.Add(tut8Layout);
                layouts.Add(tut9Layout);
            }

            int numLayouts = layouts.Count;
            for (int i = 0; i < numLayouts; i++)
            {
                Image screenImage = new Image();
                // The image is always the first child of each layout; OnCurrentPageChanged relies
                // on this when it casts Children[0] to Image.
                AbsoluteLayout.SetLayoutBounds(screenImage, new Rectangle(0, 0, Display.Size.Width, Display.Size.Height));
                screenImage.Aspect = Aspect.AspectFit;
                layouts[i].Children.Add(screenImage);
                // For example, in the long form i = 2 loads new_tut_screen_ios_2_long.png, while
                // in the short form the same i loads new_tut_screen_ios_2.png.
                if ((i == 2 || i == 3) && !isShort)
                {
                    screenImage.Source = ImageSource.FromFile(String.Format("new_tut_screen_ios_{0}_long.png", i));
                }
                else
                {
                    screenImage.Source = ImageSource.FromFile(String.Format("new_tut_screen_ios_{0}.png", i));

                    Console.WriteLine("screen: " + i);
                }

                // Only the last page gets the button: i = 2 in the short form, i = 8 in the long
                // form.
                if (i == (numLayouts - 1))
                {
                    Button tutBtn = new Button();
                    tutBtn.Text = "Got It!";
                    tutBtn.Font = Font.OfSize("Museo Slab", 25);
                    tutBtn.BackgroundColor = Color.FromHex(App.LikeableOrange);
                    tutBtn.TextColor = Color.White;
                    tutBtn.Clicked += (object sender, EventArgs e) =>
                    {

                        // Drops both lists and forces a collection, then on the main thread stores
                        // the shown flag and reloads the activity.
                        layouts = null;
                        pages = null;
                        GC.Collect();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DependencyService.Get<ILocalStorage>().SaveInt(1, "SHOWN_TUT");
                            App.AndroidMainActivity.Reload();
                        });
                    };

                    // The button is 40% of the screen width and centred (x = 0.3 of the width).
                    // Its top sits at 0.85 of the height in the long form; the short form raises
                    // it to 0.75 to leave room for the label below.
                    if (!isShort)
                    {
                        AbsoluteLayout.SetLayoutBounds(tutBtn, new Rectangle(Display.Size.Width / 2 - Display.Size.Width * 0.2f, Display.Size.Height * 0.9f - Display.Size.Height * 0.05f, Display.Size.Width * 0.4f, Display.Size.Height * 0.1f));
                    }
                    else
                    {
                        AbsoluteLayout.SetLayoutBounds(tutBtn, new Rectangle(Display.Size.Width / 2 - Display.Size.Width * 0.2f, Display.Size.Height * 0.8f - Display.Size.Height * 0.05f, Display.Size.Width * 0.4f, Display.Size.Height * 0.1f));

                        Label tutLbl = new Label();
                        tutLbl.Text = "For a longer tutorial, visit settings.";
                        tutLbl.XAlign = TextAlignment.Center;
                        tutLbl.YAlign = TextAlignment.Center;
                        tutLbl.TextColor = Color.White;
                        tutLbl.SetValue(Label.FontProperty, Font.OfSize("MuseoSlab-300", 23));
                        // The label spans 80% of the width starting at x = 0.1 of it, with its top
                        // at 0.85 of the height, just under the raised button.
                        AbsoluteLayout.SetLayoutBounds(tutLbl, new Rectangle(Display.Size.Width / 2 - Display.Size.Width * 0.4f, Display.Size.Height * 0.9f - Display.Size.Height * 0.05f, Display.Size.Width * 0.8f, Display.Size.Height * 0.1f));
                        layouts[i].Children.Add(tutLbl);
                    }

                    layouts[i].Children.Add(tutBtn);
                }

                ContentPage thisPage = new ContentPage()
                {
                    BackgroundColor = Color.Black,
                    Content = layouts[i]
                };
                pages.Add(thisPage);
            }
            // Pages join the carousel only after all of them are built, in the same order as
            // layouts.
            for (int i = 0; i < pages.Count; i++)
                    Children.Add(pages[i]);
        }

        /// <summary>
        /// Finds CurrentPage's index by reference in pages, falling back to 0, then reloads the
        /// images around it.
        /// </summary>
        protected override void OnCurrentPageChanged()
        {
            int currentIdx = 0;
            for (int i = 0; i < pages.Count; i++)
            {
                if (pages[i] == CurrentPage)
                {
                    currentIdx = i;
                    break;
                }
            }

            var imgCurrent = (Image)layouts[currentIdx].Children[0];
            // The same files as the constructor's: the long tutorial (more than three screens)
            // has long images for indexes 2 and 3.
            imgCurrent.Source = ImageSource.FromFile(String.Format((currentIdx == 2 || currentIdx == 3) && layouts.Count > 3 ? "new_tut_screen_ios_{0}_long.png" : "new_tut_screen_ios_{0}.png", currentIdx));

            // On the first page, the next image loads and then index -1 throws, so no previous
            // image is cleared. On the last page, the next lookup throws first, leaving the
            // previous image set. The empty catch absorbs both cases.
            try
            {
                var imgNext = (Image)layouts[currentIdx + 1].Children[0];
                imgNext.Source = ImageSource.FromFile(String.Format((currentIdx + 1 == 2 || currentIdx + 1 == 3) && layouts.Count > 3 ? "new_tut_screen_ios_{0}_long.png" : "new_tut_screen_ios_{0}.png", (currentIdx + 1)));

                var imgPrev = (Image)layouts[currentIdx - 1].Children[0];
                imgPrev.Source = null;
            }
            catch
            {
            }
        }
    }
}
