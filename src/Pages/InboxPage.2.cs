using Xamarin.Forms;
using BeldaTra.Extensions;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using BeldaTra.Controls;
using BeldaTra.Twitter;
using BeldaTra.Facebook;
using BeldaTra.Misc;
using System.Runtime.CompilerServices;
using BeldaTra.Simulator;

namespace BeldaTra.Pages
{
	/// <summary>
	/// tabIndex picks the tab that gets the notification bubble text.
	/// </summary>
	public delegate void WillSetNotificationBubbleForTabDelegate(string notification, int tabIndex);
}
