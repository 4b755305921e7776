/*
 * Renders FeedImageCell rows inside a RefreshableListView. On its first row, the renderer
 * subscribes to the native list's scroll events and forwards them to DidScroll. For each row view
 * it adds long-press, tap and swipe handling, depending on the list's CanLongTab,
 * CanHighlightOnSelect and ActionItems. The listeners briefly flash the row and locate its item by
 * matching the cell's Text against the Title of each entry in TableItems, so duplicate titles
 * resolve to the first match.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Widget;
using Android.Content;
using Android.Views;

using BeldaTra.Misc;
using BeldaTra.Controls;

using static BeldaTra.Analytics.Dispatch;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.FeedImageCell), typeof(BeldaTra.Android.Renderers.FeedImageCellRenderer))]

namespace BeldaTra.Android.Renderers
{
    public class FeedImageCellRenderer : ImageCellRenderer
    {
        #region Properties

        /// <summary>
        /// Ensures the scroll subscription happens only once per renderer. refreshListView is
        /// replaced on every GetCellCore call.
        /// </summary>
        private bool setListScroll;
        private RefreshableListView refreshListView;

        #endregion

        public FeedImageCellRenderer() : base()
        {
        }

        protected override void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnCellPropertyChanged(sender, args);
        }

        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            if (!setListScroll)
            {
                // The cast assumes the row's parent is a native ListView.
                global::Android.Widget.ListView listView = (global::Android.Widget.ListView)parent;
                listView.Scroll += TableScrolled;
                setListScroll = true;
            }

            refreshListView = (RefreshableListView)ParentView;

            // Android keeps one click, long-click and touch listener per view, so setting them on
            // a reused view replaces the earlier ones.
            global::Android.Views.View cell = base.GetCellCore(item, convertView, parent, context);

            if (refreshListView.CanLongTab)
            {
                cell.SetOnLongClickListener(new FeedItemLongClickListener(refreshListView, item));
            }

            if (refreshListView.CanHighlightOnSelect)
            {
                cell.SetOnClickListener(new FeedItemClickListener(refreshListView, item));
            }

            // A left swipe on a row of a list with action buttons taps its first one (the
            // upcoming posts' "Delete"); a pull down on a row refreshes the list.
            if (refreshListView.ActionItems != null && refreshListView.ActionItems.Length > 0)
            {
                var list = refreshListView;
                var feedCell = (FeedImageCell)item;
                var detector = new GestureDetector(context, new SwipeGestureListener(dir =>
                {
                    if (dir == BeldaTra.Enums.SwipeDirection.Left)
                        list.SelectActionButton(0, list.TableItems.FindIndex(i => i.Title == feedCell.Text));
                    else if (dir == BeldaTra.Enums.SwipeDirection.Down && list.IsPullToRefreshEnabled && !list.IsRefreshing)
                        list.BeginRefresh();
                }, () => cell.PerformClick()));
                // The tap callback calls PerformClick, so taps still reach the click listener set
                // above.
                cell.SetOnTouchListener(new GestureTouchListener(detector));
            }

            // Both flags are set so the row receives clicks and long presses even when no listener
            // is attached.
            cell.Clickable = true;
            cell.LongClickable = true;

            return cell;
        }

        /// <summary>
        /// The first visible row is sent as Y and the row count as the height. For example, row 12
        /// of 40 at the top sends Point(0, 12) and Size(0, 40).
        /// </summary>
        void TableScrolled(object sender, AbsListView.ScrollEventArgs e)
        {
            refreshListView.DidScroll(new Xamarin.Forms.Point(0, e.FirstVisibleItem), new Xamarin.Forms.Size(0, e.TotalItemCount));
        }
    }
}

namespace BeldaTra.Android
{
    /// <summary>
    /// Flashes the row orange for 0.4 s and reports the long press of its cell to the list.
    /// </summary>
    public class FeedItemLongClickListener : Java.Lang.Object, global::Android.Views.View.IOnLongClickListener
    {
        RefreshableListView refreshList;
        FeedImageCell feedCell;

        public FeedItemLongClickListener(RefreshableListView listView, Cell cell)
        {
            refreshList = listView;
            feedCell = (FeedImageCell)cell;
        }

        public bool OnLongClick(global::Android.Views.View view)
        {
            view.SetBackgroundColor(Xamarin.Forms.Color.Orange.ToAndroid());

            // Returning false makes the timer run once.
            Device.StartTimer(TimeSpan.FromSeconds(0.4f), () => {
                view.SetBackgroundColor(Xamarin.Forms.Color.White.ToAndroid());
                return false;
            });

            refreshList.WillLongPress(feedCell);

            return true;
        }
    }

    public class FeedItemClickListener : Java.Lang.Object, global::Android.Views.View.IOnClickListener
    {
        RefreshableListView refreshList;
        FeedImageCell feedCell;

        public FeedItemClickListener(RefreshableListView listView, Cell cell)
        {
            refreshList = listView;
            feedCell = (FeedImageCell)cell;
        }

        /// <summary>
        /// Flashes the row light gray for 0.03 s, then selects the first item whose Title equals
        /// the cell's text.
        /// </summary>
        public void OnClick(global::Android.Views.View view)
        {
            view.SetBackgroundColor(Xamarin.Forms.Color.LightGray.ToAndroid());

            Device.StartTimer(TimeSpan.FromSeconds(0.03f), () => {
                view.SetBackgroundColor(Xamarin.Forms.Color.White.ToAndroid());
                return false;
            });

            // If no title matches, the index stays 0 and the first item is selected.
            int itemIndex = 0;

            for (int i = 0; i < refreshList.TableItems.Count; i++)
            {
                if (refreshList.TableItems[i].Title == feedCell.Text)
                {
                    itemIndex = i;
                    break;
                }
            }

            refreshList.SelectItem(itemIndex);
        }
    }
}
