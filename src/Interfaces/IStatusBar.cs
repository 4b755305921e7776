/*
 * Contract with a single Reset operation for the status bar.
 */
namespace BeldaTra.Interfaces
{
	public interface IStatusBar
	{
		void Reset();
	}

}
