using System;
using Android.Content;
using Android.Widget;
using BeldaTra.Interfaces;
using BeldaTra.Android.Activities;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.ModalLoadingIndicator_Android))]
namespace BeldaTra.Android.Dependencies
{
    /// <summary>
    /// Shows the "Loading..." dialog of ModalPopupActivity and dismisses it again.
    /// </summary>
    public class ModalLoadingIndicator_Android : IModalLoadingIndicator
    {
        public ModalLoadingIndicator_Android()
        {
        }

        /// <summary>Start asked for the popup and its activity is not created yet.</summary>
        internal static bool starting;
        /// <summary>End came while starting: the popup closes as soon as it is created.</summary>
        internal static bool endWhenCreated;

        public void Start(string message = null)
        {
            starting = true;
            endWhenCreated = false;
            App.AndroidMainActivity.StartActivity(new Intent(App.AndroidMainActivity, typeof(ModalPopupActivity)));
        }

        public void End()
        {
            if (ModalPopupActivity.staticThis != null)
            {
                ModalPopupActivity.staticThis.DismissDialog();
                ModalPopupActivity.staticThis = null;
            }
            else if (starting)
            {
                endWhenCreated = true;
            }
        }

        public void Success()
        {
            End();
        }

        public void Stop(string message, Action then)
        {
            End();
            if (message != null)
                Toast.MakeText(App.AndroidMainActivity, message, ToastLength.Long).Show();
            then();
        }
    }
}
