/*
 * Declares an ImageCell subclass that adds no members. Its constructor only calls the base one, so
 * it acts exactly like ImageCell.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BeldaTra.Android.Renderers;
using BeldaTra.Interfaces;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Webkit;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace BeldaTra.Controls
{
    public class IdeasImageCell : ImageCell
    {
        public IdeasImageCell() : base() { }
    }
}
