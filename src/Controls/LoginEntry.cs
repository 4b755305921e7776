/*
 * A Xamarin.Forms Entry that records a return-key type and a secure-text flag; both are fixed at
 * construction because their setters are private.
 */
using Xamarin.Forms;

namespace BeldaTra.Controls
{
    public class LoginEntry : Entry
    {
        public LoginEntry(ReturnKeyType retType)
        {
            this.ReturnKey = retType;
        }

        public LoginEntry(ReturnKeyType retType, bool secure)
        {
            this.ReturnKey = retType;
            this.SecureText = secure;
        }

        public ReturnKeyType ReturnKey
        {

            get;
            private set;
        }

        public bool SecureText
        {
            get;
            private set;
        }
    }
}
