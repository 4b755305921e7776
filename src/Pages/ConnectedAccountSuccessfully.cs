/*
 * A void callback signature with no parameters, named for a successfully connected account.
 */
using BeldaTra.Core;
using BeldaTra.Controls;
using System.Runtime.CompilerServices;

namespace BeldaTra.Pages
{
	public delegate void ConnectedAccountSuccessfully();
}
