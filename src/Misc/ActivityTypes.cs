/*
 * Holds three static readonly action identifier strings that share one prefix; apart from these
 * the class has only an empty public constructor.
 */
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace BeldaTra.Misc
{
    public class ActivityTypes
	{
		public ActivityTypes ()
		{
		}

		public static readonly string CreatePost = "com.BeldaTra.MobilePlatform.Activities.CreatePost";
		public static readonly string OpenInSafari = "com.BeldaTra.MobilePlatform.Activities.OpenInSafari";
		public static readonly string CopyToClipboard = "com.BeldaTra.MobilePlatform.Activities.CopyToClipboard";
	}
}
