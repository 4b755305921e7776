using System.Runtime.CompilerServices;
using BeldaTra.Enums;

namespace BeldaTra.Controls
{
}
