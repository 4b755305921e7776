// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using System.Globalization;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The ideas tab: news articles (API.IdeasAndNews.cs LoadNewsFeed / LoadNewsItemWithSequence, API.PostingAndAuthentication.cs
// AddNewsFeedItems), the ideas feed (API.IdeasAndNews.cs LoadIdeasFeed / AddIdeasFeed) and the news
// tag subscriptions (API.AccountsAndSubscriptions.cs).
sealed partial class Routes
{
    void MapIdeas(IEndpointRouteBuilder g)
    {
        // limit (20 by default), before_item / after_item (sequence, exclusive), tags (comma
        // separated; without it, the user's saved subscriptions; an article matches on its tags or
        // generated_tags), lat & long (when given, articles with a location appear only within its
        // radius_km of them; the app asks for one article by sequence without them). Highest
        // sequence first.
        On(g, "GET", "/articles.json", true, r => {
            int limit = int.TryParse(r.Q("limit"), out var l) && l > 0 ? Math.Min(l, 100) : 20;
            int? before = int.TryParse(r.Q("before_item"), out var b) ? b : null;
            int? after = int.TryParse(r.Q("after_item"), out var a) ? a : null;
            var tags = (r.Q("tags") != null ? r.Q("tags").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : r.User["subscriptions"].Select(Str))
                .Select(t => t.ToLowerInvariant()).ToHashSet();
            double? lat = double.TryParse(r.Q("lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out var la) ? la : null;
            double? lng = double.TryParse(r.Q("long"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lo) ? lo : null;
            var items = ((JArray)S.Root["articles"]).OfType<JObject>().Where(x => {
                int seq = x.Value<int>("sequence");
                if (x.Value<bool?>("deactivated") == true) return false;
                if (before != null && seq >= before) return false;
                if (after != null && seq <= after) return false;
                if (tags.Count > 0 && !x["tags"].Concat(x["generated_tags"]).Any(t => tags.Contains(Str(t).ToLowerInvariant()))) return false;
                if (x["location"] is JObject loc && lat != null && lng != null) {
                    if (Km(lat.Value, lng.Value, loc.Value<double>("lat"), loc.Value<double>("long")) > (loc.Value<double?>("radius_km") ?? 50)) return false;
                }
                return true;
            }).OrderByDescending(x => x.Value<int>("sequence")).Take(limit);
            return new JArray(items.Select(x => Store.Clean(x)));
        });

        // limit, offset, seed: the ideas in their groups' order, shuffled within each group by the
        // seed (so pages of one seed line up), then the page is grouped as [{header, order, data}].
        On(g, "GET", "/ordered_infinite_ideas.json", true, r => {
            int limit = int.TryParse(r.Q("limit"), out var l) && l > 0 ? l : 20;
            int offset = int.TryParse(r.Q("offset"), out var o) && o > 0 ? o : 0;
            int seed = int.TryParse(r.Q("seed"), out var s) ? s : 0;
            var ideas = ((JArray)S.Root["ideas"]).OfType<JObject>().ToList();
            var headers = ideas.Select(i => Str(i["header"])).Distinct().ToList();
            var page = ideas
                .OrderBy(i => headers.IndexOf(Str(i["header"])))
                .ThenBy(i => Mix(seed, i.Value<int>("storyfactory_id")))
                .Skip(offset).Take(limit).ToList();
            var result = new JArray();
            foreach (var header in headers) {
                var data = page.Where(i => Str(i["header"]) == header).Select(i => { var c = (JObject)Store.Clean(i); c.Remove("header"); return c; }).ToList();
                if (data.Count > 0) result.Add(new JObject { ["header"] = header, ["order"] = headers.IndexOf(header), ["data"] = new JArray(data) });
            }
            return result;
        });

        On(g, "GET", "/all_subscriptions.json", true, r =>
            new JObject { ["ok"] = true, ["subscriptions"] = S.Root["tags"].DeepClone() });

        On(g, "GET", "/my_subscriptions.json", true, r =>
            new JObject { ["ok"] = true, ["subscriptions"] = r.User["subscriptions"].DeepClone() });

        // Body {subscriptions:[tag, ...]}; unknown tags are dropped, and the saved list is returned.
        On(g, "PUT", "/update_subscriptions", true, r => {
            if (r.Obj["subscriptions"] is not JArray wanted) return Fail("Expected {subscriptions:[...]}");
            var known = ((JArray)S.Root["tags"]).Select(Str).ToList();
            var saved = wanted.Select(Str).Select(w => known.FirstOrDefault(k => string.Equals(k, w, StringComparison.OrdinalIgnoreCase)))
                .Where(k => k != null).Distinct().ToList();
            r.User["subscriptions"] = new JArray(saved);
            return new JObject { ["ok"] = true, ["subscriptions"] = new JArray(saved) };
        });
    }

    static uint Mix(int seed, int id)
    {
        unchecked {
            uint h = (uint)seed * 2654435761u ^ (uint)id * 40503u;
            h ^= h >> 15; h *= 2246822519u; h ^= h >> 13;
            return h;
        }
    }

    static double Km(double lat1, double lng1, double lat2, double lng2)
    {
        double rad(double d) => d * Math.PI / 180;
        var dLat = rad(lat2 - lat1); var dLng = rad(lng2 - lng1);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(rad(lat1)) * Math.Cos(rad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 6371 * 2 * Math.Asin(Math.Sqrt(h));
    }
}
