/*
 * Picker contract: Show takes option labels and an optional data array, ItemSelected returns an
 * item with its data, and Hide and isShown control and report visibility.
 */
using Xamarin.Forms;
using BeldaTra.Core;

namespace BeldaTra.Interfaces
{
	public delegate void DidSelectPickerItemDelegate(string item, string data);

	public interface ICustomPicker
	{
		bool isShown();
		void Show(string[] options, string[] data = null);
		void Hide();
		event DidSelectPickerItemDelegate ItemSelected;
	}
}
