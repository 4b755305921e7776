/*
 * Shows a text-entry alert on behalf of CustomAlertView_Android, over a transparent, portrait-only
 * activity. OnCreate loads the title, message, button titles and placeholder, then BeginActivity
 * builds a non-cancelable AlertDialog around an EditText. Each button handler reports back through
 * the static CustomAlertView_Android.staticThis: the neutral button reports the typed text and the
 * positive button reports a cancel. Either handler then dismisses the dialog and finishes the
 * activity.
 */
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Text.Method;
using Android.Views.InputMethods;
using Android.Views;
using Android.Content.PM;


using Newtonsoft.Json.Linq;

using BeldaTra.Android.Dependencies;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Android.Activities
{
    [Activity (Theme="@style/Theme.Transparent", MainLauncher = false, ScreenOrientation = ScreenOrientation.Portrait)]
    public class CustomAlertActivity : Activity
    {
        #region Variables

        private EditText input;
        private AlertDialog.Builder builder;
        private Dialog dialog;

        private string title;
        private string message;
        private string[] otherButtons;
        private string cancelButton;
        private string placeholder;

        #endregion

        public CustomAlertActivity()
        {
        }

        /// <summary>
        /// On a first launch the values come from the Intent extras; on re-creation they come from
        /// the saved-state bundle. Both use the keys that PresentTextEntry writes.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The window is made transparent so only the dialog appears over the screen
            // underneath.
            Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            if (savedInstanceState == null)
            {
                Bundle extras = Intent.Extras;
                // With no extras it logs and returns before BeginActivity, so no dialog is built.
                if (extras == null)
                {
                    MainDispatch.LogInfo("Cannot Invok Custom Alert Activity. Extras is null.");
                    return;
                }

                title = extras.GetString("ALERT_TITLE");
                message = extras.GetString("ALERT_MESSAGE");
                cancelButton = extras.GetString("ALERT_CANCEL_TITLE");
                placeholder = extras.GetString("ALERT_PLACEHOLDER");
                otherButtons = extras.GetStringArray("ALERT_EXTRA_BUTTONS");
            }
            else
            {
                title = savedInstanceState.GetString("ALERT_TITLE");
                message = savedInstanceState.GetString("ALERT_MESSAGE");
                cancelButton = savedInstanceState.GetString("ALERT_CANCEL_TITLE");
                placeholder = savedInstanceState.GetString("ALERT_PLACEHOLDER");
                otherButtons = savedInstanceState.GetStringArray("ALERT_EXTRA_BUTTONS");
            }

            BeginActivity();
        }

        private void BeginActivity()
        {
            input = new EditText(this);

            builder = new AlertDialog.Builder(this);
            builder.SetTitle(title);
            builder.SetMessage(message);
            // Back presses and touches outside the dialog do not close it, so only the two button
            // handlers end the alert.
            builder.SetCancelable(false);


            // An AlertDialog has one neutral slot, so each call replaces the one before and only
            // the last extra button appears. With no array passed, there is none.
            foreach (string extraButton in otherButtons ?? new string[0])
            {
                builder.SetNeutralButton(extraButton, (a, b) => SelectedNeutralButton(extraButton));
            }


            // The cancel title is placed in the positive slot, and pressing it reports a cancel
            // rather than the input.
            builder.SetPositiveButton(cancelButton, (a, b) => SelectedCancelButton());
            input.SetRawInputType(global::Android.Text.InputTypes.TextFlagNoSuggestions);
            // The placeholder is set as real text, not as a hint, so submitting without edits
            // returns the placeholder itself.
            input.Text = placeholder;
            builder.SetView(input);

            dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// The text in the input is reported whatever the button's name is. The callback is skipped
        /// when staticThis is null, but the dialog is still closed.
        /// </summary>
        private void SelectedNeutralButton(string buttonName)
        {
            if (CustomAlertView_Android.staticThis != null)
            {
                CustomAlertView_Android.staticThis.SubmittedAlert(input.Text);
            }

            dialog.Dismiss();
            Finish();
        }

        /// <summary>
        /// Reports a cancel, with no text, to the waiting alert view, then closes the dialog the
        /// same way as the neutral button.
        /// </summary>
        private void SelectedCancelButton()
        {
            if (CustomAlertView_Android.staticThis != null)
            {
                CustomAlertView_Android.staticThis.CancelledAlert();
            }

            dialog.Dismiss();
            Finish();
        }
    }
}
