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
        internal bool starting;
        /// <summary>End came while starting: the popup closes as soon as it is created.</summary>
        internal bool endWhenCreated;

        /// <summary>There is one loading dialog: a Start while it is up (or coming up) keeps it.</summary>
        public void Start(string message = null)
        {
            endWhenCreated = false;
            if (starting || ModalPopupActivity.staticThis != null)
                return;
            starting = true;
            App.AndroidMainActivity.StartActivity(new Intent(App.AndroidMainActivity, typeof(ModalPopupActivity)));
        }

        /// <summary>An End that comes before the started dialog is up ends it once it is up.</summary>
        public void End()
        {
            if (ModalPopupActivity.staticThis != null)
            {
                starting = false;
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
            Toast.MakeText(App.AndroidMainActivity, "Success!", ToastLength.Short).Show();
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
