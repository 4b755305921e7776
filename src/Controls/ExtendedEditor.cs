/*
 * An Editor that passes layout, selection, scroll and long-click requests on as events and adds a
 * bindable Font property. Each method raises its event only if a handler is attached. The one
 * exception is a forced SetScrollEnabled.
 */
using System;

using Xamarin.Forms;

namespace BeldaTra.Controls {
	public class ExtendedEditor : Editor {
		public static readonly BindableProperty FontProperty = BindableProperty.Create ("Font", typeof(Font), typeof(ExtendedEditor), default(Font), BindingMode.TwoWay, null, null, null, null);

		public ExtendedEditor() {
			EnableScroll = true;
		}

		public event DidLongClickDelegate PerformedLongClick;
		public bool EnableScroll { get; private set; }
		public event LayoutDelegate DidLayoutView;
		public event WillSelectTextDelegate WillSelectText;
		public event SetScrollDelegate WillSetScrollEnabled;

		public Font Font {
			get { return (Font)GetValue (FontProperty); }
			set { SetValue (FontProperty, value); }
		}

		public void LayoutView(Rectangle rect, bool larger, bool smaller) {
			if (DidLayoutView != null)
				DidLayoutView (rect, larger, smaller);
		}

		public void SelectText(int from, int to) {
			if (WillSelectText != null)
				WillSelectText (from, to);
		}

		/// <summary>
		/// EnableScroll is stored first, so it keeps the latest request even with no handler. With
		/// force and no handler, a timer checks every second and raises the event once a handler
		/// appears. For example, a handler attached after 2.5 s is called on the third tick.
		/// </summary>
		public void SetScrollEnabled(bool enabled, bool force) {
			EnableScroll = enabled;
			if (WillSetScrollEnabled != null)
				WillSetScrollEnabled (enabled);
			else if (force)
				Device.StartTimer (System.TimeSpan.FromSeconds (1), () => {
					if (WillSetScrollEnabled != null) {
						WillSetScrollEnabled (enabled);
						return false;
					}
					return true;
				});
		}

		public void DidLongClick() {
			if (PerformedLongClick != null)
				PerformedLongClick ();
		}
	}
}
