/*
 * Renders GestureImageCell rows and gives each row view a long-click listener. The listener
 * flashes the row and calls WillLongPress on the renderer, which calls LongPress on the cell.
 * imageCell is overwritten on every GetCellCore call, so WillLongPress acts on the cell that was
 * rendered most recently.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using BeldaTra.Controls;

using Android.Widget;
using Android.Content;
using Android.Views;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.GestureImageCell), typeof(BeldaTra.Android.Renderers.GestureImageCellRenderer))]

namespace BeldaTra.Android.Renderers
{
    public class GestureImageCellRenderer : ImageCellRenderer
    {
        #region Variables

        private GestureImageCell imageCell;

        #endregion

        public GestureImageCellRenderer() : base()
        {
        }

        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);


            // This field is the cell that WillLongPress will use.
            imageCell = (GestureImageCell)item;
            GestureImageCellLongClickListener longClickListener = new GestureImageCellLongClickListener(cell, this);
            cell.SetOnLongClickListener(longClickListener);

            return cell;
        }

        public void WillLongPress()
        {
            imageCell.LongPress();
        }
    }
}

namespace BeldaTra.Android
{
    public class GestureImageCellLongClickListener : Java.Lang.Object, global::Android.Views.View.IOnLongClickListener
    {
        Renderers.GestureImageCellRenderer renderer;

        /// <summary>
        /// Only the renderer is kept; the cell view passed in is not stored.
        /// </summary>
        public GestureImageCellLongClickListener(global::Android.Views.View cell, Renderers.GestureImageCellRenderer renderer)
        {
            this.renderer = renderer;
        }

        /// <summary>
        /// Flashes the row orange for 0.4 s, notifies the renderer, and returns true to consume the
        /// long press.
        /// </summary>
        public bool OnLongClick(global::Android.Views.View view)
        {
            view.SetBackgroundColor(Xamarin.Forms.Color.Orange.ToAndroid());
            
            Device.StartTimer(TimeSpan.FromSeconds(0.4f), () => {
                view.SetBackgroundColor(Xamarin.Forms.Color.White.ToAndroid());
                return false;
            });
            
            renderer.WillLongPress();
            
            return true;
        }
    }
}
