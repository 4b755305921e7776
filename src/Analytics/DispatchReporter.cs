/*
 * Uploads the previous run's dispatch log as a crash report on a thread-pool thread. It sends only
 * when a crash was flagged and the log is non-empty. The local crash state is reset only after
 * both uploads succeed, so a failed attempt leaves the flag set for a later call to retry.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Interfaces;
using Parse;
using Xamarin.Forms;

namespace BeldaTra.Analytics
{
    public class DispatchReporter
    {
        public DispatchReporter ()
        {
        }

        public static void Report ()
        {
            // Report returns at once; the async lambda runs detached, so callers cannot await it
            // or see its outcome.
            ThreadPool.QueueUserWorkItem (async (a) => {
                bool crashedLastRun = DependencyService.Get<ILocalStorage>().GetBoolForKey("CRASHED_LAST_RUN");
                string log = MainDispatch.ReadLog();

                try {
                    // Both conditions are required: a crash flag with an empty log sends nothing
                    // and leaves the flag set.
                    if( !string.IsNullOrEmpty(log) && crashedLastRun ) {
                        var logFile = new ParseFile (string.Format ("dispatch_log_{0}.txt", Guid.NewGuid ().ToString ()), new MemoryStream (Encoding.UTF8.GetBytes (log)));

                        await logFile.SaveAsync ();

                        var dispatchObject = new ParseObject ("DispatchReports");
                        dispatchObject ["crashed"] = crashedLastRun;
                        dispatchObject ["dispatchFile"] = logFile;
                        dispatchObject ["resolved"] = false;
                        dispatchObject ["user"] = ParseUser.CurrentUser;

                        await dispatchObject.SaveAsync ();

                        // Cleanup runs only after both saves complete; an exception from either
                        // save jumps to the empty catch and skips it.
                        MainDispatch.ClearDispatch ();
                        DependencyService.Get<ILocalStorage>().SaveBool(false, "CRASHED_LAST_RUN");
                        DependencyService.Get<ILocalStorage>().SaveString(DateTime.Now.ToString("O"), "LAST_DISPATCH_REPORT");
                        MainDispatch.LogInfo("Sent Dispatch Report with Crash Data.");
                    }
                } catch {}
            }
            );
        }
    }
}
