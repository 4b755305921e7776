/*
 * Renders ExtendedEditor on Android with a transparent background and black text, and forwards
 * long presses through ExtendedEditorLongClickListener. WillSelectText lets shared code focus the
 * editor, raise the soft keyboard and select a range of text. The text-change, completion and
 * focus handlers are subscribed but do nothing.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using BeldaTra.Misc;
using BeldaTra.Controls;
using static BeldaTra.Analytics.Dispatch;

using Android.Graphics;
using Android.Widget;
using Android.Views.InputMethods;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.ExtendedEditor), typeof(BeldaTra.Android.Renderers.ExtendedEditorRenderer))]

namespace BeldaTra.Android.Renderers
{
    public class ExtendedEditorRenderer : EditorRenderer
    {
        private ExtendedEditor editor;

        public ExtendedEditorRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.Editor> e)
        {
            base.OnElementChanged(e);

            // The cast assumes the element is an ExtendedEditor, which is the type this renderer
            // is exported for.
            editor = (ExtendedEditor)Element;

            editor.TextChanged += TextChanged;
            editor.Completed += CompletedEditing;
            editor.Focused += StartedEditing;
            editor.WillSelectText += WillSelectText;

            Control.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
            Control.SetTextColor(global::Android.Graphics.Color.Black);

            Control.SetOnLongClickListener(new ExtendedEditorLongClickListener(editor));
        }

        /// <summary>
        /// Focus is requested before the keyboard and the selection, because the selection is
        /// applied to the focused field. Errors are swallowed: for example, SetSelection(0, 5) on
        /// the text "abc" throws, and the call is simply ignored.
        /// </summary>
        private void WillSelectText(int from, int to)
        {
            try
            {
                Control.RequestFocus();

                InputMethodManager inputMethodManager = App.AndroidMainActivity.GetSystemService(global::Android.Content.Context.InputMethodService) as InputMethodManager;
                // ShowFlags.Forced keeps the keyboard up until it is hidden explicitly.
                inputMethodManager.ShowSoftInput(Control, ShowFlags.Forced);

                Control.SetSelection(from, to);
            }
            catch 
            {
            }
        }

        private void StartedEditing(object sender, FocusEventArgs e)
        {
        }

        private void CompletedEditing(object sender, EventArgs e)
        {
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }
    }
}
