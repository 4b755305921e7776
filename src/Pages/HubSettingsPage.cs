/*
 * Shows and edits a hub site's settings. Init builds an absolutely positioned form of editors, a
 * theme picker and two buttons, registers the editors in keyedEntries by label, and calls
 * UpdateUI. UpdateUI's API handler stores the returned JSON in jsonData and fills the editors and
 * picker on the main thread. The image and add-on pages are opened from that JSON, and image
 * choices come back through SetImageChanged. Saving sends the picker title, site uuid, editors and
 * changed images through API.SetHubsiteData; CloseWindow first asks MadeChanges whether the values
 * on screen differ from jsonData.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using System.Globalization;

namespace BeldaTra.Pages
{
    public class HubSettingsPage
        : ContentPage
    {
        /// <summary>
        /// Maps each field label to its editor. UpdateUI fills these editors from jsonData,
        /// MadeChanges compares them with it and SetHubsiteData sends them. Init adds exactly the
        /// eight text fields, and never Theme or the image labels.
        /// </summary>
        Dictionary <string, ExtendedEditor> keyedEntries = new Dictionary<string, ExtendedEditor> ();
        /// <summary>
        /// Set by SetImageChanged and never reset, so once any image is picked MadeChanges always
        /// reports a change.
        /// </summary>
        bool hasChangedImage;
        /// <summary>
        /// Last site data received in UpdateUI, and null until that handler runs. Both button
        /// handlers, MadeChanges and SetHubsiteData test it for null before use.
        /// </summary>
        JObject jsonData;
        
        /// <summary>
        /// Its Title, not SelectedIndex, holds the theme value that MadeChanges compares and
        /// SetHubsiteData sends.
        /// </summary>
        Picker themePicker;

        /// <summary>
        /// Maps JSON field names to URLs for the images passed in the latest SetImageChanged call.
        /// It is null before that call and goes to the API as it stands.
        /// </summary>
        Dictionary<string, string> imageFieldsAndUrls;
		AbsoluteLayout layout;
		/// <summary>
		/// Set only by the first constructor. It switches the toolbar to a Save that keeps the page
		/// open, and is told to SetUpHubsite when data arrives.
		/// </summary>
		NewUserWizardPage newUserWizard;

		/// <summary>
		/// The field is set before Init runs, because Init reads newUserWizard to choose the
		/// toolbar item.
		/// </summary>
		public HubSettingsPage (NewUserWizardPage wiz) {
			newUserWizard = wiz;
			Init ();
		}

		public HubSettingsPage () {
			Init ();
		}

        protected override void OnAppearing ()
        {
            base.OnAppearing ();
        }

        /// <summary>
        /// Takes display labels with image URLs, rewrites the labels as the site's JSON field
        /// names, and stores the pairs both in jsonData and in a fresh imageFieldsAndUrls, so only
        /// this call's images are sent. jsonData must already be loaded, or indexing it throws
        /// NullReferenceException.
        /// </summary>
        public void SetImageChanged (Dictionary <string, string> imageNamesAndUrls) {
            imageFieldsAndUrls = new Dictionary<string, string> ();
            hasChangedImage = true;
            foreach (KeyValuePair <string, string> kv in imageNamesAndUrls) {
                string key = string.Empty;
                // These are the same label-to-field pairs that ManageImages_Clicked uses in
                // reverse; for example, "Logo Image" becomes small_image.
                switch (kv.Key) {
                case "Profile Image":
                    key = "big_image";
                    break;
                case "Logo Image":
                    key = "small_image";
                    break;
                case "Background Image":
                    key = "background_image";
                    break;
                }
                jsonData ["site"] [key] = kv.Value;
                imageFieldsAndUrls.Add (key, kv.Value);
            }
        }

        public void UpdateUI ()
        {
            // Each call creates a new API object with its own handler.
            API api = new API ();
            api.GotHubSiteData += (JObject rootObject) => {
                // The work is posted to the main thread because it changes controls, and by the
                // time it runs keyedEntries and themePicker must already exist.
                Device.BeginInvokeOnMainThread (() => {
					if(newUserWizard != null) {
						newUserWizard.SetUpHubsite ();
					}

					jsonData = rootObject;
                    // Each editor shows its JSON field with every "<br>" turned into a space, so
                    // "Mon-Fri<br>9-5" shows as "Mon-Fri 9-5".
                    foreach (KeyValuePair<string, ExtendedEditor> kv in keyedEntries) {
                        if (kv.Key == "URL") {
                            kv.Value.Text = rootObject ["site"] ["path"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "Title") {
                            kv.Value.Text = rootObject ["site"] ["title"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "Subtitle") {
                            kv.Value.Text = rootObject ["site"] ["byline"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "About") {
                            kv.Value.Text = rootObject ["site"] ["about"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "Hours") {
                            kv.Value.Text = rootObject ["site"] ["hours"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "Address") {
                            kv.Value.Text = rootObject ["site"] ["address"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "Phone") {
                            kv.Value.Text = rootObject ["site"] ["phone"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        } else if (kv.Key == "Website") {
                            kv.Value.Text = rootObject ["site"] ["website"].ToString ();
                            kv.Value.Text = kv.Value.Text.Replace ("<br>", " ");
                        }
                        // The picker rebuild sits inside the editor loop, so it repeats once per
                        // editor. Clearing the items first keeps them from piling up.
                        themePicker.Items.Clear ();
						foreach (JToken j in rootObject["themes"]) {
							string themeName = j.ToString ();
							themeName = themeName.Replace ('_', ' ');
							// Theme ids become display names, so "dark_blue" turns into "Dark
							// Blue". The current theme's name goes into Title, which is where the
							// selection is read from.
							TextInfo ti = new CultureInfo ("en-US", false).TextInfo;
							themeName = ti.ToTitleCase (themeName);

							themePicker.Items.Add (themeName);
							if (j.ToString () == rootObject ["site"] ["theme"].ToString ()) {
								themePicker.Title = themeName;
							}
						}
						// Init added a transparent BoxView after the picker, and it draws over it.
						// Raising the picker puts it back on top so it can be tapped.
						layout.RaiseChild (themePicker);
                    }
                });
            };  
            api.GetHubSiteData ();
        }

        /// <summary>
        /// Builds all controls once. UpdateUI is called first, and the form depends on its
        /// main-thread work running after the controls below exist.
        /// </summary>
        void Init ()
        {
            hasChangedImage = false;
            layout = new AbsoluteLayout ();
            BackgroundColor = Color.FromHex ("efeff5");
            UpdateUI ();

            string[] aryKeysForUI = new string[] {
                "URL",
                "Title",
                "Subtitle",
                "About",
                "Hours",
                "Address",
                "Phone",
                "Website",
                "Theme",
                "Profile Image",
                "Logo Image",
                "Background Image"
            };

            Title = "Hub Site Settings";

			// In the wizard, Save keeps the page open. On its own, the page uses Close, which
			// checks for unsaved edits before leaving.
			if (newUserWizard != null) {
				ToolbarItems.Add (new ToolbarItem ("Save", null, () => {
					SetHubsiteData (false); // false means don't close window.
				}));
			} else {
				ToolbarItems.Add (new ToolbarItem ("Close", null, CloseWindow));
			}


            Button addOnButton = new Button {
                Text = "Manage Add-Ons",
                BackgroundColor = Color.White,
                Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium),
                TextColor = Color.FromHex ("2196F3"),
            };

            addOnButton.Clicked += AddOnButton_Clicked;

            addOnButton.BorderRadius = 0;

            // The buttons sit at fixed tops 50 and 119, above the first field label at 210.
            AbsoluteLayout.SetLayoutBounds (addOnButton, new Rectangle (
                0,
                50,
                Display.Size.Width,
                44
            ));
            layout.Children.Add (addOnButton);


            Button manageImagesButton = new Button {
                Text = "Manage Images",
                BackgroundColor = Color.White,
                Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium),
                TextColor = Color.FromHex ("2196F3"),
            };
            
            manageImagesButton.BorderRadius = 0;

            manageImagesButton.Clicked += ManageImages_Clicked;

            AbsoluteLayout.SetLayoutBounds (manageImagesButton, new Rectangle (
                0,
                119,
                Display.Size.Width,
                44
            ));
            layout.Children.Add (manageImagesButton);

            // Rows are placed by index x, and each row spans 144 units. The editor top is 44x +
            // 100(x + 2) + 50 = 144x + 250, and its label sits 40 higher. URL (x = 0) gets its
            // label at 210 and its editor at 250; Theme (x = 8) gets 1402. The image keys at 9 to
            // 11 add no views.
            for (int x = 0; x < aryKeysForUI.Length; x++) {
                string key = aryKeysForUI [x];

                // About, Hours and Address get editors 80 high; the other text fields get editors
                // 44 high.
                if (key == "About" || key == "Hours" || key == "Address") {
                    ExtendedEditor extendedEditor = new ExtendedEditor {
                        BackgroundColor = Color.White,
                        Font = Font.OfSize ("MuseoSans-300", NamedSize.Default)
                    };

                    AbsoluteLayout.SetLayoutBounds (extendedEditor, new Rectangle (
                        0,
                        ((x * 44) + (100 * (x + 2)) + 50),
                        Display.Size.Width,
                        80
                    ));

                    layout.Children.Add (extendedEditor);
                    keyedEntries.Add (aryKeysForUI [x], extendedEditor);
                }

                if (key == "Title" || key == "Subtitle" || key == "Phone" || key == "Website") {
                    ExtendedEditor extendedEditor = new ExtendedEditor {
                        BackgroundColor = Color.White,
                        Font = Font.OfSize ("MuseoSans-300", NamedSize.Default)
                    };
                    
                    AbsoluteLayout.SetLayoutBounds (extendedEditor, new Rectangle (
                        0,
                        ((x * 44) + (100 * (x + 2)) + 50),
                        Display.Size.Width,
                        44
                    ));

                    layout.Children.Add (extendedEditor);
                    keyedEntries.Add (aryKeysForUI [x], extendedEditor);

                    // Only the 44-high editors get SetScrollEnabled(false, true).
                    extendedEditor.SetScrollEnabled (false, true);
                }

                // The URL row puts the fixed prefix label on a white box in the left 40% and the
                // editor in the right 60%. The label is inset 10 across and 10 down from the row
                // top.
                if (key == "URL") {

                    // fix so it doesn't look transparency-d
                    BoxView bv = new BoxView ();
                    bv.Color = Color.White;

                    AbsoluteLayout.SetLayoutBounds (bv, new Rectangle (
                        0,
                        ((x * 44) + (100 * (x + 2)) + 50),
                        Display.Size.Width * 0.4f,
                        44
                    ));

                    layout.Children.Add (bv);


                    ExtendedEditor extendedEditor = new ExtendedEditor {
                        BackgroundColor = Color.White,
                        Font = Font.OfSize ("MuseoSans-300", NamedSize.Small)
                    };
                    
                    AbsoluteLayout.SetLayoutBounds (extendedEditor, new Rectangle (
                        (Display.Size.Width * 0.4f),
                        ((x * 44) + (100 * (x + 2)) + 50),
                        Display.Size.Width * 0.6f,
                        44
                    ));

                    layout.Children.Add (extendedEditor);
                    keyedEntries.Add (aryKeysForUI [x], extendedEditor);

                    extendedEditor.SetScrollEnabled (false, true);

                    Label likeableHub = new Label {
                        Text = "hubsite.example/",
                        LineBreakMode = LineBreakMode.NoWrap,
                        XAlign = TextAlignment.Start,
                        YAlign = TextAlignment.Start,
                        TextColor = Color.Black
                    };
                    AbsoluteLayout.SetLayoutBounds (likeableHub, new Rectangle (
                        10,
                        ((x * 44) + (100 * (x + 2)) + 60),
                        (Display.Size.Width * 0.4f) - 5,
                        44
                    ));

                    layout.Children.Add (likeableHub);
                }

                if (key == "Theme") {
                    // themePicker is created only here, so later code that uses it depends on Init
                    // having reached the Theme key.
                    themePicker = new Picker ();
                    themePicker.BackgroundColor = Color.White;
                    AbsoluteLayout.SetLayoutBounds (themePicker, new Rectangle (
                        ((Display.Size.Width * 0.1f)),
                        ((x * 44) + (100 * (x + 2)) + 50),
                        Display.Size.Width * 0.8f,
                        44
                    ));

                    themePicker.SelectedIndex = 0;
                    // Copies the chosen item into Title, the value that the rest of the page
                    // reads.
                    themePicker.SelectedIndexChanged += (sender, e) => {
                        themePicker.Title = themePicker.Items [themePicker.SelectedIndex];
                    };

                    layout.Children.Add (themePicker);

                    // fix so it doesn't look transparency-d
                    BoxView bv = new BoxView ();
                    // Added after the picker, this box lies over it until UpdateUI raises the
                    // picker.
                    bv.Color = Color.Transparent;
                    AbsoluteLayout.SetLayoutBounds (bv, new Rectangle (
                        ((Display.Size.Width * 0.1f)),
                        ((x * 44) + (100 * (x + 2)) + 50),
                        Display.Size.Width * 0.8f,
                        100
                    ));

                    layout.Children.Add (bv);
                }

                if (
                    key == "Profile Image" ||
                    key == "Logo Image" ||
                    key == "Background Image"
                ) {
                    // we don't display these here anymore, they are part of "Manage Images"
                } else {
                    // Theme gets a label here too, although it has no entry in keyedEntries.
                    Label label = new Label { Text = key };
                    label.SetValue (Label.FontProperty,
                        Font.OfSize ("MuseoSlab-500", NamedSize.Medium)
                    );
                    
                    AbsoluteLayout.SetLayoutBounds (label, new Rectangle (
                        10,
                        ((x * 44) + (100 * (x + 2)) + 10),
                        Display.Size.Width,
                        20
                    ));

                    layout.Children.Add (label);
                }
            }

            // The ScrollView lets the layout run past the screen, since the Theme row starts at
            // 1402.
            Content = new ScrollView { 
                Content = layout
            };
        }

        /// <summary>
        /// Passes the three current image URLs, under the labels that SetImageChanged maps back,
        /// together with this page.
        /// </summary>
        void ManageImages_Clicked (object sender, EventArgs e)
        {
            if (jsonData != null) {

                Dictionary <string, string> currentImages = new Dictionary<string, string> ();
                currentImages.Add ("Profile Image", jsonData ["site"] ["big_image"].ToString ());
                currentImages.Add ("Logo Image", jsonData ["site"] ["small_image"].ToString ());
                currentImages.Add ("Background Image", jsonData ["site"] ["background_image"].ToString ());

                ImageManagmentPage imgMgmtPage = new ImageManagmentPage (currentImages, this);
                Navigation.PushAsync (imgMgmtPage);
            }
        }


        void AddOnButton_Clicked (object sender, EventArgs e)
        {
            // Each level is checked because the add-on page needs both the site object and
            // allowed_addons as an int. ToObject throws if that value can't be converted.
            if (
                jsonData != null &&
                jsonData ["site"] != null &&
                jsonData ["user"] != null &&
                jsonData ["user"] ["allowed_addons"] != null
            ) {
                AddOnManagmentPage aomp = new AddOnManagmentPage (
                        jsonData ["site"].ToObject<JObject> (),
                        jsonData ["user"] ["allowed_addons"].ToObject<int> (),
                        this);
                Navigation.PushAsync (aomp);
            }
        }

        /// <summary>
        /// With changes, Save passes true so the modal pops only after a successful save, while
        /// Discard pops at once. With no changes the page pops directly.
        /// </summary>
        void CloseWindow ()
        {
            if (MadeChanges ()) {
                // DisplayAlert is awaited, so the prompt runs in an async lambda on the main
                // thread.
                Device.BeginInvokeOnMainThread (async () => {

                    bool response = await DisplayAlert ("Save Changes?", "Would you like to save your changes? Or continue without saving?", "Save Changes", "Discard Changes");
                    if (response) {
                        SetHubsiteData (true);
                    } else {
                        await Navigation.PopModalAsync ();
                    }
                });
            } else {
                Navigation.PopModalAsync ();
            }
        }

        /// <summary>
        /// closeWindow decides whether a successful save also pops the modal. On failure the loader
        /// ends, an alert shows, and the page stays open.
        /// </summary>
        void SetHubsiteData (bool closeWindow)
        {
            // Nothing to save until the site data has arrived.
            if (jsonData == null)
                return;
            IModalLoadingIndicator loader = DependencyService.Get <IModalLoadingIndicator> ();
            loader.Start ("Saving Changes...");

            API api = new API ();
            api.DidSetHubsiteData += (bool ok) => {
                if (ok) {
                    loader.Success ();
					if(closeWindow) {
                    	Navigation.PopModalAsync ();
					}
                } else {
                    loader.End ();
                    DisplayAlert ("Failed to Set Hub Site Data", "Please check your internet settings and try again.\n(Error Code: airplane)", "OK");
                }
            };
            // The theme is sent in display form, such as "Dark Blue". The editors themselves are
            // passed, and imageFieldsAndUrls stays null if no image was set.
            api.SetHubsiteData (
                themePicker.Title,
                jsonData ["site"] ["uuid"].ToString (),
                keyedEntries,
                imageFieldsAndUrls
            );
        }

        /// <summary>
        /// Compares each editor's text with its JSON field and stops at the first difference, then
        /// checks the theme and the image flag.
        /// </summary>
        bool MadeChanges ()
        {
            // Before the site data has arrived nothing can have been changed.
            if (jsonData == null)
                return false;
            bool hasChangedSomething = false;
            foreach (KeyValuePair <string, ExtendedEditor> kv in keyedEntries) {
                if (kv.Key == "URL") {
                    if (kv.Value.Text != jsonData ["site"] ["path"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "Title") {
                    if (kv.Value.Text != jsonData ["site"] ["title"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "Subtitle") {
                    if (kv.Value.Text != jsonData ["site"] ["byline"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "About") {
                    if (kv.Value.Text != jsonData ["site"] ["about"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "Hours") {
                    if (kv.Value.Text != jsonData ["site"] ["hours"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "Address") {
                    if (kv.Value.Text != jsonData ["site"] ["address"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "Phone") {
                    if (kv.Value.Text != jsonData ["site"] ["phone"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                } else if (kv.Key == "Website") {
                    if (kv.Value.Text != jsonData ["site"] ["website"].ToString ()) {
                        hasChangedSomething = true;
                        break;
                    }
                }
            }

            // The title is turned back into an id before comparing: "Dark Blue" becomes
            // "dark_blue", which matches a stored "dark_blue".
            if (themePicker.Title.Replace (' ', '_').ToLower () != jsonData ["site"] ["theme"].ToString ()) {
                hasChangedSomething = true;
            }

            // An image pick counts as a change even if the URLs match the old ones.
            if (hasChangedSomething || hasChangedImage) {
                return true;
            }
            return false;
        }
    }
}
