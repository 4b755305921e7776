/*
 * Forwards a native long press on the editor's Android view to ExtendedEditor.DidLongClick.
 */
using System;
using Xamarin.Forms;
using Android.Views;

using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Controls;

namespace BeldaTra.Android
{
    public class ExtendedEditorLongClickListener : Java.Lang.Object, global::Android.Views.View.IOnLongClickListener
    {
        private ExtendedEditor editor;

        public ExtendedEditorLongClickListener(ExtendedEditor editor)
        {
            this.editor = editor;
        }

        public bool OnLongClick(global::Android.Views.View view)
        {
            editor.DidLongClick();
            // Returning true consumes the event, so Android's own long-press handling, such as
            // text selection, does not run.
            return true;
        }
    }
}
