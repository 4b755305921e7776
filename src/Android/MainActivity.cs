using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using BeldaTra.Pages;
using BeldaTra.Android.Dependencies;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Android
{
	/// <summary>
	/// The launcher activity: starts Forms, sizes the Display and loads the App. Reload shows
	/// App.GetMainPage again (after log-in and log-out), and a camera or gallery result goes to
	/// the page that asked for it.
	/// </summary>
	[Activity (Label = "BeldaTra", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait)]
	public class MainActivity : FormsApplicationActivity, IAndroidNavigationManager
	{
		public float ScreenDensity;
		public ProgressDialog currentModalPopup;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			Forms.Init (this, bundle);

			// A crash is written to the dispatch log, and the next start reports it.
			AndroidEnvironment.UnhandledExceptionRaiser += (sender, e) => MainDispatch.LogCrash (e.Exception);

			var metrics = Resources.DisplayMetrics;
			ScreenDensity = metrics.Density;
			Display.SetScreenSize (metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density);

			LoadApplication (new App (this));
		}

		public void Reload ()
		{
			Xamarin.Forms.Application.Current.MainPage = App.GetMainPage (this);
		}

		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);
			MediaPicker_Android.FinishedPicking (this, resultCode == Result.Ok ? data : null);
		}
	}
}
