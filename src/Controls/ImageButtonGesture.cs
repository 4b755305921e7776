/*
 * An XLabs ImageButton that keeps drop-shadow and allowed-swipe-direction state and announces each
 * change through events. It also passes swipe notifications on to its own events on the main
 * thread. The methods themselves draw nothing, so any visible effect depends on the event
 * subscribers.
 */
using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Enums;

using XLabs.Forms.Controls;
using SwipeDirection = BeldaTra.Enums.SwipeDirection;
using ImageButton = XLabs.Forms.Controls.ImageButton;

namespace BeldaTra.Controls
{
	public class ImageButtonGesture : ImageButton
	{
		private SwipeDirection _allowedDir = SwipeDirection.Null;
		/// <summary>
		/// ConstrainImages defaults to true; a subclass or caller can pass false to turn it off.
		/// </summary>
		public ImageButtonGesture(bool shouldConstrainImages = true)
		{
			ConstrainImages = shouldConstrainImages;
		}

		public bool ConstrainImages { get; set; }


		public event WillChangeAllowedDirectionDelegate WillChangeAllowedDirection;
		public bool HasDropShadow { get; private set; }
		public event AddDropShadowDelegate WillAddDropShadow;
		public event RemoveShadowDelegate WillRemoveDropShadow;
		public event DidSwipeHorizontallyDelegate SwipeHorizontal;
		public event DidSwipeVerticallyDelegate SwipeVertical;
		public SwipeDirection AllowedDirection { 
			get {
				return _allowedDir;
			}
			// The field is written before the event is raised, so a handler that reads
			// AllowedDirection sees the new value.
			set {
				_allowedDir = value;
				UpdateAllowedDirection (value);
			}
		}

		/// <summary>
		/// HasDropShadow changes even when no handler is attached, so the flag can differ from what
		/// is drawn.
		/// </summary>
		public void AddDropShadow(bool force = false){
			HasDropShadow = true;
			if (WillAddDropShadow != null)
				WillAddDropShadow (force);
		}

		public void RemoveDropShadow(){
			HasDropShadow = false;
			if (WillRemoveDropShadow != null)
				WillRemoveDropShadow ();
		}

		public void UpdateAllowedDirection(SwipeDirection dir){
			if (WillChangeAllowedDirection != null)
				WillChangeAllowedDirection (dir);
		}

		/// <summary>
		/// The handler is looked up when the queued action runs on the main thread, not when the
		/// swipe is reported. A handler removed in between is therefore not called.
		/// </summary>
		public void DidSwipeVertically(object sender, SwipeInfo info){
			Device.BeginInvokeOnMainThread(() => {
				if (SwipeVertical != null)
					SwipeVertical(sender, info);
			});
		}

		public void DidSwipeHorizontally(object sender, SwipeInfo info){
			Device.BeginInvokeOnMainThread(() => {
				if (SwipeHorizontal != null)
					SwipeHorizontal(sender, info);
			});
		}
	}
}
