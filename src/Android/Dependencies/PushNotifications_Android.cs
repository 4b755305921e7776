using Parse;
using BeldaTra.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.PushNotifications_Android))]
namespace BeldaTra.Android.Dependencies
{
    /// <summary>
    /// Turns pushes on or off through the "enabled" flag of this device's Parse installation,
    /// the flag LoginPage sets up.
    /// </summary>
    public class PushNotifications_Android : IPushNotifications
    {
        public PushNotifications_Android()
        {
        }

        public void Subscribe()
        {
            SetEnabled(true);
        }

        public void Unsubscribe()
        {
            SetEnabled(false);
        }

        async void SetEnabled(bool enabled)
        {
            var installation = ParseInstallation.CurrentInstallation;
            if (installation == null)
                return;
            installation["enabled"] = enabled;
            await installation.SaveAsync();
            Xamarin.Forms.DependencyService.Get<ILocalStorage>().SaveStringSecure(installation.ObjectId, "PARSE_OBJ_ID");
        }
    }
}
