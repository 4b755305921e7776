/*
 * Keeps an append-only text log in a "dispatch" folder under the app's document folder, reached
 * through the shared MainDispatch instance, which is created on first use. Each Log method builds
 * one line with a round-trip ("O") timestamp, a level word and, for every level except crashes,
 * the declaring type of the method that called it, found from the stack. It appends that line,
 * prefixed with a newline, to the file LogPath returns. LogPath creates the folder and an empty
 * file whenever either is absent. File errors while appending are swallowed.
 */
using System;
using System.IO;
using Xamarin.Forms;
using System.Diagnostics;
using System.Reflection;
using BeldaTra.Interfaces;

namespace BeldaTra.Analytics
{
	/// <summary>
	/// Holds the on-disk diagnostic log; every write appends one line to it.
	/// </summary>
	public class Dispatch
	{
		/// <summary>
		/// Backing field for MainDispatch, filled on the first read.
		/// </summary>
		private static Dispatch _MainDispatch;

		public Dispatch ()
		{

		}

		public static Dispatch MainDispatch
		{
			get
			{
				if (_MainDispatch == null)
				{
					_MainDispatch = new Dispatch();
					return _MainDispatch;
				}
				else
					return _MainDispatch;
			}
			private set
			{
				_MainDispatch = value;
			}
		}

		public static string LogPath
		{
			get
			{
				// Every branch returns the same combined path; the checks only decide whether the
				// folder and an empty file must be created first.
				if (Directory.Exists(Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch")))
				{
					if (File.Exists(Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch", "log.txt")))
					{
						return Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch", "log.txt");
					}
					else
					{
						// CreateText makes an empty file, and closing the writer releases the
						// handle before the path is returned for appending.
						StreamWriter writer = File.CreateText(Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch", "log.txt"));
						writer.Flush();
						writer.Close();

						return Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch", "log.txt");
					}
				}
				else
				{
					Directory.CreateDirectory(Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch"));
					StreamWriter writer = File.CreateText(Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch", "log.txt"));
					writer.Flush();
					writer.Close();

					return Path.Combine(DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "dispatch", "log.txt");
				}
			}
		}

		public void LogCrash(Exception cause)
		{
			// A crash line carries the exception's full text and, unlike the other levels, no
			// caller type.
			var message = string.Format("[DISPATCH {0}] CRASH: {1}", DateTime.Now.ToString("O"), cause.ToString());

			WriteToConsole(message);

			try
			{
				// Appended, not read and written back, so messages logged at the same time from other
				// threads are not lost.
				File.AppendAllText(LogPath, "\n" + message);

				// The flag is saved only if the append succeeded, because a throw from
				// AppendAllText jumps straight to the empty catch.
				DependencyService.Get<ILocalStorage> ().SaveBool (true, "CRASHED_LAST_RUN");
			} catch {
			}
		}

		public void LogInfo(object obj)
		{
			// Frame 1 is LogInfo's caller, e.g. a call from Cleanup logs "[Called by
			// BeldaTra.Pages.PerformantContentPage]", even when the page is a subclass.
			StackFrame frame = new StackFrame (1);

			var method = frame.GetMethod ();
			var type = method.DeclaringType;
			// The placeholders are out of order: {1}, the timestamp, is printed first, then {0},
			// the caller type, then {2}, the object's text.
			var message = string.Format("[DISPATCH {1}] INFO: [Called by {0}] {2}", type, DateTime.Now.ToString("O"), obj.ToString());

			WriteToConsole(message);

			try
			{
				File.AppendAllText(LogPath, "\n" + message);
			} catch {

			}
		}

		public void LogError(object obj)
		{
			StackFrame frame = new StackFrame (1);

			var method = frame.GetMethod ();
			var type = method.DeclaringType;
			var message = string.Format("[DISPATCH {1}] ERROR: [Called by {0}] {2}", type, DateTime.Now.ToString("O"), obj.ToString());

			WriteToConsole(message);

			try
			{
				File.AppendAllText(LogPath, "\n" + message);
			} catch {

			}
		}

		public void LogWarning(object obj)
		{
			// Log skips one more frame, so the logged type is that of LogWarning's caller, not of
			// Dispatch.
			Log("WARNING", obj);
		}

		/// <summary>
		/// Records what the post submission sent, for the CMS side of a failed post.
		/// </summary>
		public void LogCMS(object obj)
		{
			Log("CMS", obj);
		}

		void Log(string level, object obj)
		{
			// Frame 2 is the caller of LogWarning or LogCMS.
			var type = new StackFrame (2).GetMethod ().DeclaringType;
			// {3} is the level word, so LogWarning gives "[DISPATCH time] WARNING: [Called by
			// type] text".
			var message = string.Format("[DISPATCH {1}] {3}: [Called by {0}] {2}", type, DateTime.Now.ToString("O"), obj.ToString(), level);

			WriteToConsole(message);

			try
			{
				File.AppendAllText(LogPath, "\n" + message);
			} catch {

			}
		}

		public string ReadLog()
		{
			// Reading LogPath recreates a missing file, so a log with no lines reads as an empty
			// string.
			if (File.Exists(Dispatch.LogPath))
			{
				return File.ReadAllText(Dispatch.LogPath);
			}
			else
			{
				return string.Empty;
			}
		}

		public void ClearDispatch()
		{
			// The next write or read recreates an empty file through LogPath.
			File.Delete(Dispatch.LogPath);
		}

		private void WriteToConsole(string s)
		{
		}
	}
}
