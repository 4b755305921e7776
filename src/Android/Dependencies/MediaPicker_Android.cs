/*
 * Launches the Android camera or gallery and routes the picked image back into the shared pages.
 * Both launches use the same request code. FinishedPicking is called from
 * MainActivity.OnActivityResult with null for any result that is not OK. It copies the picked file
 * into the documents folder and then tells whichever page should take it.
 */
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Provider;
using Xamarin.Forms;
using BeldaTra.Interfaces;
using BeldaTra.Pages;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.MediaPicker_Android))]
namespace BeldaTra.Android.Dependencies
{
    /// <summary>
    /// Opens the camera or the gallery. MainActivity.OnActivityResult hands the result to
    /// FinishedPicking, which saves the image where the asking page reads it and tells that page.
    /// </summary>
    public class MediaPicker_Android : IMediaPicker
    {
        const int PickImageRequest = 1;

        public MediaPicker_Android()
        {
        }

        public void ShowPhotoTaker()
        {
            App.AndroidMainActivity.StartActivityForResult(new Intent(MediaStore.ActionImageCapture), PickImageRequest);
        }

        public void ShowImageLibrary(bool keepImage = true)
        {
            var intent = new Intent(Intent.ActionPick);
            intent.SetType("image/*");
            App.AndroidMainActivity.StartActivityForResult(intent, PickImageRequest);
        }

        /// <summary>
        /// data is null when the user cancelled.
        /// </summary>
        public static void FinishedPicking(Activity activity, Intent data)
        {
            string documents = DependencyService.Get<ILocalStorage>().PathToDocumentFolder();
            // The page to tell is the top modal, or the current page of a modal NavigationPage;
            // with no root navigation page nothing is found.
            var modal = App.RootNavigationPage == null ? null : App.RootNavigationPage.Navigation.ModalStack.LastOrDefault();
            var imagePage = modal is NavigationPage ? ((NavigationPage)modal).CurrentPage as ImageManagmentPage : modal as ImageManagmentPage;

            if (imagePage != null)
            {
                if (data != null)
                    File.Copy(data.Data.Path, Path.Combine(documents, "temp_image.jpg"), true);
                // The image page is told on cancel as well, with false and a null image; on
                // success its ImageSource points at the picked file's own path, not at the copy.
                imagePage.PickerDidFinish(data != null, data == null ? null : ImageSource.FromFile(data.Data.Path));
                return;
            }
            if (data == null)
                return;

            File.Copy(data.Data.Path, Path.Combine(documents, "android_temp_image.jpg"), true);
            // Outside the image page, a hub tab on top takes the copy; otherwise the master tab's
            // first child, cast to StorytellingTab, does.
            if (App.TopPage is HubTab)
                ((HubTab)App.TopPage).AddImageFromAndroidCamera();
            else if (App.MasterTab != null)
                ((StorytellingTab)App.MasterTab.Children[0]).AddImageFromAndroidCamera();
        }
    }
}
