using System.IO;
using BeldaTra.Device;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>Signing in, from the sign-in page: log in, password reset, Facebook log-in and linking,
    /// account creation, the new-user wizard, log out and resume, development mode.</summary>
    public class SignInTests
    {
        static string SignIn(Phone phone, string username, string password)
        {
            phone.Type(1, username);
            phone.Type(2, password);
            return phone.Tap("Sign In");
        }

        static string Facebook(Phone phone, string who)
        {
            Assert.Contains("dialog: Log in with Facebook", phone.Tap("facebook_login.png"));
            return phone.Answer("Sign In", who);
        }

        static string LogOut(Phone phone)
        {
            phone.Tap("More");
            phone.Tap("Settings");
            return phone.Tap("Log Out");
        }

        [Fact]
        public void LogsInWithUsernameAndPassword()
        {
            using (var phone = Phone.Start())
            {
                var screen = SignIn(phone, "zed", "whatever");
                Assert.Contains("alert: We couldn't find that username in our records", screen);
                phone.Answer("OK");

                screen = SignIn(phone, "alice", "wonderland1");
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                Assert.Contains("tabs: *Storytelling | Ideas | More", screen);
                Assert.Contains("button: Alice's Bakery", screen);
            }
        }

        [Fact]
        public void ResetsAForgottenPasswordEachTimeItIsAsked()
        {
            using (var phone = Phone.Start())
            {
                var screen = SignIn(phone, "alice", "wrong-password");
                Assert.Contains("alert: Incorrect password | Double check what you entered and try again. [OK] [Forgot your password?]", screen);

                screen = phone.Answer("Forgot your password?");
                Assert.Contains("dialog: Enter your Username [Cancel] [Reset Password] text: alice", screen);
                Assert.Contains("alert: Check your email.", phone.Answer("Reset Password"));
                phone.Answer("OK");

                // A second request goes through the same shared alert service.
                phone.Tap("Sign In");
                phone.Answer("Forgot your password?");
                Assert.Contains("alert: Username not Found", phone.Answer("Reset Password", "nobody"));
            }
        }

        [Fact]
        public void LogsInWithALinkedFacebookIdentity()
        {
            using (var phone = Phone.Start())
            {
                var screen = Facebook(phone, "alice");
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                Assert.Contains("button: Alice's Bakery", screen);
            }
        }

        [Fact]
        public void LinksAFacebookIdentityToAnExistingAccount()
        {
            using (var phone = Phone.Start())
            {
                var screen = Facebook(phone, "bob");
                Assert.Contains("=== Account Setup (UnknownFacebookLogin) ===", screen);
                Assert.Contains("label: Sorry! We can't find an account connected with this Facebook account.", screen);

                phone.Tap("Yes, I do!");
                phone.Type(1, "bob");
                phone.Type(2, "builder22");
                screen = phone.Tap("Continue");
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                Assert.Contains("button: Bob Builder", screen);

                // The identity is now bob's: the next Facebook log-in goes straight in.
                Assert.Contains("(LoginPage) ===", LogOut(phone));
                screen = Facebook(phone, "bob");
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                Assert.Contains("button: Bob Builder", screen);
            }
        }

        [Fact]
        public void AccountSetupRefusesEmptyFieldsAndAnEmailAlreadyInUse()
        {
            using (var phone = Phone.Start())
            {
                Facebook(phone, "bob");
                phone.Tap("Yes, I do!");
                Assert.Contains("alert: Email or Password Invalid | Please double check what you entered, and try again. (Error Code: watermelon)", phone.Tap("Continue"));
                phone.Answer("OK");
                phone.Tap("Back");

                // bob's Facebook email belongs to his account already.
                Assert.Contains("(Error Code: sand)", phone.Tap("No, not yet."));
                var screen = phone.Answer("OK");
                Assert.Contains("button: Yes, I do!", screen);
                Assert.Contains("toolbar: Cancel", screen);
            }
        }

        [Fact]
        public void CreatesAnAccountFromAFacebookIdentity()
        {
            using (var phone = Phone.Start())
            {
                Facebook(phone, "carol");
                var screen = phone.Tap("No, not yet.");
                Assert.Contains("label: Account Created", screen);
                Assert.Contains("picker 1 \"Select One\":  [Restaurant or café] [Retail shop] [Services] [Other]", screen);

                screen = phone.Type(1, "Other");
                Assert.Contains("entry 2 \"Please tell us more\":", screen);
                phone.Type(2, "Bakery van");
                Assert.Contains("switch: Do you already post on social media? on", phone.Tap("Do you already post on social media?"));

                screen = phone.Tap("Next");
                Assert.Contains("=== Welcome to Likeable Hub (NewUserWizardPage) ===", screen);
                Assert.Contains("label: Add Your Social Profiles", screen);
            }
        }

        [Fact]
        public void CreatesAnAccountWithAnEmail()
        {
            using (var phone = Phone.Start())
            {
                // Cancelled, the sign-in page comes back whole (its content was built in its constructor).
                phone.Tap("Create Account");
                var screen = phone.Tap("Cancel");
                Assert.Contains("entry 1 \"Username\"", screen);
                Assert.Contains("image: facebook_login.png", screen);

                screen = phone.Tap("Create Account");
                Assert.Contains("=== Create Account (CreateAccountPage) ===", screen);

                Assert.Contains("alert: Please Enter Your Email", phone.Tap("Submit"));
                phone.Answer("OK");
                phone.Type(1, "dora.example");
                Assert.Contains("alert: Invalid Email", phone.Tap("Submit"));
                phone.Answer("OK");
                phone.Type(1, "alice@wonderland.example");
                Assert.Contains("(Error Code: pig)", phone.Tap("Submit"));
                phone.Answer("OK");

                phone.Type(1, "dora@explorer.example");
                screen = phone.Tap("Submit");
                Assert.Contains("label: Account Created", screen);
                Assert.DoesNotContain("dialog: Loading", screen);
                phone.Type(1, "Retail shop");
                screen = phone.Tap("Next");
                Assert.Contains("=== Welcome to Likeable Hub (NewUserWizardPage) ===", screen);
            }
        }

        [Fact]
        public void NewUserWizardAsksForItsStepsAndLeadsToTheTabs()
        {
            using (var phone = Phone.Start())
            {
                Facebook(phone, "carol");
                phone.Tap("No, not yet.");
                phone.Tap("Next");
                var screen = phone.Wait(3);
                Assert.Contains("label: Start Sharing!", screen);

                Assert.Contains("alert: Almost There | Complete the last few steps to continue.", phone.Tap("Continue"));
                phone.Answer("OK");

                Assert.Contains("=== Accounts (ConnectSocialAccounts) ===", phone.Tap("Add Your Social Profiles"));
                phone.Back();
                Assert.Contains("(HubTab) ===", phone.Tap("Create Your Likeable Hub Site"));
                phone.Back();
                Assert.Contains("=== Ideas (IdeasTab) ===", phone.Tap("Start Sharing!"));
                phone.Back();
                Assert.Contains("alert: Almost There", phone.Tap("Continue"));
                phone.Answer("OK");

                // Leaving the app with a new account rebuilds the main page (IRecreateMainPage): the tabs.
                global::Android.App.DeviceHost.Background();
                phone.Wait(1);
                global::Android.App.DeviceHost.Foreground();
                screen = phone.Wait(1);
                Assert.Contains("tabs: *Storytelling | Ideas | More", screen);
            }
        }

        [Fact]
        public void LogsOutAndLogsInAgainWhenTheAppResumes()
        {
            using (var phone = Phone.Start())
            {
                SignIn(phone, "alice", "wonderland1");
                var userFile = Path.Combine(phone.DataDir, "files", "user.json");
                File.Delete(userFile);

                // Resuming logs in again with the stored LegacyUser, which writes user.json anew.
                global::Android.App.DeviceHost.Background();
                phone.Wait(1);
                global::Android.App.DeviceHost.Foreground();
                phone.Wait(2);
                Assert.Contains("\"username\": \"alice\"", File.ReadAllText(userFile));

                var screen = LogOut(phone);
                Assert.Contains("(LoginPage) ===", screen);
                Assert.Contains("entry 1 \"Username\":", screen);
                var secure = File.ReadAllText(Path.Combine(phone.DataDir, "shared_prefs", "secure_store.json"));
                Assert.DoesNotContain("USERINFO_UN", secure);
                Assert.DoesNotContain("LegacyUser", secure);
                Assert.False(File.Exists(userFile));
            }
        }

        [Fact]
        public void DevelopmentModeTurnsOnWithSevenLogoTapsAndOffWithTheBanner()
        {
            using (var phone = Phone.Start())
            {
                for (int i = 0; i < 6; i++) Assert.DoesNotContain("alert:", phone.Tap("login_logo.png"));
                var screen = phone.Tap("login_logo.png");
                Assert.Contains("alert: Entering Development Mode | Do you want to enter Development mode? [Yes] [No]", screen);

                screen = phone.Answer("Yes");
                Assert.Contains("button: Development Mode Enabled. Tap here to Disable.", screen);

                screen = phone.Tap("Development Mode Enabled");
                Assert.DoesNotContain("Development Mode Enabled", screen);
                Assert.Contains("\"DEV_MODE\": \"NO\"", File.ReadAllText(Path.Combine(phone.DataDir, "shared_prefs", "secure_store.json")));
            }
        }
    }
}
