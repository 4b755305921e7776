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

        public void Start(string message = null)
        {
            App.AndroidMainActivity.StartActivity(new Intent(App.AndroidMainActivity, typeof(ModalPopupActivity)));
        }

        public void End()
        {
            if (ModalPopupActivity.staticThis != null)
            {
                ModalPopupActivity.staticThis.DismissDialog();
                ModalPopupActivity.staticThis = null;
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
