/*
 * Shows the log text, read once when the page is built, in a disabled editor.
 */
using Xamarin.Forms;
using BeldaTra.Controls;

namespace BeldaTra.Pages
{
	public class DispatchViewer : PerformantContentPage
	{
		public DispatchViewer ()
		{
			Title = "Dispatch";

			var log = new ExtendedEditor ();
			log.IsEnabled = false;
			log.Font = Font.OfSize ("MuseoSans-300", 12);
			// Focus is dropped at once, so the editor can't be focused.
			log.Focused += (object sender, FocusEventArgs e) => {
				log.Unfocus ();
			};
			log.Text = Analytics.Dispatch.MainDispatch.ReadLog ();
			log.BackgroundColor = Color.White;

			Content = log;
		}
	}
}
