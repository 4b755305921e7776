/*
 * Shows one image on a black background, optionally inside a vertical ScrollView, and adds a Close
 * button only when the page is presented modally.
 */
using Xamarin.Forms;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
	public class PostImageViewer : PerformantContentPage
	{
		private ImageSource targetSource;

        public PostImageViewer(ImageSource img, bool isModal = true, string title = "Added Image", bool scrollable=false)
        {
            Title = title;
            if (isModal) {
                var close = new ToolbarItem ("Close", null, () => {
                    Navigation.PopModalAsync ();
                });
                ToolbarItems.Add (close);
            }
			BackgroundColor = Color.Black;
			targetSource = img;
			Image display = new Image ();
			display.BackgroundColor = Color.Black;
            display.Source = targetSource;
            if (!scrollable) {
                Content = display; 
            }
            else {


                // In scroll mode the image uses AspectFill, filling its bounds and cropping as
                // needed, instead of the default fit.
                display.Aspect = Aspect.AspectFill;
                ScrollView sv = new ScrollView {
                    Content = display
                };
                Content = sv;
            }
		}
	}
}
