/*
 * Contract with one method that copies a string to the clipboard.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface IClipboard
	{
		void Copy(string s);
	}
}
