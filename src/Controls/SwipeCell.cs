using Xamarin.Forms;

using BeldaTra.Controls;

namespace BeldaTra.Controls
{
}
