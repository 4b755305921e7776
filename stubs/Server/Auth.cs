// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// Sign-in on the API host (API.PostingAndAuthentication.cs LogInUser, RequestPasswordReset, CheckValidLogin; API.SocialAccounts.cs
// facebook_login / connect_facebook_for_login; API.cs CreateAccount, GetSignupQuestions,
// RecordEvent), and the Facebook Graph host the login dialog reads /me from.
sealed partial class Routes
{
    // postuser.json error values, as LogInUser maps them: ulc_100 -> -100 (wrong password or
    // login token), ulc_101 -> -101 (no such username), ulc_110 -> -110 (account deactivated),
    // anything else (ulc_102: no credentials sent) -> -1337.
    void MapAuth(IEndpointRouteBuilder g)
    {
        On(g, "POST", "/postuser.json", false, r => {
            var user = S.FindUser(r.B("username"));
            if (user == null) return Fail("ulc_101");
            if (user.Value<bool?>("disabled") == true) return Fail("ulc_110");
            var token = r.B("login_token");
            var hash = r.B("bcrypt_pw");
            if (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(hash)) return Fail("ulc_102");
            bool good = !string.IsNullOrEmpty(token) ? token == Str(user["login_token"]) : S.CheckHash(user, hash);
            if (!good) return Fail("ulc_100");
            S.IssueLoginToken(user);
            user["last_login"] = Now;
            user["last_login_source"] = r.B("login_source");
            return LoginPayload(user);
        });

        On(g, "POST", "/request_password_reset", false, r => {
            var user = S.FindUser(r.B("username"));
            if (user == null) return Fail("That username was not found");
            user["password_reset_requested"] = Now;
            Store.Arr(S.Root, "outbox").Add(new JObject {
                ["to"] = user["email"], ["subject"] = "Reset your password", ["sent"] = Now,
                ["body"] = "Reset your password at https://hub.example/reset_password?user=" + Uri.EscapeDataString(Str(user["username"])),
            });
            return Ok();
        });

        On(g, "POST", "/facebook_login", false, r => {
            var identity = S.IdentityByToken(r.B("fb_login_token"));
            if (identity == null) return Fail("Invalid Facebook access token");
            var user = S.FindUser(Str(identity["user"]));
            if (user == null) return Fail("No account is connected with this Facebook account");
            var token = S.IssueLoginToken(user);
            user["last_login"] = Now;
            user["last_login_source"] = "FACEBOOK";
            return new JObject { ["ok"] = true, ["username"] = user["username"], ["login_token"] = token };
        });

        On(g, "POST", "/connect_facebook_for_login", true, r => {
            var identity = S.IdentityByToken(r.B("fb_login_token"));
            if (identity == null) return Fail("Invalid Facebook access token");
            var owner = Str(identity["user"]);
            if (owner != null && owner != Str(r.User["username"])) return Fail("This Facebook account is connected to another account");
            identity["user"] = r.User["username"];
            return Ok();
        });

        On(g, "POST", "/signup", false, r => {
            var email = (r.B("email") ?? "").Trim();
            if (!email.Contains('@')) return Fail("Invalid email address");
            if (S.FindUser(email) != null) return Fail("Email already in system");
            var baseName = new string(email.Split('@')[0].ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (baseName.Length == 0) baseName = "user";
            var name = baseName;
            for (int n = 2; S.FindUser(name) != null; n++) name = baseName + n;
            var password = Store.NewToken().Substring(0, 12);
            var user = new JObject {
                ["id"] = S.NextId(), ["username"] = name, ["password"] = password, ["email"] = email,
                ["first_name"] = r.B("first_name") ?? "", ["last_name"] = r.B("last_name") ?? "", ["mobile"] = "",
                ["subscription_type"] = "free",
                ["platform"] = r.B("platform"), ["hubsite_url"] = "_MISSING", ["created"] = Now,
                ["social_accounts"] = new JArray(), ["posts"] = new JArray(), ["subscriptions"] = new JArray(),
                ["facebook_posts"] = new JArray(), ["linkedin_feed"] = new JArray(), ["listening_queries"] = new JArray(),
                ["analytics"] = new JArray(), ["referrals"] = new JArray(), ["events"] = new JArray(), ["signup_answers"] = new JObject(),
            };
            S.Users.Add(user);
            var fbId = r.B("fb_user_id");
            if (!string.IsNullOrEmpty(fbId) && S.IdentityById(fbId) is JObject identity && Str(identity["user"]) == null)
                identity["user"] = name;
            return new JObject {
                ["ok"] = true, ["username"] = name, ["login_token"] = S.IssueLoginToken(user),
                ["bcrypt_pw"] = BCrypt.Net.BCrypt.HashPassword(password, 8),
            };
        });

        On(g, "GET", "/signup_questions.json", true, r =>
            new JObject { ["ok"] = true, ["questions"] = S.Root["signup_questions"].DeepClone() });

        On(g, "POST", "/eventrecord", true, r => {
            if (r.Body is not JObject body) return Fail("Expected a JSON object");
            var ev = (JObject)body.DeepClone();
            ev["recorded"] = Now;
            if (body["notification_clicked"] != null) {
                ev["type"] = "notification";
            } else {
                ev["type"] = "signup_answers";
                ((JObject)r.User["signup_answers"]).Merge(body);
            }
            Store.Arr(r.User, "events").Add(ev);
            return Ok();
        });

        // With auth= (hub URL lookups) or, for CheckValidLogin, plain username & bcrypt_pw.
        On(g, "GET", "/user.json", false, r => {
            JObject user;
            if (r.Q("auth") != null) user = S.Authenticate(r.Q("auth"));
            else {
                user = S.FindUser(r.Q("username"));
                if (user != null && (user.Value<bool?>("disabled") == true || !S.CheckHash(user, r.Q("bcrypt_pw")))) user = null;
            }
            if (user == null) return Fail("Invalid credentials");
            return new JObject {
                ["ok"] = true, ["id"] = user["id"], ["username"] = user["username"], ["email"] = user["email"],
                ["first_name"] = user["first_name"], ["last_name"] = user["last_name"], ["mobile"] = user["mobile"],
                ["hubsite_url"] = user["hubsite_url"], ["subscription_type"] = user["subscription_type"],
            };
        });

        On(g, "GET", "/social_accounts.json", true, r => Store.Clean(r.User["social_accounts"]));
    }

    /// <summary>The /postuser.json answer (S1); "password" is the plain password, which the app reuses for Parse.</summary>
    JObject LoginPayload(JObject user) => new JObject {
        ["ok"] = true, ["id"] = user["id"], ["username"] = user["username"], ["password"] = user["password"],
        ["email"] = user["email"], ["first_name"] = user["first_name"], ["last_name"] = user["last_name"],
        ["mobile"] = user["mobile"], ["hubsite_url"] = user["hubsite_url"], ["login_token"] = user["login_token"],
        ["subscription_type"] = user["subscription_type"], ["social_accounts"] = Store.Clean(user["social_accounts"]),
        ["user"] = new JObject { ["id"] = user["id"], ["username"] = user["username"], ["email"] = user["email"] },
    };

    // graph.facebook.com: /me from the store of Facebook identities, and profile pictures.
    void MapGraph(IEndpointRouteBuilder g)
    {
        On(g, "GET", "/me", false, r => {
            var token = r.Q("access_token");
            var header = r.Http.Request.Headers.Authorization.ToString();
            if (string.IsNullOrEmpty(token) && header.StartsWith("Bearer ")) token = header.Substring(7);
            var identity = S.IdentityByToken(token);
            if (identity == null)
                return Json(new JObject { ["error"] = new JObject { ["message"] = "Invalid OAuth access token.", ["type"] = "OAuthException", ["code"] = 190 } }, 400);
            return Profile(identity, true);
        });
        On(g, "GET", "/{id}/picture", false, r => Png("fb-" + r.Http.Request.RouteValues["id"]));
        On(g, "GET", "/{id}", false, r => {
            var identity = S.IdentityById(r.Http.Request.RouteValues["id"]?.ToString());
            if (identity == null)
                return Json(new JObject { ["error"] = new JObject { ["message"] = "Unsupported get request.", ["type"] = "GraphMethodException", ["code"] = 100 } }, 400);
            return Profile(identity, false);
        });
    }

    /// <summary>
    /// By default the Graph API returns only id and name from /me and /{id}. It adds first_name,
    /// last_name or email only when the fields parameter asks for them, and email also needs the
    /// email permission. This stub ignores fields and always returns both names, plus the email on
    /// /me.
    /// </summary>
    static JObject Profile(JObject identity, bool withEmail)
    {
        var o = new JObject {
            ["id"] = Store.FacebookId(Str(identity["identity"])), ["name"] = identity["name"],
            ["first_name"] = identity["first_name"], ["last_name"] = identity["last_name"],
        };
        if (withEmail) o["email"] = identity["email"];
        return o;
    }
}
