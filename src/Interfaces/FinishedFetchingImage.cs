/*
 * Callback signatures that deliver one fetched image, a list of library thumbnails, or an item
 * count.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace BeldaTra.Interfaces
{
	public delegate void FinishedFetchingImage(ImageSource image);

	public delegate void FinishedFetchingLibraryImages(List<ImageSource> thumbs);

	public delegate void LibraryItemsDelegate(int count);
}
