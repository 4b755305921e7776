using BeldaTra.Core;
using BeldaTra.Controls;
using System.Runtime.CompilerServices;
using WebViewControl = BeldaTra.Controls.WebView;

namespace BeldaTra.Pages
{
	/// <summary>
	/// Raised once an account connection succeeds.
	/// </summary>
	public delegate void ConnectedAccountSuccessfully();
}
