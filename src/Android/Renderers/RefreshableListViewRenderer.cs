/*
 * Exports a renderer for RefreshableListView that adds nothing to ListViewRenderer. Its row
 * behavior comes from the cell renderers.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Controls;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.RefreshableListView), typeof(BeldaTra.Android.Renderers.RefreshableListViewRenderer))]

namespace BeldaTra.Android.Renderers
{
    public class RefreshableListViewRenderer : ListViewRenderer
    {
        public RefreshableListViewRenderer() : base()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
        }
    }
}
