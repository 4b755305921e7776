/*
 * Asks the Java runtime to run garbage collection, which the runtime may treat as a hint, and then
 * logs that the request was made.
 */
using Java.Lang;
using BeldaTra.Interfaces;
using static BeldaTra.Analytics.Dispatch;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.GarbageCollector_Android))]

namespace BeldaTra.Android.Dependencies
{
    public class GarbageCollector_Android : IGarbageCollector
    {
        public GarbageCollector_Android()
        {
        }

        public void Collect()
        {
            JavaSystem.Gc();
            MainDispatch.LogInfo("Cleaned Java Garbage.");
        }
    }
}
