/*
 * Contract for showing or hiding a network activity indicator.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface INetworkIndicator
	{
		void Show();

		void Hide();
	}
}
