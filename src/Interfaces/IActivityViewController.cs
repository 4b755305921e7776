 
/*
 * Contract for an activity sheet that is initialised with data and app activity ids and then
 * shown. DidPerformActivity takes the same id and data arguments that PerformedActivity delivers.
 */
using Xamarin.Forms;
using BeldaTra.Core;

namespace BeldaTra.Interfaces
{
	public delegate void PerformedActivityDelegate(string id, string data);

	public interface IActivityViewController
	{
		event PerformedActivityDelegate PerformedActivity;

		void Init(string data, string[] appActivityIds);
		void Show();
		void DidPerformActivity(string id, string data);
	}
}
