/*
 * Platform contract that exposes a single Reload operation.
 */
namespace BeldaTra.Interfaces
{
	public interface IAndroidNavigationManager
	{
		void Reload();
	}
}
