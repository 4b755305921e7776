/*
 * Drives a started phone through its text screen, checking that the sign-in page shows its fields
 * and buttons, that tapping Sign In with empty fields raises an alert, and that answering OK
 * returns to the page with no error shown.
 */
using BeldaTra.Device;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>The app starts on the sign-in page, and signing in with empty fields is refused.</summary>
    public class StartTests
    {
        [Fact]
        public void StartsOnSignInAndRefusesEmptyFields()
        {
            // The using block disposes the phone when the test ends, even if an assertion fails.
            using (var phone = Phone.Start())
            {
                var screen = phone.Screen();
                Assert.Contains("(LoginPage) ===", screen);
                Assert.Contains("entry 1 \"Username\"", screen);
                Assert.Contains("entry 2 \"Password\" (password)", screen);
                Assert.Contains("button: Sign In", screen);
                Assert.Contains("button: Create Account", screen);

                screen = phone.Tap("Sign In");
                Assert.Contains("alert: Email or Password Invalid", screen);

                // Each call's returned text replaces the screen, so the checks below see only the
                // state after the alert is answered.
                screen = phone.Answer("OK");
                Assert.DoesNotContain("alert:", screen);
                Assert.Contains("(LoginPage) ===", screen);
                Assert.DoesNotContain("error:", screen);
            }
        }
    }
}
