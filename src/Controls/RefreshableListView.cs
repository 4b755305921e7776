/*
 * A Xamarin.Forms list view that mostly relays calls: most of its public methods raise the
 * matching event only when a handler is attached, so the owning controller can react to taps, long
 * presses, swipe actions, deletes and scrolling. Pull-to-refresh is wired in both constructors so
 * that pulling raises DidRefresh, and the controller later calls EndRefreshing to stop the spinner
 * and scroll back to the top. Reload installs a list of TableViewItem as rows, drawn by
 * FeedImageCell. AddItems appends to that same list, so Reload must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using BeldaTra.Misc;
using BeldaTra.Core;
using BeldaTra.Utils;

namespace BeldaTra.Controls
{
		public class RefreshableListView : ListView
		{
				public event SetSpinnerVisibilityDelegate WillSetSpinnerVisibility;
				public List<TableViewItem> TableItems { get; set; }
				public int NumberOfRows { get; set; }
				public string CellID{ get; set; }
				public string[] ActionItems { get; private set; }
				public Color[] ActionItemBackgrounds { get; private set; }
				public bool ShowDisclosureIcon { get; private set; }
				public bool CanLongTab { get; set; }
				public event LongPressDelegate DidLongPress;
				public event WillDeleteRowDelegate WillDeleteRow;
				public event PullRefreshDelegate DidRefresh;
				public event EndRefreshDelegate WillEndRefresh;
				public event ForceRefreshDelegate WillForceRefresh;
				public event DidScrollDelegate _Scrolled;
				public event SelectedActionButtonDelegate ActionButtonTapped;
				public event ItemTappedDelegate _ItemTapped;
				public event EndEditingDelegate WillEndEditing;
				public event CanHighlightChangedDelegate CanHighlightChanged;
				/// <summary>
				/// Starts empty; the second constructor replaces it with the caller's list as
				/// given.
				/// </summary>
				public List<TableRowIndent> IndentLevels = new List<TableRowIndent>();

				public RefreshableListView(string[] actionItems, Color[] actionItemBackgrounds, string cellId, bool showDisclosure)
				{
						this.ActionItems = actionItems;
						this.ActionItemBackgrounds = actionItemBackgrounds;
						this.CellID = cellId;
						this.ShowDisclosureIcon = showDisclosure;
						// Options
						this.IsPullToRefreshEnabled = true;
						// Runs both on a user pull and on BeginRefresh; it only raises DidRefresh,
						// so loading data and calling EndRefreshing are left to the handler.
						this.RefreshCommand = new Command((object obj) => {
								// Call the delegate method
								if (DidRefresh != null)
										DidRefresh();
						});
				}
				/// <summary>
				/// Same setup as the first constructor, plus the row indentation levels.
				/// </summary>
				public RefreshableListView (string[] actionItems, Color[] actionItemBackgrounds, string cellId, bool showDisclosure, List<TableRowIndent> indents)
				{
						this.ActionItems = actionItems;
						this.ActionItemBackgrounds = actionItemBackgrounds;
						this.CellID = cellId;
						this.ShowDisclosureIcon = showDisclosure;
						this.IndentLevels = indents;
						// Options
						this.IsPullToRefreshEnabled = true;
						this.RefreshCommand = new Command((object obj) => {
								// Call the delegate method
								if (DidRefresh != null)
										DidRefresh();
						});
				}
				public void DeleteRowAtIndex(int row, int section)
				{
						if (WillDeleteRow != null)
								this.WillDeleteRow(row, section);
				}
				private bool canHighlight = true;
				public bool CanHighlightOnSelect
				{
						get
						{
								return canHighlight;
						}
						set
						{
								canHighlight = value;
								// The event fires on every set, even when the value does not
								// change.
								UpdateCanHighlight(value);
						}
				}
				private void UpdateCanHighlight(bool can)
				{
						if (CanHighlightChanged != null)
								CanHighlightChanged(can);
				}
				public void EndEditing()
				{
						if (WillEndEditing != null)
								WillEndEditing();
				}
				public void SelectActionButton(int x, int y)
				{
						if (ActionButtonTapped != null)
								ActionButtonTapped(x, y);
				}
				public void SelectItem(int index)
				{
						if (_ItemTapped != null)
						{
								// The selection is cleared only when a handler is attached;
								// without one, the tap is ignored and the selection stays.
								SelectedItem = null; //this fixes a bug, where the image of the cell is blue until it is clicked again
								_ItemTapped(index);
						}
				}
				/// <summary>
				/// Any exception is only written to the console. For a null list, Count() throws
				/// before any property changes, so the previous rows stay shown.
				/// </summary>
				public void Reload(List<TableViewItem> content)
				{
						try
						{
								// Parse content into Numberofrows and TableItems
								this.NumberOfRows = content.Count();
								// TableItems and ItemsSource refer to the same list object, so
								// items added to TableItems are also in the source.
								this.TableItems = content;
								
								this.ItemsSource = content;
								// Row height is a tenth of the display height, rounded down; a
								// height of 805 gives 80.
								this.RowHeight = (int)Math.Floor(Display.Size.Height * 0.1f);
								// Each cell is given this list view and binds its image, text and
								// detail to the TableViewItem properties of the same names.
								ItemTemplate = new DataTemplate(() =>
								{
										var cell = new FeedImageCell(this);
										cell.SetBinding(ImageCell.ImageSourceProperty, "ImageUrl");
										cell.SetBinding(TextCell.TextProperty, "Title");
										cell.SetBinding(TextCell.DetailProperty, "Detail");
										return cell;
								});
						}
						catch (Exception ex)
						{
								Console.WriteLine(ex.ToString());
						}
				}
				/// <summary>
				/// TableItems must already be set, for example by Reload; the feed items are
				/// converted first and appended in order.
				/// </summary>
				public void AddItems(List<FeedItem> items)
				{
					List<TableViewItem> converted = Utilities.FeedItemsListToTableViewItemList(items);
					for (int i = 0; i < converted.Count; i++)
					{
						TableItems.Add(converted[i]);
					}
					// Reloading with the same list updates NumberOfRows and builds a new template.
					Reload(this.TableItems);
				}
				public void DidScroll(Point offset, Size size)
				{
					if (_Scrolled != null)
						_Scrolled(offset, size);
				}
				/// <summary>
				/// BeginRefresh runs RefreshCommand, which raises DidRefresh.
				/// </summary>
				public void WillRefresh()
				{
					BeginRefresh();
				}
				public void EndRefreshing()
				{
						EndRefresh();
						// Returning false makes this a one-shot timer. After 25 ms it scrolls to
						// the first row with animation; the cast requires ItemsSource to be a List
						// of TableViewItem or null.
						Device.StartTimer(TimeSpan.FromMilliseconds(25d),
								() =>
								{
										List<TableViewItem> items = (List<TableViewItem>)ItemsSource;
										if (items != null && items.Count > 0)
										{
											ScrollTo(items[0], ScrollToPosition.Start, true);
										}
										return false;
								});
				}
				/// <summary>
				/// Also sets IsRefreshing directly, so the spinner shows even if BeginRefresh alone
				/// does not start it.
				/// </summary>
				public void ForceRefresh()
				{
						// Runs RefreshCommand, which raises DidRefresh so the controller can handle the refreshing
						BeginRefresh();
						// Tell the listview to start spinning properly just in case the user has gone too far between pulls
						ShowReloadSpinner();
				}
				public void WillLongPress(FeedImageCell cell)
				{
						if (DidLongPress != null)
								DidLongPress(cell);
				}
				/// <summary>
				/// Changes only the spinner; unlike BeginRefresh, it does not run RefreshCommand or
				/// raise DidRefresh.
				/// </summary>
				public void ShowReloadSpinner()
				{
						IsRefreshing = true;
				}
				public void HideReloadSpinner()
				{
						IsRefreshing = false;
				}
		}
}
