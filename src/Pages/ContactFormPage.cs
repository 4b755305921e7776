/*
 * Builds a contact page where a transparent editor sits over a placeholder label and a white
 * backing box, and typing hides the placeholder. The Submit toolbar item checks the text and
 * starts a modal loading indicator. A thread-pool work item then reads user details from secure
 * storage, appends them to the escaped message, and POSTs a hand-built JSON object to a Parse REST
 * class endpoint. The response callback moves to the main thread: a body with createdAt pops the
 * page, and anything else ends the indicator and shows an alert. Exceptions raised before the
 * request is sent take the same alert path.
 */
using System;
using System.Net;
using System.Threading;

using Xamarin.Forms;
using BeldaTra.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BeldaTra.Analytics.Dispatch;

using RestSharp;

using Parse;

using BeldaTra.Core;
using BeldaTra.Controls;

namespace BeldaTra.Pages
{
    public class ContactFormPage : PerformantContentPage
    {
        private ExtendedEditor editor;
        /// <summary>
        /// Stays in the layout for the page's lifetime; EditorTextChanged only toggles its opacity.
        /// </summary>
        private Label placeholder;
        private AbsoluteLayout layout;


        public ContactFormPage()
        {
            Title = "Contact Us";

            ToolbarItems.Add(new ToolbarItem("Submit", null, SendContact));

            layout = new AbsoluteLayout();

            editor = new ExtendedEditor { BackgroundColor = Color.Transparent };
            editor.TextChanged += EditorTextChanged;
            editor.Font = Font.OfSize("MuseoSans-300", NamedSize.Large);

            placeholder = new Label { Text = "How can we help you today?", Opacity = 0.8 };
            placeholder.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300italic", NamedSize.Large));

            var paper = new BoxView{ Color = Color.White, BackgroundColor = Color.White };

            // The order of adding sets the stacking: paper at the bottom, placeholder above it,
            // and the editor on top, whose transparent background lets the placeholder show
            // through.
            layout.Children.Add(paper);
            layout.Children.Add(placeholder);
            layout.Children.Add(editor);

            AbsoluteLayout.SetLayoutBounds(paper, new Rectangle(0, 0, Display.Size.Width, Display.Size.Height));
            AbsoluteLayout.SetLayoutBounds(placeholder, new Rectangle(6, 7, Display.Size.Width, Display.Size.Height));
            // The editor is 270 units shorter than the paper and placeholder, which both span the
            // full display size.
            AbsoluteLayout.SetLayoutBounds(editor, new Rectangle(0, 0, Display.Size.Width, Display.Size.Height - 270));

            Content = layout;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focuses on every appearance, including a return to this page from another one.
            editor.Focus();
        }

        private void CancelSelected()
        {
        }

        /// <summary>
        /// Any text at all hides the placeholder, and deleting every character brings it back at
        /// 0.8 opacity.
        /// </summary>
        private void EditorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue.Length > 0)
            {
                placeholder.Opacity = 0;
            }
            else
            {
                placeholder.Opacity = 0.8;
            }
        }

        /// <summary>
        /// JsonConvert.ToString returns a quoted, escaped JSON string literal, and dropping its
        /// first and last characters leaves content that can be spliced between quotes. For
        /// example, a"b becomes "a\"b" (6 chars), and Substring(1, 4) gives a\"b.
        /// </summary>
        private static string EscapeJson(string value)
        {
            var quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }

        private void SendContact()
        {
            // Only null or empty text is rejected; a message of only spaces is still sent.
            if (string.IsNullOrEmpty(editor.Text))
            {
                DisplayAlert("Empty Message", "Let us know of any questions or comments that you may have.", "OK");
            }
            else
            {
                // Each outcome below closes this indicator: Success when a row is created, End on
                // every failure path.
                var load = DependencyService.Get<IModalLoadingIndicator>();
                load.Start(null);
                editor.Unfocus();
                ILocalStorage storage = DependencyService.Get<ILocalStorage>();
                // Read on the main thread before queuing; it becomes the objectId of the
                // installation pointer in the body.
                string installId = storage.GetStringSecure("PARSE_OBJ_ID");

                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        MainDispatch.LogInfo("Uploading User Feedback Form...");

                        // Escaping happens before the footer is added. The footer's "\\n" pieces
                        // are a literal backslash and n, so inside the JSON body they decode to
                        // newlines, just like escaped newlines in the user's own text.
                        var text = EscapeJson(editor.Text);

                        var client = new RestClient("https://api.parse.com");
                        var request = new RestRequest("1/classes/AppFeedback/", Method.POST);
                        request.Parameters.Clear();
                        request.AddHeader("Accept", "application/json");
                        request.AddHeader("X-Parse-Application-Id", "<PARSE_APPLICATION_ID>");
                        request.AddHeader("X-Parse-REST-API-Key", "<PARSE_REST_API_KEY>");
                        request.Credentials = new NetworkCredential("<PARSE_APPLICATION_ID>", "<PARSE_CREDENTIAL_SECRET>");

                        var username = storage.GetStringSecure("USERINFO_UN");
                        var email = string.Empty;
                        // With no stored email, it falls back to the email field of the JSON saved
                        // under LegacyUser and caches it. SaveStringSecure takes the value first
                        // and the key second, so later submissions take the else branch.
                        if (string.IsNullOrEmpty(storage.GetStringSecure("USERINFO_EMAIL")))
                        {
                            //This is a legacy user. Old data stored may include the email
                            var profile = storage.GetStringSecure("LegacyUser");
                            JObject profileObj = JObject.Parse(profile);
                            email = profileObj["email"].ToString();
                            storage.SaveStringSecure(email, "USERINFO_EMAIL");
                        }
                        else
                        {
                            email = storage.GetStringSecure("USERINFO_EMAIL");
                        }
                        // Builds the version label from the Android package's VersionName, for
                        // example 2.1 becomes "2.1 (Android)".
                        string appVersion = App.AndroidMainActivity.ApplicationContext.PackageManager.GetPackageInfo(App.AndroidMainActivity.ApplicationContext.PackageName, 0).VersionName + " (Android)";

                        text = text + "\\n\\n" + "======================" + "\\n\\n" + "Username: " + username + "\\n" + "Email: " + email + "\\n" + "App Version: " + appVersion + "\\n";

                        // Parse REST pointer objects (__type Pointer, objectId, className) link
                        // the row to the installation and the current user. The message goes in as
                        // a JSON string, and addressed starts as false.
                        string body = "{" + "\"installation\":{\"__type\":\"Pointer\",\"objectId\":\"" +
                            installId
                            + "\", \"className\":\"_Installation\"}, " +
                            "\"user\":{\"__type\":\"Pointer\",\"objectId\":\"" +
                            ParseUser.CurrentUser.ObjectId
                            + "\", \"className\":\"_User\"}, " +
                            "\"message\":\"" +
                            text
                            + "\",\"addressed\":false}";

                        request.AddParameter("application/json", body, ParameterType.RequestBody);
                        // ExecuteAsync returns at once, so the surrounding try/catch only covers
                        // work done up to here. The callback runs later, and any UI access inside
                        // it goes through BeginInvokeOnMainThread.
                        client.ExecuteAsync(request, response =>
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // An empty body, as when no response arrives, goes to the fork
                                // alert instead of the JSON check.
                                if (!string.IsNullOrEmpty(response.Content))
                                {
                                    JObject json = null;
                                    try { json = JObject.Parse(response.Content); } catch (JsonReaderException) { }
                                    // Only a response containing createdAt counts as success. Any
                                    // other body, JSON or not, is treated as a failure and the page
                                    // stays open.
                                    if (json != null && json["createdAt"] != null)
                                    {
                                        MainDispatch.LogInfo("User Feedback Submitted Successfully.");

                                        load.Success();
                                        // Leaves the form only after the indicator reports
                                        // success.
                                        await Navigation.PopAsync();
                                    }
                                    else
                                    {
                                        MainDispatch.LogError("Error Submitting User Feedback. Parse.com did not create a row in the table. Response: " + response.Content);

                                        load.End();
                                        await DisplayAlert("Failed to Send Feedback", "An error occured. Please check your internet settings and try again.\n(Error Code: spoon)", "OK");
                                    }
                                }
                                else
                                {
                                    MainDispatch.LogError("Error Submitting User Feedback. Response from Server is Null.");

                                    load.End();
                                    await DisplayAlert("Failed to Send Feedback", "An error occured. Please check your internet settings and try again.\n(Error Code: fork)", "OK");
                                }
                            });
                        });


                    }
                    catch (Exception ex)
                    {
                        // Failures in storage reads, legacy profile parsing, the package lookup or
                        // request setup end up here, and the alert is shown on the main thread.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            MainDispatch.LogError("Error Submitting User Feedback. Exception " + ex);

                            load.End();
                            await DisplayAlert("Failed to Send Feedback", "An error occured. Please check your internet settings and try again.\n(Error Code: knife)", "OK");
                        });
                    }
                });
            }
        }
    }
}
