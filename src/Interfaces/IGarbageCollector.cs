/*
 * Contract that exposes one Collect operation for garbage collection.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface IGarbageCollector
	{
		void Collect();
	}
}
