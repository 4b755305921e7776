/*
 * Part of StorytellingTab. Tapping the profile shows a fixed error alert and then pops the page.
 * PromptForImage lets the user add a photo from the library or the camera through the IMediaPicker
 * dependency, setting two page flags first.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BeldaTra.Android;
using BeldaTra.Android.Renderers;
using BeldaTra.Controls;
using BeldaTra.Interfaces;
using System;
using Xamarin.Forms;
using Android.Graphics;
using Android.Util;
using Android.Provider;
using BeldaTra.Misc;
using BeldaTra.Core;
using XLabs.Forms.Controls;
using System.Runtime.Serialization.Json;

namespace BeldaTra.Pages
{
	public partial class StorytellingTab : PerformantContentPage
	{
		#region BrandProfile AND Overlay
		/// <summary>
		/// Always reports failure and leaves the page, whatever was tapped.
		/// </summary>
		async void ProfileTapped()
		{
			await DisplayAlert("Oops!", "We couldn't load that Upcoming Post. Please try again later.\n(Error Code: broadway)", "OK");
			await Navigation.PopAsync();
		}

		async void PromptForImage()
		{
			var options = new string[] { "From Library", "From Camera" };
			var selectedOption = await DisplayActionSheet ("Add a Photo", "Cancel", null, options);

			var dependency = DependencyService.Get<IMediaPicker> ();

			if (selectedOption == "From Library") {
				// Both choices set InPhotoView and suppressReload before the picker opens. Cancel
				// or dismissing leaves both flags unchanged.
				InPhotoView = true;
				this.suppressReload = true;
				dependency.ShowImageLibrary (true);
			}
			else if (selectedOption == "From Camera")
			{
				InPhotoView = true;
				this.suppressReload = true;
				dependency.ShowPhotoTaker();
			}
		}
		#endregion
	}
}
