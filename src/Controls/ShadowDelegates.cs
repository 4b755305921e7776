/*
 * Signatures for adding, removing and configuring a drop shadow.
 */
using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using BeldaTra.Misc;
using BeldaTra.Enums;

namespace BeldaTra.Controls
{
	/// <summary>
	/// Because the default comes from this delegate's declaration, invoking it without an argument
	/// passes false for force.
	/// </summary>
	public delegate void AddDropShadowDelegate(bool force = false);

	public delegate void RemoveShadowDelegate();

	public delegate void SetShadowPropertiesDelegate(float radius, Point offset);
}
