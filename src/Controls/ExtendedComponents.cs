/*
 * Two Xamarin.Forms views that hand shadow requests to subscribers: SetShadowProperties raises
 * WillSetShadowProperties with the radius and offset, and does nothing when no handler is
 * attached. HasImage is a plain flag that nothing here sets.
 */
using Xamarin.Forms;

namespace BeldaTra.Controls
{
	public class ExtendedImage : Image
	{
		public ExtendedImage ()
		{
		}

		public bool HasImage
		{
			get;
			set;
		}

		public event SetShadowPropertiesDelegate WillSetShadowProperties;

		public void SetShadowProperties(float radius, Point offset)
		{
			if (WillSetShadowProperties != null)
			{
				WillSetShadowProperties (radius, offset);
			}
		}
	}

	public class ExtendedBoxView : BoxView
	{
		public ExtendedBoxView ()
		{
		}

		public event SetShadowPropertiesDelegate WillSetShadowProperties;

		public void SetShadowProperties(float radius, Point offset)
		{
			if (WillSetShadowProperties != null)
			{
				WillSetShadowProperties (radius, offset);
			}
		}
	}
}
