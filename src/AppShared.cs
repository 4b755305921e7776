using Xamarin.Forms;
using BeldaTra.Pages;
using BeldaTra.Interfaces;
using BeldaTra.Misc;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using BeldaTra.Core;
using Newtonsoft.Json;
using XLabs.Forms.Controls;
using RestSharp;

namespace BeldaTra
{
    /// <summary>
    /// Handler signatures for app lifecycle notifications: entering background, returning to
    /// foreground and finishing launch.
    /// </summary>
    public delegate void OnEnterBackgroundDelegate();
    public delegate void OnEnterForegroundDelegate();
    public delegate void OnFinishedLaunchingDelegate();
		
    /// <summary>
    /// The installed client's version, from the package.
    /// </summary>
    public class ClientPlatform
    {
        public string GetClientVersion()
        {
            return App.AndroidMainActivity.PackageManager.GetPackageInfo(App.AndroidMainActivity.PackageName, 0).VersionName;
        }

        /// <summary>
        /// The running client is the current one; there is no store to ask for a newer one.
        /// </summary>
        public string GetCurrentClientVersion()
        {
            return GetClientVersion();
        }
    }

    /// <summary>
    /// Keyboard return-key styles a text entry can request.
    /// </summary>
    public enum ReturnKeyType
    {
        Default,
        Next,
        Go,
        Done
    }
}
