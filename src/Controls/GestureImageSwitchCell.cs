/*
 * An image cell with an on/off state. Setting On stores the value and then raises ValueChanged
 * with it, if a handler is attached.
 */
using Xamarin.Forms;

namespace BeldaTra.Controls
{
    public class GestureImageSwitchCell : GestureImageCell
    {
        // state
        private bool _on;

        public GestureImageSwitchCell() : base()
        {
        }

        public event SwitchValueChangedDelegate ValueChanged;

        public bool On
        {
            get
            {
                return _on;
            }

            set
            {
                // The field is written before the event fires, so handlers that read On see the
                // new value. Setting the same value again still raises the event.
                _on = value;
                if (ValueChanged != null)
                    ValueChanged(value);
            }
        }
    }
}
