using System;
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface IModalLoadingIndicator
	{
		/// <summary>
		/// message may be null.
		/// </summary>
		void Start(string message = null);

		void End();

		/// <summary>
		/// Shows a success state in place of a plain end.
		/// </summary>
		void Success();

		/// <summary>
		/// Ends the indicator, shows message when there is one, then runs then.
		/// </summary>
		void Stop(string message, Action then);
	}
}
