using Xamarin.Forms;
using BeldaTra.Misc;
using BeldaTra.Extensions;

namespace BeldaTra.Controls
{
}
