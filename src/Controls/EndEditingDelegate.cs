/*
 * A void callback signature with no parameters, named for the end of editing.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Controls
{
	public delegate void EndEditingDelegate();
}
