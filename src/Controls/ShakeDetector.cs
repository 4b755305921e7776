using Xamarin.Forms;

namespace BeldaTra.Controls
{
}
