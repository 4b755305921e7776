/*
 * Keeps the screen size in a static field shared by every caller. Either SetScreenSize overload
 * replaces it and logs the dimensions, and Size reads it back.
 */
using static BeldaTra.Analytics.Dispatch;
using Xamarin.Forms;

namespace BeldaTra.Core
{
	public class Display
	{
		static Size screenSize;

	
		public Display ()
		{
			
		}

		public static Size Size
		{
			get { return screenSize; }
		}

		public static void SetScreenSize(float width, float height)
		{
			SetScreenSize (new Size (width, height));
		}

		public static void SetScreenSize(Size size)
		{
			screenSize = size;
			MainDispatch.LogInfo (string.Format("Display Pixel Dimension: {0}x{1}", size.Width, size.Height));
		}
	}
}
