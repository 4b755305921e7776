/*
 * Callback signature that reports success and the picked ImageSource.
 */
using Xamarin.Forms;

namespace BeldaTra.Interfaces
{
	public delegate void PickerFinished(bool success, ImageSource image);
}
