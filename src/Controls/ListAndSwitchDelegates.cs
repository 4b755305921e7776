/*
 * Callback signatures that pass a pair of integers, a spinner visibility flag, a highlight-enabled
 * flag or a switch value.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Controls
{
	public delegate void SelectedActionButtonDelegate(int x, int y);

	public delegate void SetSpinnerVisibilityDelegate(bool on);

	public delegate void CanHighlightChangedDelegate(bool enabled);

    public delegate void SwitchValueChangedDelegate(bool val);
}
