/*
 * Callback signatures for a date control: a selected date, the picker appearing or being hidden,
 * and changes to its minimum or maximum date.
 */
using System;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Controls
{
	public delegate void DateSelectedDelegate(DateTime date);

	public delegate void PickerAppearedDelegate();

	public delegate void MinDateChangedDelegate(DateTime newDate);

	public delegate void MaxDateChangedDelegate(DateTime newDate);

	public delegate void HidePickerDelegate();

}
