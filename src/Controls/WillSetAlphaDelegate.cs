/*
 * Callback signature that passes an alpha value as a float.
 */
using Xamarin.Forms;

using System.Runtime.CompilerServices;
using BeldaTra.Misc;

namespace BeldaTra.Controls
{
	public delegate void WillSetAlphaDelegate(float alpha);
}
