/*
 * Implements ICustomAlertView on Android. It starts CustomAlertActivity with the alert's text
 * passed as Intent extras and receives the outcome through the static staticThis. Each outcome
 * raises TextAlertDone once, with the text or with null. It then drops all subscribers and clears
 * staticThis, so a caller must subscribe again for every alert.
 */
using Xamarin.Forms;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Views.InputMethods;
using Android.Views;

using BeldaTra.Interfaces;
using BeldaTra.Android.Activities;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.CustomAlertView_Android))]

namespace BeldaTra.Android.Dependencies
{
    public class CustomAlertView_Android : ICustomAlertView
    {
        #region Variables

        public static CustomAlertView_Android staticThis;

        #endregion

        #region Events

        /// <summary>
        /// Raised with the entered text on submit and with null on cancel.
        /// </summary>
        public event UserFinishedTextAlertView TextAlertDone;

        #endregion

        public CustomAlertView_Android()
        {
            // The activity reaches this object through staticThis.
            staticThis = this;
        }

        public void PresentTextEntry(string title, string message, string cancelButton, string placeholder, params string[] otherButtons)
        {
            // A finished alert clears staticThis, so each new alert sets it again.
            staticThis = this;
            Intent alert = new Intent(App.AndroidMainActivity, typeof(CustomAlertActivity));
            alert.PutExtra("ALERT_MESSAGE", message);
            alert.PutExtra("ALERT_TITLE", title);
            alert.PutExtra("ALERT_CANCEL_TITLE", cancelButton);
            alert.PutExtra("ALERT_PLACEHOLDER", placeholder);
            // The extra buttons travel as a string-array extra; a null array arrives as null.
            alert.PutExtra("ALERT_EXTRA_BUTTONS", otherButtons);

            App.AndroidMainActivity.StartActivity(alert);
        }

        /// <summary>
        /// Handlers are removed right after they run, so a second callback for the same alert
        /// raises nothing.
        /// </summary>
        public void CancelledAlert()
        {
            if (TextAlertDone != null)
            {
                TextAlertDone(null);
                TextAlertDone = null;
            }

            staticThis = null;
        }

        /// <summary>
        /// Passes the submitted text to the subscribers, who receive it once before the event is
        /// cleared.
        /// </summary>
        public void SubmittedAlert(string result)
        {
            if (TextAlertDone != null)
            {
                TextAlertDone(result);
                TextAlertDone = null;
            }

            staticThis = null;
        }
    }
}
