// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using System.Globalization;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The listening tab (API.Listening.cs feeds, API.HubsiteAndSocial.cs / API.AccountsAndSubscriptions.cs actions and listening keywords) and
// the Facebook post analytics (API.HubsiteAndSocial.cs GetFacebookAnalyticsData / GetSingleFacebookAnalytics).
sealed partial class Routes
{
    const string TwitterDate = "ddd MMM dd HH:mm:ss +0000 yyyy";
    const string FacebookDate = "yyyy-MM-dd'T'HH:mm:ss+0000";

    void MapListening(IEndpointRouteBuilder g)
    {
        // Posts on the user's Facebook pages and profiles, newest first.
        On(g, "GET", "/facebook_moderation.json", true, r => {
            var sources = ((JArray)r.User["social_accounts"]).Where(a => Str(a["platform"])?.StartsWith("Facebook") == true).Select(a => Str(a["platform_id"])).ToHashSet();
            return new JArray(((JArray)r.User["facebook_posts"]).OfType<JObject>()
                .Where(p => sources.Contains(Str(p["source_platform_id"])))
                .OrderByDescending(p => Store.ParseDate(p["created_time"])).Select(p => Store.Clean(p)));
        });

        // A like on a post is recorded as the page (source_id) liking it; on a comment it is the
        // user_likes flag. Like Facebook's, liking twice (or unliking what isn't liked) is no error.
        On(g, "GET", "/facebook_like", true, r => LikeFacebook(r, true));
        On(g, "GET", "/facebook_unlike", true, r => LikeFacebook(r, false));

        On(g, "GET", "/facebook_comment", true, r => {
            var message = r.Q("message");
            if (string.IsNullOrWhiteSpace(message)) return Fail("The comment is empty");
            var (post, comment, parent) = FindFacebook(r.User, r.Q("id"));
            if (post == null) return Fail("No such post");
            if (parent != null) return Fail("Replies can't be answered");
            var target = comment ?? post;
            var account = ((JArray)r.User["social_accounts"]).OfType<JObject>().FirstOrDefault(a => Str(a["platform_id"]) == r.Q("source_id"));
            if (target["comments"] is not JObject comments) target["comments"] = comments = new JObject { ["data"] = new JArray() };
            Store.Arr(comments, "data").Add(new JObject {
                ["id"] = Str(post["id"]) + "_" + S.NextId(), ["message"] = message,
                ["from"] = new JObject { ["name"] = account?["username"] ?? r.User["username"], ["id"] = r.Q("source_id") },
                ["created_time"] = DateTime.UtcNow.ToString(FacebookDate, CultureInfo.InvariantCulture), ["like_count"] = 0, ["user_likes"] = false,
            });
            return Ok();
        });

        On(g, "GET", "/facebook_delete", true, r => {
            var (post, comment, parent) = FindFacebook(r.User, r.Q("id"));
            if (post == null) return Fail("No such post");
            (comment ?? post).Remove();
            return Ok();
        });

        // The user's home timeline (tweets on it, and the user's own), newest first.
        On(g, "GET", "/twitter_feed.json", true, r => {
            var me = TwitterAccount(r.User);
            var name = Str(r.User["username"]);
            return new JArray(Tweets().Where(t => t["_timelines"]?.Any(x => Str(x) == name) == true || (me != null && Str(t["user"]?["id_str"]) == Str(me["platform_id"])))
                .OrderByDescending(TweetTime).Take(50).Select(t => Store.Clean(t)));
        });

        // twi_query (every word must be in the text), limit (25 by default).
        On(g, "GET", "/twitter_search.json", true, r => {
            var words = (r.Q("twi_query") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int limit = int.TryParse(r.Q("limit"), out var l) && l > 0 ? l : 25;
            var found = words.Length == 0 ? Enumerable.Empty<JObject>()
                : Tweets().Where(t => words.All(w => (Str(t["text"]) ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)));
            return new JObject { ["results"] = new JArray(found.OrderByDescending(TweetTime).Take(limit).Select(t => Store.Clean(t))) };
        });

        On(g, "GET", "/favorite_tweet", true, r => {
            var t = Tweet(r.Q("tweet_id"));
            if (t == null) return Fail("No such tweet");
            if (t.Value<bool>("favorited")) return Fail("You have already favorited this tweet");
            t["favorited"] = true;
            t["favorite_count"] = t.Value<long>("favorite_count") + 1;
            return Ok();
        });

        On(g, "GET", "/unfavorite_tweet", true, r => {
            var t = Tweet(r.Q("tweet_id"));
            if (t == null) return Fail("No such tweet");
            if (!t.Value<bool>("favorited")) return Fail("You have not favorited this tweet");
            t["favorited"] = false;
            t["favorite_count"] = Math.Max(0, t.Value<long>("favorite_count") - 1);
            return Ok();
        });

        On(g, "GET", "/retweet_tweet", true, r => {
            var t = Tweet(r.Q("tweet_id"));
            if (t == null) return Fail("No such tweet");
            var me = TwitterAccount(r.User);
            if (me == null) return Fail("No Twitter account is connected");
            if (Str(t["user"]?["id_str"]) == Str(me["platform_id"])) return Fail("You can't retweet your own tweet");
            if (t.Value<bool>("retweeted")) return Fail("You have already retweeted this tweet");
            t["retweeted"] = true;
            t["retweet_count"] = t.Value<long>("retweet_count") + 1;
            return Ok();
        });

        On(g, "GET", "/delete_tweet", true, r => {
            var t = Tweet(r.Q("tweet_id"));
            if (t == null) return Fail("No such tweet");
            var me = TwitterAccount(r.User);
            if (me == null || Str(t["user"]?["id_str"]) != Str(me["platform_id"])) return Fail("You can only delete your own tweets");
            t.Remove();
            return Ok();
        });

        // Body {reply, tweet_id}: a new tweet from the user's Twitter account, in reply to that tweet.
        On(g, "POST", "/reply_tweet", true, r => {
            var t = Tweet(r.B("tweet_id"));
            if (t == null) return Fail("No such tweet");
            var me = TwitterAccount(r.User);
            if (me == null) return Fail("No Twitter account is connected");
            var text = r.B("reply");
            if (string.IsNullOrWhiteSpace(text)) return Fail("The reply is empty");
            if (text.Length > 280) return Fail("The reply is longer than 280 characters");
            ((JArray)S.Root["tweets"]).Add(new JObject {
                ["id_str"] = "19" + S.NextId(), ["text"] = text,
                ["created_at"] = DateTime.UtcNow.ToString(TwitterDate, CultureInfo.InvariantCulture),
                ["in_reply_to_status_id_str"] = t["id_str"], ["in_reply_to_user_id_str"] = t["user"]?["id_str"],
                ["in_reply_to_screen_name"] = t["user"]?["screen_name"],
                ["retweet_count"] = 0, ["favorite_count"] = 0, ["favorited"] = false, ["retweeted"] = false,
                ["user"] = new JObject {
                    ["id_str"] = me["platform_id"], ["name"] = (Str(r.User["first_name"]) + " " + Str(r.User["last_name"])).Trim(),
                    ["screen_name"] = me["username"], ["location"] = "", ["description"] = "", ["url"] = Str(me["link"]) ?? "",
                    ["followers_count"] = 0, ["friends_count"] = 0, ["profile_background_image_url_https"] = "",
                    ["profile_image_url_https"] = Str(me["avatar_url"]) ?? "",
                },
                ["entities"] = new JObject(), ["_timelines"] = new JArray(r.User["username"]),
            });
            return Ok();
        });

        On(g, "GET", "/linkedin_feed.json", true, r =>
            new JArray(((JArray)r.User["linkedin_feed"]).OrderByDescending(x => x.Value<long>("timestamp")).Select(x => Store.Clean(x))));

        On(g, "GET", "/listening_queries.json", true, r => Store.Clean(r.User["listening_queries"]));

        // Body {platform, query} adds a keyword; {platform, query_id, delete:true} removes one.
        On(g, "POST", "/set_listening_query", true, r => {
            var queries = (JArray)r.User["listening_queries"];
            if (r.Obj.Value<bool?>("delete") == true) {
                var q = queries.FirstOrDefault(x => Str(x["id"]) == r.B("query_id"));
                if (q == null) return Fail("No such listening query");
                q.Remove();
                return Ok();
            }
            var text = (r.B("query") ?? "").Trim();
            if (text.Length == 0) return Fail("The keyword is empty");
            if (queries.Any(x => string.Equals(Str(x["query"]), text, StringComparison.OrdinalIgnoreCase))) return Fail("You are already listening for " + text);
            queries.Add(new JObject { ["id"] = S.NextId().ToString(), ["platform"] = r.B("platform") ?? "Twitter", ["query"] = text, ["created"] = Now });
            return Ok();
        });

        // One item per analysed Facebook post that still exists; counts come from the post itself.
        On(g, "GET", "/analytics.json", true, r => {
            var result = new JArray();
            foreach (var a in ((JArray)r.User["analytics"]).OfType<JObject>()) {
                var post = ((JArray)r.User["facebook_posts"]).OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == Str(a["post_id"]));
                if (post == null) continue;
                int likes = (post["likes"]?["data"] as JArray)?.Count ?? 0;
                var comments = (post["comments"]?["data"] as JArray) ?? new JArray();
                int ncomments = comments.Count + comments.Sum(c => (c["comments"]?["data"] as JArray)?.Count ?? 0);
                var created = Store.ParseDate(post["created_time"]);
                var id = Str(post["id"]);
                int paid = a.Value<int>("impressions_paid"), organic = a.Value<int>("impressions_organic");
                JObject M(string name, string title, int v) => new JObject {
                    ["name"] = name, ["period"] = "lifetime", ["title"] = title, ["description"] = "Lifetime: " + title,
                    ["id"] = id + "/insights/" + name + "/lifetime", ["values"] = new JArray(new JObject { ["value"] = v }),
                };
                result.Add(new JObject {
                    ["stats"] = new JObject {
                        ["id"] = id, ["url"] = "https://www.facebook.com/" + id.Replace('_', '/'),
                        ["picture"] = post["picture"] ?? "", ["icon"] = "", ["nlikes"] = likes, ["ncomments"] = ncomments,
                        ["nshares"] = a.Value<int>("shares"), ["message"] = post["message"] ?? post["story"] ?? "",
                        ["created_time"] = Store.Iso(created), ["updated_time"] = Store.Iso(created), ["application"] = "BeldaTra",
                        ["post_impressions_paid"] = M("post_impressions_paid", "Paid impressions", paid),
                        ["post_impressions_organic"] = M("post_impressions_organic", "Organic impressions", organic),
                        ["post_impressions"] = M("post_impressions", "Total impressions", paid + organic),
                        ["post_impressions_unique"] = M("post_impressions_unique", "Total reach", a.Value<int>("reach")),
                        ["post_engaged_users"] = M("post_engaged_users", "Engaged users", a.Value<int>("engaged_users") + likes + ncomments),
                        ["post_consumptions"] = M("post_consumptions", "Post clicks", a.Value<int>("clicks")),
                    },
                    ["post_created"] = Store.Iso(created), ["ddate"] = created.ToString("yyyy-MM-dd"),
                    ["platform_id"] = post["source_platform_id"], ["platform_post_id"] = id,
                });
            }
            return result;
        });
    }

    // The page of a tweet ("View Post" in the listening tab; ExtraModels.cs LinkUrl gives the
    // screen name with its "@").
    void MapTweetPages(IEndpointRouteBuilder g)
    {
        On(g, "GET", "/{screen}/status/{id}", false, r => {
            var values = r.Http.Request.RouteValues;
            var t = Tweet(values["id"]?.ToString());
            // This stub answers 404 when the screen name in the path differs from the tweet's
            // author, whereas twitter.com ignores the screen name in a status path and finds the
            // tweet by its id alone.
            if (t == null || !string.Equals(Str(t["user"]?["screen_name"]), values["screen"]?.ToString().TrimStart('@'), StringComparison.OrdinalIgnoreCase))
                return Html("Twitter", "<p>Sorry, that page doesn't exist!</p>", 404);
            return Html(Str(t["user"]?["name"]) + " on Twitter", "<p>@" + Enc(Str(t["user"]?["screen_name"])) + " · " + Enc(Str(t["created_at"])) + "</p><p>" + Enc(Str(t["text"])) + "</p>" +
                "<p>" + t.Value<long>("retweet_count") + " Retweets · " + t.Value<long>("favorite_count") + " Likes</p>");
        });
    }

    JObject LikeFacebook(Req r, bool like)
    {
        var (post, comment, parent) = FindFacebook(r.User, r.Q("id"));
        if (post == null) return Fail("No such post");
        if (comment != null) {
            if ((comment.Value<bool?>("user_likes") ?? false) == like) return Ok();
            comment["user_likes"] = like;
            comment["like_count"] = Math.Max(0, (comment.Value<int?>("like_count") ?? 0) + (like ? 1 : -1));
            return Ok();
        }
        var source = r.Q("source_id");
        if (post["likes"] is not JObject likes) post["likes"] = likes = new JObject { ["data"] = new JArray() };
        var data = Store.Arr(likes, "data");
        var mine = data.FirstOrDefault(x => Str(x["id"]) == source);
        if (like == (mine != null)) return Ok();
        if (like) {
            var account = ((JArray)r.User["social_accounts"]).OfType<JObject>().FirstOrDefault(a => Str(a["platform_id"]) == source);
            data.Add(new JObject { ["id"] = source, ["name"] = account?["username"] ?? r.User["username"] });
        } else mine.Remove();
        return Ok();
    }

    /// <summary>A Facebook post of the user by id, or the comment / reply with that id and its post (and parent comment).</summary>
    static (JObject post, JObject comment, JObject parent) FindFacebook(JObject user, string id)
    {
        foreach (var post in ((JArray)user["facebook_posts"]).OfType<JObject>()) {
            if (Str(post["id"]) == id) return (post, null, null);
            foreach (var c in (post["comments"]?["data"] as JArray ?? new JArray()).OfType<JObject>()) {
                if (Str(c["id"]) == id) return (post, c, null);
                foreach (var reply in (c["comments"]?["data"] as JArray ?? new JArray()).OfType<JObject>())
                    if (Str(reply["id"]) == id) return (post, reply, c);
            }
        }
        return (null, null, null);
    }

    IEnumerable<JObject> Tweets() => ((JArray)S.Root["tweets"]).OfType<JObject>();
    JObject Tweet(string id) => Tweets().FirstOrDefault(t => Str(t["id_str"]) == id);
    static JObject TwitterAccount(JObject user) => ((JArray)user["social_accounts"]).OfType<JObject>().FirstOrDefault(a => Str(a["platform"]) == "Twitter");
    static DateTime TweetTime(JObject t) =>
        DateTime.TryParseExact(Str(t["created_at"]), TwitterDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;
}
