/*
 * Contract for a left bar button that is added with a title, hidden or shown, and reports taps
 * through Clicked.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public delegate void LeftBarButtonTappedDelegate();

	public interface ILeftBarButton
	{
		event LeftBarButtonTappedDelegate Clicked;

		void AddLeftBarButton(string title);
		void HideLeftBarButton();
		void ShowLeftBarButton();
	}
}
