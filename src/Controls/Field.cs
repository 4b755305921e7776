using Xamarin.Forms;
using BeldaTra.Misc;

namespace BeldaTra.Controls
{
}
