// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The more tab: hub site settings (API.HubsiteAndSocial.cs / API.cs SetHubsiteData, SetHubsiteImage,
// GetHubSiteData), social accounts (API.AccountsAndSubscriptions.cs RemoveSocialAccount, API.HubsiteAndSocial.cs SetReverb,
// API.IdeasAndNews.cs SetSocialAccountSelected), resources and the
// referral inbox (API.cs).
sealed partial class Routes
{
    static readonly string[] SiteTextFields = { "title", "byline", "about", "hours", "address", "phone", "website", "big_image", "small_image", "background_image" };

    void MapMore(IEndpointRouteBuilder g)
    {
        On(g, "GET", "/website.json", true, r => {
            if (r.User["site"] is not JObject site) return Fail("This account has no hub site");
            return new JObject {
                ["ok"] = true, ["site"] = Store.Clean(site), ["themes"] = S.Root["themes"].DeepClone(),
                ["user"] = new JObject { ["allowed_addons"] = r.User.Value<int?>("allowed_addons") ?? 0 },
            };
        });

        // Body {uuid, updates:{...}}: site fields (theme, path, title, byline, about, hours,
        // address, phone, website, image urls), add-on enablers (bool) and add-on fields by dbfield_name.
        On(g, "POST", "/set_website_data", true, r => {
            if (r.User["site"] is not JObject site) return Fail("This account has no hub site");
            if (r.B("uuid") != Str(site["uuid"])) return Fail("Unknown site");
            if (r.Obj["updates"] is not JObject updates) return Fail("Nothing to update");
            var copy = (JObject)site.DeepClone();
            foreach (var p in updates.Properties()) {
                var value = Str(p.Value) ?? "";
                var addons = ((JArray)copy["addons"] ?? new JArray()).OfType<JObject>().ToList();
                if (p.Name == "theme") {
                    if (!S.Root["themes"].Any(t => Str(t) == value)) return Fail("Unknown theme " + value);
                    copy["theme"] = value;
                } else if (p.Name == "path") {
                    var path = value.Trim().Trim('/');
                    if (path.Length == 0 || path.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_')) return Fail("The URL may only hold letters, digits, - and _");
                    if (S.Users.OfType<JObject>().Any(u => u != r.User && string.Equals(Str(u["site"]?["path"]), path, StringComparison.OrdinalIgnoreCase)))
                        return Fail("That URL is taken");
                    copy["path"] = path;
                } else if (p.Name == "path_with_uppercases") {
                    // The path again, uppercased; nothing to keep.
                } else if (SiteTextFields.Contains(p.Name)) {
                    copy[p.Name] = value;
                } else if (addons.Any(a => Str(a["enabler"]) == p.Name)) {
                    foreach (var a in addons.Where(a => Str(a["enabler"]) == p.Name)) a["addon-state"] = p.Value.Type == JTokenType.Boolean ? (bool)p.Value : value.ToLowerInvariant() is "true" or "1";
                } else if (addons.SelectMany(a => a["editable"] ?? new JArray()).OfType<JObject>().Any(e => Str(e["dbfield_name"]) == p.Name)) {
                    foreach (var e in addons.SelectMany(a => a["editable"] ?? new JArray()).OfType<JObject>().Where(e => Str(e["dbfield_name"]) == p.Name)) e["default_value"] = value;
                } else {
                    return Fail("Unknown field " + p.Name);
                }
            }
            int enabled = ((JArray)copy["addons"] ?? new JArray()).Count(a => a.Value<bool?>("addon-state") == true);
            int allowed = r.User.Value<int?>("allowed_addons") ?? 0;
            if (enabled > allowed) return Fail("Your plan allows " + allowed + " add-ons");
            r.User["site"] = copy;
            r.User["hubsite_url"] = "https://hub.example/" + Str(copy["path"]);
            return Ok();
        });

        // Body {platform, platform_id, active: 1|0} (Core/ToggleSocialAccountActiveData.cs).
        On(g, "POST", "/toggle_social_account_active", true, r => {
            var account = FindAccount(r.User, r.B("platform"), r.B("platform_id"));
            if (account == null) return Fail("No such social account");
            if (r.B("active") is not ("1" or "0")) return Fail("Missing active flag");
            account["selected"] = r.B("active") == "1" ? 1 : 0;
            return Ok();
        });

        On(g, "GET", "/delete_social_account", true, r => {
            var account = FindAccount(r.User, r.Q("platform"), r.Q("platform_id"));
            if (account == null) return Fail("No such social account");
            account.Remove();
            return Ok();
        });

        On(g, "POST", "/edit_social_account", true, r => {
            var account = FindAccount(r.User, r.B("platform"), r.B("platform_id"));
            if (account == null) return Fail("No such social account");
            if (r.Obj["reverb_enabled"] == null) return Fail("Nothing to change");
            account["reverb"] = r.B("reverb_enabled") is "1" or "True" or "true";
            return Ok();
        });

        // Resources of the user's plan (a resource without "plans" is for every plan).
        On(g, "GET", "/resources.json", true, r => {
            var plan = Str(r.User["subscription_type"]);
            var data = ((JArray)S.Root["resources"]).OfType<JObject>()
                .Where(x => x["plans"] is not JArray plans || plans.Any(p => Str(p) == plan))
                .Select(x => new JObject { ["title"] = x["title"], ["description"] = x["description"], ["thumbnailurl"] = x["thumbnailurl"], ["contenturl"] = x["contenturl"] });
            return new JObject { ["ok"] = true, ["data"] = new JArray(data) };
        });

        // The pages the resources' contenturl points at.
        On(g, "GET", "/resources/{slug}", false, r => {
            var slug = r.Http.Request.RouteValues["slug"]?.ToString();
            var x = ((JArray)S.Root["resources"]).OfType<JObject>().FirstOrDefault(x => Str(x["contenturl"])?.EndsWith("/resources/" + slug) == true);
            return x == null ? null : Html(Str(x["title"]), "<p>" + Enc(Str(x["description"])) + "</p><p>" + Enc(Str(x["body"])) + "</p>");
        });

        On(g, "GET", "/referrals.json", true, r => Store.Clean(r.User["referrals"]));
    }

    static JObject FindAccount(JObject user, string platform, string platformId) =>
        ((JArray)user["social_accounts"]).OfType<JObject>().FirstOrDefault(a =>
            Str(a["platform_id"]) == platformId && (string.IsNullOrEmpty(platform) || Str(a["platform"]) == platform));
}
