using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Xamarin.Forms;
using BeldaTra.Analytics;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
    /// <summary>
    /// Base page that builds its interface on appearing and drops it on disappearing, forcing
    /// garbage collection each time.
    /// </summary>
    public class PerformantContentPage : ContentPage
    {
		private bool hasCreatedInterface = false;
		private bool contentFromConstructor = false;

        public PerformantContentPage()
        {
            this.Threads = new List<Thread>();
			hasCreatedInterface = false;
        }

        public List<Thread> Threads
        {
            get;
            protected set;
        }

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			if (!hasCreatedInterface)
			{
				// Subclasses build their content in CreateInterface; because OnDisappearing clears
				// the flag for such pages, it runs again on every reappearance.
				contentFromConstructor = Content != null;
				CreateInterface ();
				hasCreatedInterface = true;
			}

			this.Cleanup ();
		}	

		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();

			this.Cleanup ();
			// Content is released on disappearing so memory is freed, and built again on the next
			// appearance; Content set in the constructor is kept.
			if (!contentFromConstructor)
			{
				Content = null;
				hasCreatedInterface = false;
			}
		}

		public void CloseAllThreads()
		{
			if (this.Threads != null && this.Threads.Count > 0)
			{
				// Abort throws inside each running thread; the list is cleared afterwards
				// regardless of outcome.
				for (int i = 0; i < this.Threads.Count; i++)
				{
					if(Threads[i].IsAlive)
                    {
                        Threads[i].Abort();
                    }
				}

                Dispatch.MainDispatch.LogInfo(string.Format("Shut down {0} threads.", Threads.Count));

				Threads.Clear ();
			}
		}

		protected virtual void Cleanup()
		{
            Dispatch.MainDispatch.LogInfo(string.Format("Cleaning up memory ({0} generations)...", System.GC.MaxGeneration));

            // Runs a full managed collection, then the platform collector from the dependency
            // service.
            System.GC.Collect(System.GC.MaxGeneration);

            var garbageCollector = DependencyService.Get<IGarbageCollector>();
            garbageCollector.Collect();
		}

		protected virtual void CreateInterface()
		{
		}
    }
}
