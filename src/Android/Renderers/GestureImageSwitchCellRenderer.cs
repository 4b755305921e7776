using Xamarin.Forms;

using BeldaTra.Controls;

using Android.Widget;
using Android.Content;
using Android.Views;

using BeldaTra.Misc;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.GestureImageSwitchCell), typeof(BeldaTra.Android.Renderers.GestureImageSwitchCellRenderer))]

namespace BeldaTra.Android.Renderers
{
    /// <summary>
    /// Builds the same view as GestureImageCellRenderer, including its long-press listener.
    /// </summary>
    public class GestureImageSwitchCellRenderer : GestureImageCellRenderer
    {
        private GestureImageSwitchCell imageCell;

        public GestureImageSwitchCellRenderer()
        {
        }

        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);

            return cell;
        }


        void ImageCell_ValueChanged(bool val)
        {
        }

        void CheckValueChanged(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            imageCell.On = e.IsChecked;
        }
    }
}
