using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Controls
{
}
