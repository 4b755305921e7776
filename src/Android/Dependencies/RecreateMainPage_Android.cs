/*
 * Implements IRecreateMainPage on Android by rebuilding the main page; the overload with
 * storytelling data then opens the first tab and fills it.
 */
using Xamarin.Forms;
using BeldaTra.Interfaces;
using BeldaTra.Pages;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.RecreateMainPage_Android))]
namespace BeldaTra.Android.Dependencies
{
    /// <summary>
    /// Rebuilds the main page through MainActivity.Reload.
    /// </summary>
    public class RecreateMainPage_Android : IRecreateMainPage
    {
        public RecreateMainPage_Android()
        {
        }

        public void ReloadMainPage()
        {
            App.AndroidMainActivity.Reload();
        }

        public void ReloadMainPage(string storytellingmessage, ImageSource storytellingImage, bool showPostTut = false)
        {
            App.AndroidMainActivity.Reload();
            // MasterTab is read after the reload; when it is null only the reload happens and the
            // message and image are dropped.
            if (App.MasterTab != null)
            {
                App.MasterTab.CurrentPage = App.MasterTab.Children[0];
                ((StorytellingTab)App.MasterTab.Children[0]).PrePopulateData(storytellingmessage, storytellingImage, null, showPostTut);
            }
        }
    }
}
