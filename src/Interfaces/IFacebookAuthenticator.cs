/*
 * Contract that starts Facebook login, with DidAuthUser delivering the resulting FBUserData.
 */
using BeldaTra.Facebook;

namespace BeldaTra.Interfaces
{
	public interface IFacebookAuthenticator
	{
		event DidAuthenticateUserDelegate DidAuthUser;
		void PresentLoginViewOrLogin();
	}

	public delegate void DidAuthenticateUserDelegate(FBUserData data);
}
