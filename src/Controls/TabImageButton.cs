/*
 * An ImageButtonGesture used as a tab or grid cell. It carries per-button data (index, account,
 * active, swipe and error flags) and can slide itself horizontally inside an AbsoluteLayout. The
 * animation reads and writes the button's layout bounds, so the button must be a child of an
 * AbsoluteLayout.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Misc;
using BeldaTra.Pages;
using XLabs.Forms.Controls;

namespace BeldaTra.Controls
{
	public class TabImageButton : ImageButtonGesture {

		bool error = false;
		bool _isactive = false;
		bool _canSwipe = true;


		public int PlatformMessageIndex;
		public bool UnlinkedFromMaster;

		public TabImageButton(bool shouldConstrainImages) : base(shouldConstrainImages) {
			BorderRadius = 0;
		}
		public Rectangle ProperRectangle { 
			get; 
			set; 
		}
		public int Index { 
			get; 
			set; 
		}
		public bool IsActive { 
			get { 
				return _isactive; 
			} 
			set { 
				_isactive = value; 
			} 
		}
		public bool IsInMorePanel { 
			get; 
			set; 
		}
		public Color DefaultColor { 
			get; 
			set;
		}
		public SocialAccount Account { 
			get; 
			set; 
		}
		public bool CanSwipe { 
			get { 
				return _canSwipe; 
			} 
			set { 
				_canSwipe = value; 
			} 
		}
		
		public bool Error {
			get { return error; }
			set {
				error = value;
				UpdateError();
			}
		}

		void UpdateError() {
		}

		public void CancelAnimation(string animName) {
		}

		/// <summary>
		/// Only X is animated. Y, width and height come from the current Bounds on every frame. The
		/// eased progress obj runs from 0 to 1, so with start X 0 and end X 300, obj 0.5 gives X
		/// 150. A new GUID in the name gives each call its own animation, so a second call does not
		/// replace a running one. Frames come every 16 ms over 650 ms, and endRect supplies only
		/// its X.
		/// </summary>
		public void AnimateToLocation(Rectangle startRect, Rectangle endRect, double time, Easing easing, string name, Action<double> onProgress = null, Action onFinish = null) {
			this.Animate (name + "_" + Guid.NewGuid ().ToString(), (double obj) => {
				var newRect = new Rectangle(startRect.X - ((startRect.X-endRect.X))*obj, Bounds.Y, Bounds.Width, Bounds.Height);

				AbsoluteLayout.SetLayoutBounds(this, newRect);
				if (onProgress != null)
					onProgress(obj);

			}, 16, 650, easing, (v, h) => {
				if (onFinish != null)
					onFinish();
			});
		}
	}
}
