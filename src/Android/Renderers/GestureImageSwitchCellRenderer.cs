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
    /// Builds the same view as GestureImageCellRenderer, including its long-press listener, with a
    /// switch in the row that follows the cell's On, and the row's opacity from SetAlpha.
    /// </summary>
    public class GestureImageSwitchCellRenderer : GestureImageCellRenderer
    {
        private GestureImageSwitchCell imageCell;
        private global::Android.Widget.Switch toggle;

        public GestureImageSwitchCellRenderer()
        {
        }

        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);

            imageCell = (GestureImageSwitchCell)item;
            toggle = new global::Android.Widget.Switch(context);
            toggle.Checked = imageCell.On;
            toggle.CheckedChange += CheckValueChanged;
            imageCell.ValueChanged += ImageCell_ValueChanged;
            imageCell.WillSetAlpha += (float alpha) => { cell.Alpha = alpha; };
            ((ViewGroup)cell).AddView(toggle);

            return cell;
        }


        void ImageCell_ValueChanged(bool val)
        {
            toggle.Checked = val;
        }

        void CheckValueChanged(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // The cell raises ValueChanged on every set, so its own change is not sent back.
            if (imageCell.On != e.IsChecked)
                imageCell.On = e.IsChecked;
        }
    }
}
