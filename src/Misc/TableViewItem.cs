/*
 * Holds the data for one list row: a title, a shortened detail text, an image URL or local image
 * name, colours, and an untyped Storage slot for the caller's own object.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace BeldaTra.Misc
{
		public class TableViewItem
		{
				private string _detail = "";
				public TableViewItem() { }
				public string Title { get; set; }
				/// <summary>
				/// Text longer than 40 characters is cut to its first 40 and " [...]" is appended,
				/// so a 50-character text is stored as 46 characters. The getter returns only that
				/// shortened form, or an empty string if Detail was never set. Setting null throws
				/// when Length is read.
				/// </summary>
				public string Detail { get
                                {
                                    return _detail;
                                }
                                     set
                                     {
                                         var detail = value;
                                         if (detail.Length > 40)
                                         {
                                             detail = detail.Remove(40, detail.Length - 40);
                                             detail = detail + " [...]";
                                             _detail = detail;
                                         }
                                         else
                                         _detail = detail;
                                         
                                    }
                             }
				public string ImageUrl { get; set; }
				public object Storage { get; set; }
				/// <summary>
				/// Both colours default to white until set.
				/// </summary>
				private Color _cellColor = Color.White;  
				public Color CellColor
				{
					get
					{
						return _cellColor;
					}
					set
					{
						_cellColor = value;
					}
				}
				public string SubDetailText { get; set; }
				private Color _subDetailTextColor = Color.White;
				public Color SubDetailtextColor
				{
					get
					{
						return _subDetailTextColor;
					}
					set
					{
						_subDetailTextColor = value;
					}
				}
        public string LocalImageName
        {
            get;
            set;
        }
		}
}
