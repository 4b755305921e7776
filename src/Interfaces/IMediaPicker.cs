/*
 * Contract for opening the photo taker or image library, where keepImage defaults to true.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface IMediaPicker
	{
		void ShowPhotoTaker();
		void ShowImageLibrary(bool keepImage = true);
	}
}
