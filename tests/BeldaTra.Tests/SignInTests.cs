/*
 * Runs the sign-in page's flows on fresh phones, using the store the phone exposes to change or
 * check server data. Expect polls and then asserts, so a missing text fails the test; SignIn,
 * Facebook and LogOut each end in it. Most flows count reaching Tabs as success.
 */
using System.IO;
using BeldaTra.Device;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>Signing in, from the sign-in page: log in, password reset, Facebook log-in and linking,
    /// account creation, the new-user wizard, log out and resume, development mode.</summary>
    public class SignInTests
    {
        /// <summary>
        /// The tab bar as dumped right after sign-in, Storytelling first and starred.
        /// </summary>
        const string Tabs = "tabs: *Storytelling | Ideas | More";

        /// <summary>The screen once it shows expected: the server's answers may come after the device
        /// has settled (at most 15 s more).</summary>
        static string Expect(Phone phone, string screen, string expected)
        {
            // The given screen is checked first. If expected never appears, Assert.Contains fails
            // with the last screen in its message.
            for (int i = 0; i < 15 && !screen.Contains(expected); i++) screen = phone.Wait(1);
            Assert.Contains(expected, screen);
            return screen;
        }

        static string SignIn(Phone phone, string username, string password, string expected)
        {
            phone.Type(1, username);
            phone.Type(2, password);
            return Expect(phone, phone.Tap("Sign In"), expected);
        }

        /// <summary>
        /// who is passed as the dialog's text answer with Sign In, choosing which Facebook identity
        /// logs in.
        /// </summary>
        static string Facebook(Phone phone, string who, string expected)
        {
            Assert.Contains("dialog: Log in with Facebook", phone.Tap("facebook_login.png"));
            return Expect(phone, phone.Answer("Sign In", who), expected);
        }

        /// <summary>
        /// Ends on the sign-in page, so the test can sign in again.
        /// </summary>
        static string LogOut(Phone phone)
        {
            phone.Tap("More");
            phone.Tap("Settings");
            return Expect(phone, phone.Tap("Log Out"), "(LoginPage) ===");
        }

        [Fact]
        public void LogsInWithUsernameAndPassword()
        {
            using (var phone = Phone.Start())
            {
                // An unknown username gets the not-found alert, which must be answered before the
                // next try.
                SignIn(phone, "zed", "whatever", "alert: We couldn't find that username in our records");
                phone.Answer("OK");

                var screen = SignIn(phone, "alice", "wonderland1", Tabs);
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                Assert.Contains("button: Alice's Bakery", screen);

                // A password changed elsewhere (one with a quote) reaches the Parse user row, which
                // already has its userEmail, on the next sign-in.
                LogOut(phone);
                // The stored password changes behind the app's back; the next sign-in must carry
                // it, quote and all, to the server.
                phone.Store.FindUser("alice")["password"] = "wonder\"land";
                SignIn(phone, "alice", "wonder\"land", Tabs);
                var row = phone.Store.Root["parse"]["_User"].First(u => (string)u["username"] == "alice");
                // The Parse row keeps a bcrypt hash, so the password is checked with Verify, not
                // compared as text.
                Assert.True(BCrypt.Net.BCrypt.Verify("wonder\"land", (string)row["_hashed_password"]));
            }
        }

        [Fact]
        public void ResetsAForgottenPasswordEachTimeItIsAsked()
        {
            using (var phone = Phone.Start())
            {
                // The reset choice comes from the incorrect-password alert's second button.
                SignIn(phone, "alice", "wrong-password", "alert: Incorrect password | Double check what you entered and try again. [OK] [Forgot your password?]");

                var screen = phone.Answer("Forgot your password?");
                // The username dialog is prefilled with the username already typed.
                Assert.Contains("dialog: Enter your Username [Cancel] [Reset Password] text: alice", screen);
                Expect(phone, phone.Answer("Reset Password"), "alert: Check your email.");
                phone.Answer("OK");

                // A second request goes through the same shared alert service.
                Expect(phone, phone.Tap("Sign In"), "alert: Incorrect password");
                phone.Answer("Forgot your password?");
                // This time nobody is typed into the dialog, so the reset fails with not found.
                Expect(phone, phone.Answer("Reset Password", "nobody"), "alert: Username not Found");
            }
        }

        [Fact]
        public void LogsInWithALinkedFacebookIdentity()
        {
            using (var phone = Phone.Start())
            {
                var screen = Facebook(phone, "alice", Tabs);
                Assert.Contains("button: Alice's Bakery", screen);
            }
        }

        [Fact]
        public void LinksAFacebookIdentityToAnExistingAccount()
        {
            using (var phone = Phone.Start())
            {
                // bob's Facebook identity is not linked to any account, so the account setup page
                // shows instead of the tabs.
                var screen = Facebook(phone, "bob", "=== Account Setup (UnknownFacebookLogin) ===");
                Assert.Contains("label: Sorry! We can't find an account connected with this Facebook account.", screen);

                phone.Tap("Yes, I do!");
                phone.Type(1, "bob");
                phone.Type(2, "builder22");
                // Continue with bob's credentials links the identity to his account and signs in.
                screen = Expect(phone, phone.Tap("Continue"), Tabs);
                Assert.Contains("button: Bob Builder", screen);

                // The identity is now bob's: the next Facebook log-in goes straight in.
                LogOut(phone);
                screen = Facebook(phone, "bob", Tabs);
                Assert.Contains("button: Bob Builder", screen);
            }
        }

        /// <summary>A wrong password in the link form ends the loader and Continue takes the right one.</summary>
        [Fact]
        public void AccountSetupAnswersAWrongPassword()
        {
            using (var phone = Phone.Start())
            {
                Facebook(phone, "bob", "button: Yes, I do!");
                phone.Tap("Yes, I do!");
                phone.Type(1, "bob");
                phone.Type(2, "wrong-password");
                var screen = Expect(phone, phone.Tap("Continue"), "alert: Incorrect password");
                Assert.DoesNotContain("dialog: Loading", screen);
                phone.Answer("OK");
                phone.Type(2, "builder22");
                Expect(phone, phone.Tap("Continue"), Tabs);
            }
        }

        [Fact]
        public void AccountSetupRefusesEmptyFieldsAndAnEmailAlreadyInUse()
        {
            using (var phone = Phone.Start())
            {
                Facebook(phone, "bob", "button: Yes, I do!");
                phone.Tap("Yes, I do!");
                // Continue with both fields empty is refused at once, with no polling.
                Assert.Contains("alert: Email or Password Invalid | Please double check what you entered, and try again. (Error Code: watermelon)", phone.Tap("Continue"));
                phone.Answer("OK");
                phone.Tap("Back");

                // bob's Facebook email belongs to his account already.
                Expect(phone, phone.Tap("No, not yet."), "(Error Code: sand)");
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
                Facebook(phone, "carol", "button: No, not yet.");
                // carol has no account, so No, not yet creates one from her identity and opens the
                // business type picker.
                var screen = Expect(phone, phone.Tap("No, not yet."), "label: Account Created");
                Assert.Contains("picker \"Select One\":  [Restaurant or café] [Retail shop] [Services] [Other]", screen);

                // Choosing Other adds a free-text entry as entry 1.
                screen = phone.Tap("Other");
                Assert.Contains("entry 1 \"Please tell us more\":", screen);
                phone.Type(1, "Bakery van");
                // The switch starts off, so one tap turns it on.
                Assert.Contains("switch: Do you already post on social media? on", phone.Tap("Do you already post on social media?"));

                screen = Expect(phone, phone.Tap("Next"), "=== Welcome to Likeable Hub (NewUserWizardPage) ===");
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
                // Without an @ the email is refused as invalid; alice's email is then refused with
                // the pig code.
                phone.Type(1, "dora.example");
                Assert.Contains("alert: Invalid Email", phone.Tap("Submit"));
                phone.Answer("OK");
                phone.Type(1, "alice@wonderland.example");
                Expect(phone, phone.Tap("Submit"), "(Error Code: pig)");
                phone.Answer("OK");

                phone.Type(1, "dora@explorer.example");
                screen = Expect(phone, phone.Tap("Submit"), "label: Account Created");
                Assert.DoesNotContain("dialog: Loading", screen);
                phone.Tap("Retail shop");
                Expect(phone, phone.Tap("Next"), "=== Welcome to Likeable Hub (NewUserWizardPage) ===");
            }
        }

        [Fact]
        public void NewUserWizardAsksForItsStepsAndLeadsToTheTabs()
        {
            using (var phone = Phone.Start())
            {
                Facebook(phone, "carol", "button: No, not yet.");
                Expect(phone, phone.Tap("No, not yet."), "toolbar: Next");
                Expect(phone, phone.Tap("Next"), "(NewUserWizardPage) ===");
                // Three seconds let the wizard page settle before its buttons are tapped.
                phone.Wait(3);

                // Continue is refused until the wizard's steps are done, and it is refused again
                // after the detours below.
                Assert.Contains("alert: Almost There | Complete the last few steps to continue.", phone.Tap("Continue"));
                phone.Answer("OK");

                Assert.Contains("=== Accounts (ConnectSocialAccounts) ===", phone.Tap("Add Your Social Profiles"));
                phone.Back();
                // The hub page loads as the More tab's Hub Site row loads it: a new account has no site yet.
                Assert.Contains("(HubTab) ===", Expect(phone, phone.Tap("Create Your Likeable Hub Site"), "alert: Likeable Hub Site Not Setup"));
                phone.Answer("OK");
                phone.Back();
                Assert.Contains("=== Ideas (IdeasTab) ===", phone.Tap("Start Sharing!"));
                // An idea whose image can't be fetched is not posted, and the page says so.
                phone.Store.Root.SelectToken("ideas[?(@.storyfactory_id == 303)]")["image_url"] = "https://api.service.example/uploads/gone.png";
                Expect(phone, phone.Tap("Ideas"), "Refer a friend");
                Expect(phone, phone.Tap("Refer a friend"), "alert: Failed to Submit Post");
                phone.Answer("OK");
                phone.Back();
                Assert.Contains("alert: Almost There", phone.Tap("Continue"));
                phone.Answer("OK");

                // Leaving the app with a new account rebuilds the main page (IRecreateMainPage): the tabs.
                global::Android.App.DeviceHost.Background();
                phone.Wait(1);
                global::Android.App.DeviceHost.Foreground();
                // The screen from the wait is polled until the tab bar shows.
                Expect(phone, phone.Wait(1), Tabs);
            }
        }

        [Fact]
        public void LogsOutAndLogsInAgainWhenTheAppResumes()
        {
            using (var phone = Phone.Start())
            {
                SignIn(phone, "alice", "wonderland1", Tabs);
                // user.json in the app's files directory holds the signed-in user. It is deleted
                // so the test can see the resume write it again.
                var userFile = Path.Combine(phone.DataDir, "files", "user.json");
                File.Delete(userFile);

                // Resuming logs in again with the stored LegacyUser, which writes user.json anew.
                global::Android.App.DeviceHost.Background();
                phone.Wait(1);
                global::Android.App.DeviceHost.Foreground();
                // Polls up to 15 one-second waits for the file before reading it.
                for (int i = 0; i < 15 && !File.Exists(userFile); i++) phone.Wait(1);
                Assert.Contains("\"username\": \"alice\"", File.ReadAllText(userFile));

                var screen = LogOut(phone);
                Assert.Contains("entry 1 \"Username\":", screen);
                // Logging out must clear the stored username and legacy user from the secure store
                // file and delete user.json.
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
                // None of the first six taps raises an alert.
                for (int i = 0; i < 6; i++) Assert.DoesNotContain("alert:", phone.Tap("login_logo.png"));
                var screen = phone.Tap("login_logo.png");
                Assert.Contains("alert: Entering Development Mode | Do you want to enter Development mode? [Yes] [No]", screen);

                Expect(phone, phone.Answer("Yes"), "button: Development Mode Enabled. Tap here to Disable.");

                screen = phone.Tap("Development Mode Enabled");
                Assert.DoesNotContain("Development Mode Enabled", screen);
                // Tapping the banner writes DEV_MODE as NO to the secure store file.
                Assert.Contains("\"DEV_MODE\": \"NO\"", File.ReadAllText(Path.Combine(phone.DataDir, "shared_prefs", "secure_store.json")));
            }
        }
    }
}
