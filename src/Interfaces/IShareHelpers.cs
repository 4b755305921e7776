using Xamarin.Forms;

namespace BeldaTra.Interfaces
{
	public interface IShareHelpers
	{
		/// <summary>
		/// Copies the image when there is one, otherwise the text.
		/// </summary>
		void CopyToClipboard(string text, ImageSource image);
	}
}
