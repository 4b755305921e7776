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
