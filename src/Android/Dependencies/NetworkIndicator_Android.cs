using BeldaTra.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.NetworkIndicator_Android))]
namespace BeldaTra.Android.Dependencies
{
    /// <summary>
    /// Android has no status-bar network indicator, so the activity's progress indicator is used.
    /// </summary>
    public class NetworkIndicator_Android : INetworkIndicator
    {
        public NetworkIndicator_Android()
        {
        }

        public void Show()
        {
            App.AndroidMainActivity.SetProgressBarIndeterminateVisibility(true);
        }

        public void Hide()
        {
            App.AndroidMainActivity.SetProgressBarIndeterminateVisibility(false);
        }
    }
}
