/*
 * An image cell that turns LongPress calls into the LongTap event and passes alpha changes on
 * through WillSetAlpha.
 */
using System;
using Xamarin.Forms;

namespace BeldaTra.Controls
{

	public class GestureImageCell : ImageCell
	{
		public GestureImageCell ()
		{
		}

		public event ImageCellLongPressDelegate LongTap;
		public event WillSetAlphaDelegate WillSetAlpha;

		public void LongPress()
		{
			if(LongTap != null)
			{
				LongTap();
			}
		}

		public void SetAlpha(float alpha)
		{
			if (WillSetAlpha != null)
			{
				WillSetAlpha (alpha);
			} else {
				// With no handler yet, a 100 ms timer keeps polling; returning false stops it once
				// the alpha has been delivered, and returning true keeps it running until a
				// handler is attached.
				Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
					if (WillSetAlpha != null)
					{
						WillSetAlpha (alpha);
						return false;
					}

					return true;
				});
			}
		}
	}
}
