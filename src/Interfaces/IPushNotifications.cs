/*
 * Contract for subscribing to or unsubscribing from push notifications.
 */
namespace BeldaTra.Interfaces
{
	public interface IPushNotifications
	{
		void Subscribe();

		void Unsubscribe();
	}
}
