/*
 * Contract for presenting a text-entry alert with a title, message, placeholder and buttons, where
 * TextAlertDone delivers the resulting string.
 */
using Xamarin.Forms;

namespace BeldaTra.Interfaces
{
	public delegate void UserFinishedTextAlertView(string result);

	public interface ICustomAlertView
	{
		event UserFinishedTextAlertView TextAlertDone;

		void PresentTextEntry(string title, string message, string cancelButton, string placeholder, params string[] otherButtons);
	}
}
