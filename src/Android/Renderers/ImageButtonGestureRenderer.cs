/*
 * Gives ImageButtonGesture an Android button whose touches all go to a GestureDetector.
 * SwipeGestureListener sorts each fling into one of four directions and reports single taps. The
 * renderer's Swiped and Tapped callbacks pass these on to the element, and GestureTouchListener
 * feeds the button's touch events to the detector.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Views;

using BeldaTra.Controls;
using BeldaTra.Core;
using SwipeDirection = BeldaTra.Enums.SwipeDirection;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.ImageButtonGesture), typeof(BeldaTra.Android.Renderers.ImageButtonGestureRenderer))]

namespace BeldaTra.Android.Renderers
{
    /// <summary>
    /// Turns a fling on the button into DidSwipeHorizontally or DidSwipeVertically, and a single
    /// tap into a click.
    /// </summary>
    public class ImageButtonGestureRenderer : ViewRenderer<ImageButtonGesture, global::Android.Widget.Button>
    {
        public ImageButtonGestureRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ImageButtonGesture> e)
        {
            base.OnElementChanged(e);

            // The native button is made once, for the first element; later element changes keep
            // it.
            if (e.NewElement != null && Control == null)
            {
                var button = new global::Android.Widget.Button(Context);
                var detector = new GestureDetector(Context, new SwipeGestureListener(Swiped, Tapped));
                button.SetOnTouchListener(new GestureTouchListener(detector));
                SetNativeControl(button);
            }
        }

        void Swiped(SwipeDirection dir)
        {
            // Besides the direction, the swipe carries the element's top-left corner within its
            // parent.
            var info = new SwipeInfo(dir, new Point(Element.Bounds.X, Element.Bounds.Y));
            if (dir == SwipeDirection.Left || dir == SwipeDirection.Right)
                Element.DidSwipeHorizontally(Element, info);
            else
                Element.DidSwipeVertically(Element, info);
        }

        void Tapped()
        {
            ((IButtonController)Element).SendClicked();
        }
    }

    /// <summary>
    /// The direction of a fling is the axis it moved further along.
    /// </summary>
    public class SwipeGestureListener : GestureDetector.SimpleOnGestureListener
    {
        InternalSwipeEvent swiped;
        InternalTapEvent tapped;

        public SwipeGestureListener(InternalSwipeEvent swiped, InternalTapEvent tapped)
        {
            this.swiped = swiped;
            this.tapped = tapped;
        }

        public override bool OnDown(MotionEvent e)
        {
            // Claiming the down event keeps the rest of the gesture coming, since the touch
            // listener returns this result to the view; without it no fling or tap would be seen.
            return true;
        }

        public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            float dx = e2.GetX() - e1.GetX();
            float dy = e2.GetY() - e1.GetY();
            // Example: a fling from (200, 300) to (80, 340) gives dx -120 and dy 40, so it is
            // Left; equal distances count as horizontal.
            if (Math.Abs(dx) >= Math.Abs(dy))
                swiped(dx < 0 ? SwipeDirection.Left : SwipeDirection.Right);
            else
                swiped(dy < 0 ? SwipeDirection.Up : SwipeDirection.Down);
            return true;
        }

        public override bool OnSingleTapUp(MotionEvent e)
        {
            tapped();
            return true;
        }
    }

    public class GestureTouchListener : Java.Lang.Object, global::Android.Views.View.IOnTouchListener
    {
        GestureDetector detector;

        public GestureTouchListener(GestureDetector detector)
        {
            this.detector = detector;
        }

        public bool OnTouch(global::Android.Views.View v, MotionEvent e)
        {
            return detector.OnTouchEvent(e);
        }
    }
}
