/*
 * A button that holds a selected date plus minimum and maximum dates, and raises an event each
 * time one is assigned. Each property setter stores the value, then calls the matching public
 * Changed method, which raises its event only when there are subscribers. SelectDate writes the
 * field directly but still raises DateSelected. HidePicker and PickerAppeared only raise their
 * events.
 */
using System;using Xamarin.Forms;
namespace BeldaTra.Controls
{
	public class DateTimePicker : Button
	{
		public DateTimePicker ()
		{
			
		}

		#region Events
		public event MinDateChangedDelegate MinimumDateChanged;
		public event MaxDateChangedDelegate MaximumDateChanged;
		public event HidePickerDelegate WillHidePicker;
		public event DateSelectedDelegate DateSelected;
		public event PickerAppearedDelegate PickerDidAppear;
		#endregion

		#region Properties
		private DateTime _minDate;
		public DateTime MinDate
		{
			get{return _minDate;}
			set{
				_minDate = value;
				this.MinDateChanged (value);
			}
		}

		private DateTime _maxDate;
		public DateTime MaxDate
		{
			get{ return _maxDate;}
			set{
				_maxDate = value;
				this.MaxDateChanged (value);
			}
		}

		/// <summary>
		/// Starts at the local time of construction, while MinDate and MaxDate start at DateTime's
		/// default value.
		/// </summary>
		private DateTime _date = DateTime.Now;
		public DateTime Date
		{
			get{ return _date;}
			set{
				_date = value;
				this.DateChanged (value);
			}
		}

		public void DateChanged(DateTime newDate)
		{
			if (this.DateSelected != null)
				this.DateSelected (newDate);
		}

		public void MinDateChanged(DateTime newDate)
		{
			if (this.MinimumDateChanged != null)
				this.MinimumDateChanged (newDate);
		}

		public void MaxDateChanged(DateTime newDate)
		{
			if (this.MaximumDateChanged != null)
				this.MaximumDateChanged (newDate);
		}

		/// <summary>
		/// Ends the same way as assigning Date: the field is set and DateSelected fires once.
		/// </summary>
		public void SelectDate(DateTime date)
		{
			this._date = date;
			if (this.DateSelected != null) {
				DateSelected (date);
			}
		}

		public void HidePicker()
		{
			if (this.WillHidePicker != null) {
				WillHidePicker ();
			}
		}

		public void PickerAppeared()
		{
			if (this.PickerDidAppear != null) {
				PickerDidAppear ();
			}
		}
		#endregion
	}
}
