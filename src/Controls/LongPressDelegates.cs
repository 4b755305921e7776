/*
 * Long-press callback signatures, where only the first passes the pressed FeedImageCell.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Controls
{
	public delegate void LongPressDelegate(FeedImageCell cell);

	public delegate void ImageCellLongPressDelegate();

	public delegate void DidLongClickDelegate();

}
