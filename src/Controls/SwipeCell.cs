/*
 * Callback signature for a row about to be deleted, identified by row and section index.
 */
using Xamarin.Forms;

using BeldaTra.Controls;

namespace BeldaTra.Controls
{
	public delegate void WillDeleteRowDelegate(int row, int section);
}
