/*
 * Contract for opening a URL string in the browser.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface IOpenUrl
	{
		void OpenUrlInBrowser(string url);
	}
}
