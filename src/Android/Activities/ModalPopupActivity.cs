/*
 * Covers the screen with an indeterminate, non-cancelable "Loading..." dialog inside a transparent
 * activity. It publishes itself through staticThis and the dialog through the main activity's
 * currentModalPopup, so other code can close it. On creation it clears the loading indicator's
 * starting flag. If an end was already requested with endWhenCreated, it closes at once.
 */
using Android.App;
using Android.OS;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Content.PM;

using BeldaTra.Misc;

namespace BeldaTra.Android.Activities
{
    [Activity (Theme="@style/Theme.Transparent", MainLauncher = false, ScreenOrientation = ScreenOrientation.Portrait)]
    public class ModalPopupActivity : Activity
    {
        #region Variables

        public static ModalPopupActivity staticThis;

        ProgressDialog dialog;

        #endregion

        public ModalPopupActivity()
        {
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            dialog = new ProgressDialog(this);
            dialog.SetTitle("Loading...");
            dialog.Indeterminate = true;
            dialog.SetCancelable(false);
            dialog.Show();

            staticThis = this;

            App.AndroidMainActivity.currentModalPopup = dialog;

            var indicator = (Dependencies.ModalLoadingIndicator_Android)Xamarin.Forms.DependencyService.Get<BeldaTra.Interfaces.IModalLoadingIndicator>();
            indicator.starting = false;
            // A dismissal requested while the activity was still starting is carried out here, and
            // staticThis is cleared because the popup is already gone.
            if (indicator.endWhenCreated)
            {
                indicator.endWhenCreated = false;
                DismissDialog();
                staticThis = null;
            }
        }

        /// <summary>
        /// Closes the dialog before finishing the activity that hosts it.
        /// </summary>
        public void DismissDialog()
        {
            dialog.Dismiss();
            this.Finish();
        }
    }
}
