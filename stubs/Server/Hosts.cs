// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The other hosts the app's pages open: the social-account connect host and the hub site
// (placeholders for now), the prospective-customer page, the Facebook login dialog, the news
// article pages that articles.json links to, and the link shortener (Misc/FeedItem.cs).
sealed partial class Routes
{
    void MapHosts(WebApplication app)
    {
        // ConnectSocialAccounts.cs: /mobile_auth_twitter, /auth_linkedin, /auth_facebook?auth=...
        var connect = app.MapGroup("").RequireHost("connecthost.example", "dev.connecthost.example");
        On(connect, "GET", "/{**path}", false, r =>
            Html("Connect a social account", "<p>Connecting " + Enc(r.Http.Request.Path) + " is not available yet.</p>"));

        // HubTab.cs: /loginredirector?auth=...&url=..., then the hub pages.
        var hub = app.MapGroup("").RequireHost("hub.example");
        On(hub, "GET", "/{**path}", false, r =>
            Html("Hub site", "<p>The hub site " + Enc(r.Http.Request.Path) + " is not available yet.</p>"));

        // SignupPage.cs: http://redirect.example/new_customer_info?os=android
        var redirect = app.MapGroup("").RequireHost("redirect.example");
        On(redirect, "GET", "/new_customer_info", false, r =>
            Html("Become a customer", "<p>Brightway Media helps local businesses tell their story on Facebook, Twitter and LinkedIn.</p>" +
                "<p>Call 555-0100 or write to hello@brightway.example and we will set up your account.</p>"));
        On(redirect, "GET", "/{**path}", false, r => Html("Brightway Media", "<p>Nothing here.</p>", 404));

        // The Facebook login dialog (FacebookAuthenticator_Android.cs): one link per Facebook
        // identity in the store, to redirect_uri#access_token=fbtoken-<identity>, and a cancel link.
        var facebook = app.MapGroup("").RequireHost("m.facebook.com", "www.facebook.com");
        On(facebook, "GET", "/dialog/oauth", false, r => {
            var back = r.Q("redirect_uri") ?? "http://www.facebook.com/connect/login_success.html";
            var links = string.Concat(((JArray)S.Root["facebook_identities"]).OfType<JObject>().Select(i =>
                "<p><a href=\"" + Enc(back + "#access_token=fbtoken-" + Str(i["identity"]) + "&expires_in=5183999") + "\">Continue as " + Enc(Str(i["name"])) + "</a></p>"));
            return Html("Log in to Facebook", links + "<p><a href=\"" + Enc(back + "?error=access_denied&error_reason=user_denied") + "\">Cancel</a></p>");
        });
        On(facebook, "GET", "/connect/login_success.html", false, r => Html("Success", "<p>You are logged in.</p>"));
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
