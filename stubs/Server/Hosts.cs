// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The other hosts the app's pages open: the social-account connect host and the hub site, Facebook's pages, the news
// article pages that articles.json links to, and the link shortener (Misc/FeedItem.cs).
sealed partial class Routes
{
    /// <summary>What each sign-in path of the connect host can connect.</summary>
    static readonly Dictionary<string, (string Label, string As, string Platform, string Link)[]> ConnectKinds = new() {
        ["auth_facebook"] = new[] { ("Facebook Page", "page", "Facebook page", "https://www.facebook.com/"), ("Facebook Profile", "profile", "Facebook profile", "https://www.facebook.com/") },
        ["mobile_auth_twitter"] = new[] { ("Twitter account", "twitter", "Twitter", "https://twitter.com/") },
        ["auth_linkedin"] = new[] { ("LinkedIn profile", "profile", "LinkedIn profile", "https://www.linkedin.com/in/"), ("LinkedIn company page", "company", "LinkedIn company", "https://www.linkedin.com/company/") },
    };

    void MapHosts(WebApplication app)
    {
        // ConnectSocialAccounts.cs: /mobile_auth_twitter, /auth_linkedin, /auth_facebook?auth=...
        // The sign-in service: the page names a connect session and offers one link per kind of
        // account; the user names the account in the link, which adds it and redirects to the
        // social dashboard's settings page (ConnectAccountWebView watches for it).
        var connect = app.MapGroup("").RequireHost("connecthost.example", "dev.connecthost.example");
        On(connect, "GET", "/{network:regex(^(auth_facebook|mobile_auth_twitter|auth_linkedin)$)}", false, r => {
            var user = S.Authenticate(r.Q("auth"));
            if (user == null) return Html("Sign-in failed", "<p>Your session has expired. Cancel and try again.</p>", 403);
            var network = r.Http.Request.RouteValues["network"]?.ToString();
            var kinds = ConnectKinds[network];
            var sessions = S.Root["connect_sessions"] as JObject ?? (JObject)(S.Root["connect_sessions"] = new JObject());
            // A page shown again keeps the session it opened.
            var code = sessions.Properties().FirstOrDefault(p => Str(p.Value["user"]) == Str(user["username"]) && Str(p.Value["network"]) == network)?.Name;
            if (code == null) sessions[code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()] =
                new JObject { ["user"] = user["username"], ["network"] = network, ["kinds"] = new JArray(kinds.Select(k => k.Platform)) };
            var host = r.Host;
            return Html("Connect " + kinds[0].Platform.Split(' ')[0], "<p>Name the account, then open its link:</p>" + string.Concat(kinds.Select(k =>
                "<p>" + Enc(k.Label) + ": https://" + host + "/connect?s=" + code + "&amp;as=" + k.As + "&amp;name=NAME</p>")));
        });
        On(connect, "GET", "/connect", false, r => {
            var session = S.Root["connect_sessions"]?[r.Q("s") ?? ""] as JObject;
            var user = session == null ? null : S.FindUser(Str(session["user"]));
            if (user == null) return Html("Sign-in failed", "<p>Your session has expired. Cancel and try again.</p>", 403);
            var kind = ConnectKinds.Values.SelectMany(k => k).FirstOrDefault(k => k.As == r.Q("as") && session["kinds"].Any(p => Str(p) == k.Platform));
            var name = (r.Q("name") ?? "").Trim().TrimStart('@');
            if (kind.Platform == null) return Html("Unknown account type", "<p>Go back and open one of the links.</p>", 400);
            if (name.Length == 0 || name == "NAME") return Html("Name the account", "<p>The link needs the account's name in place of NAME.</p>", 400);
            var accounts = (JArray)user["social_accounts"];
            // One Twitter account at a time: connecting another replaces it ("Change Twitter Account").
            if (kind.Platform == "Twitter") foreach (var old in accounts.Where(a => Str(a["platform"]) == "Twitter").ToList()) old.Remove();
            var account = accounts.OfType<JObject>().FirstOrDefault(a => Str(a["platform"]) == kind.Platform && Str(a["username"]) == name);
            var slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            if (account == null) accounts.Add(account = new JObject {
                ["username"] = name, ["brand_id"] = accounts.Select(a => Str(a["brand_id"])).FirstOrDefault() ?? Str(user["id"]),
                ["platform"] = kind.Platform,
                ["platform_id"] = kind.Platform.StartsWith("Facebook") ? Store.FacebookId(kind.Platform + ":" + name) : kind.Platform == "Twitter" ? "29" + S.NextId() : "li-" + S.NextId(),
                ["token"] = Store.NewToken(), ["secret"] = kind.Platform == "Twitter" ? Store.NewToken() : "", ["selected"] = 1, ["reverb"] = false, ["avatar_url"] = "",
                ["link"] = kind.Link + (kind.Platform == "Twitter" ? name : slug),
            });
            account["valid"] = true;
            account["last_authed"] = Now;
            ((JObject)S.Root["connect_sessions"]).Remove(r.Q("s"));
            return Results.Redirect("https://socialdashboard.example/settings?connected=" + Uri.EscapeDataString(kind.Platform));
        });
        On(connect, "GET", "/{**path}", false, r => Html("Connect a social account", "<p>Nothing here.</p>", 404));

        var dashboard = app.MapGroup("").RequireHost("socialdashboard.example");
        On(dashboard, "GET", "/settings", false, r => Html("Settings", "<p>Your " + Enc(r.Q("connected") ?? "social") + " account is connected.</p>"));

        // HubTab.cs: /loginredirector?auth=...&url=<hub page>, which signs the app in and
        // redirects to the hub page. A hub page is built from its site's data (website.json); in
        // the app (isapp=true) it links each image to ?img_upload=<slot>, which HubTab catches.
        var hub = app.MapGroup("").RequireHost("hub.example");
        On(hub, "GET", "/loginredirector", false, r => {
            if (S.Authenticate(r.Q("auth")) == null) return Html("Sign-in failed", "<p>Please sign in again.</p>", 403);
            var url = r.Q("url");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || target.Host != "hub.example") return Html("Hub site", "<p>No page to go to.</p>", 400);
            return Results.Redirect(url);
        });
        On(hub, "GET", "/{path}", false, r => {
            var path = r.Http.Request.RouteValues["path"]?.ToString();
            var site = S.Users.OfType<JObject>().Select(u => u["site"] as JObject)
                .FirstOrDefault(x => x != null && string.Equals(Str(x["path"]), path, StringComparison.OrdinalIgnoreCase));
            if (site == null) return Html("Hub site", "<p>There is no hub site at " + Enc(path) + ".</p>", 404);
            string Text(string key) => Enc(Str(site[key])).Replace("&lt;br&gt;", "<br>");
            var app_ = r.Q("isapp") == "true";
            // Each image links to the page with ?img_upload=<slot> in the app.
            string Img(string key, string label) => "<p><a href=\"/" + Enc(Str(site["path"])) + (app_ ? "?isapp=true&amp;isandroid=true&amp;img_upload=" + key : "") + "\">" +
                label + ": <img src=\"" + Enc(Str(site[key])) + "\" alt=\"" + label + "\">" + Enc(Str(site[key])) + (app_ ? " (change: ?img_upload=" + key + ")" : "") + "</a></p>";
            var body = "<p>" + Text("byline") + "</p>" + Img("small_image", "Logo") + Img("big_image", "Cover") + Img("background_image", "Background") +
                "<p>" + Text("about") + "</p><p>" + Text("hours") + " · " + Text("address") + " · " + Text("phone") + "</p>" +
                string.Concat(((JArray)site["addons"] ?? new JArray()).OfType<JObject>().Where(a => a.Value<bool?>("addon-state") == true).Select(a =>
                    "<h2>" + Enc(Str(a["addon-name"])) + "</h2>" + string.Concat((a["editable"] ?? new JArray()).Select(e => "<p>" + Enc(Str(e["default_value"])) + "</p>"))));
            return Html(Str(site["title"]), body);
        });

        // Facebook's pages that account and post links open.
        var facebook = app.MapGroup("").RequireHost("www.facebook.com");
        On(facebook, "GET", "/{**path}", false, r => Html("Facebook", "<p>" + Enc(r.Http.Request.Path) + "</p>"));

        // The pages of articles.json's link_url.
        var news = app.MapGroup("").RequireHost("news.example");
        On(news, "GET", "/articles/{id}", false, r => {
            var id = r.Http.Request.RouteValues["id"]?.ToString();
            var a = ((JArray)S.Root["articles"]).OfType<JObject>().FirstOrDefault(x => Str(x["_id"]) == id);
            return a == null ? null : Html(System.Net.WebUtility.HtmlDecode(Str(a["title"])),
                "<p>" + Enc(Str(a["source"])) + " · " + Enc(Str(a["date_published"])) + "</p><p>" + Enc(Str(a["post_body"])) + "</p>");
        });

        // Link shortener: link_save gives a short link (the same one for the same long URL), which redirects.
        var bitly = app.MapGroup("").RequireHost("api-ssl.bitly.com");
        On(bitly, "GET", "/v3/user/link_save", false, r => {
            var longUrl = r.Q("longUrl");
            if (string.IsNullOrEmpty(longUrl)) return new JObject { ["status_code"] = 500, ["status_txt"] = "MISSING_ARG_LONGURL", ["data"] = new JArray() };
            var links = S.Root["short_links"] as JObject ?? (JObject)(S.Root["short_links"] = new JObject());
            var code = links.Properties().FirstOrDefault(p => Str(p.Value) == longUrl)?.Name;
            bool isNew = code == null;
            if (isNew) links[code = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(longUrl))).Substring(0, 7).ToLowerInvariant()] = longUrl;
            return new JObject {
                ["status_code"] = 200, ["status_txt"] = "OK",
                ["data"] = new JObject { ["link_save"] = new JObject { ["link"] = "http://bit.ly/" + code, ["long_url"] = longUrl, ["new_link"] = isNew ? 1 : 0 } },
            };
        });
        var bit = app.MapGroup("").RequireHost("bit.ly");
        On(bit, "GET", "/{code}", false, r =>
            Str(S.Root["short_links"]?[r.Http.Request.RouteValues["code"]?.ToString() ?? ""]) is string url ? Results.Redirect(url) : null);
    }
}
