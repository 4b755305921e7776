// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The composer: scheduled posts (API.PostingAndAuthentication.cs SendPost, API.SocialAccounts.cs SendPostJSON / DeletePost /
// UploadImageSync, API.cs RemoveGPost, API.PostingAndAuthentication.cs GetUpcomingPosts), uploaded images, and the
// /api/post/submit and /api/post/finish calls of StorytellingTab.SubmitAndSwipes.cs SubmitPost.
sealed partial class Routes
{
    void MapCompose(IEndpointRouteBuilder g)
    {
        // Body (PostObject): publish_timestamp (unix seconds), publish_date_readable, post_id,
        // details (a JSON string of [{platform_id, platform_name, platform, message, image_url}]),
        // delete_gpost_id.
        On(g, "POST", "/post", true, r => {
            JArray details;
            try { details = Store.ParseJson(r.B("details") ?? "") as JArray; } catch { details = null; }
            if (details == null || details.Count == 0) return Fail("Choose at least one social account to post to");
            var accounts = (JArray)r.User["social_accounts"];
            foreach (var d in details.OfType<JObject>()) {
                var account = accounts.OfType<JObject>().FirstOrDefault(a => Str(a["platform_id"]) == Str(d["platform_id"]) && Str(a["platform"]) == Str(d["platform"]));
                if (account == null) return Fail("Unknown social account " + Str(d["platform"]) + " " + Str(d["platform_id"]));
                if (account.Value<bool?>("valid") == false) return Fail("The " + Str(d["platform"]) + " account " + Str(account["username"]) + " needs to be connected again");
                if (string.IsNullOrWhiteSpace(Str(d["message"])) && string.IsNullOrEmpty(Str(d["image_url"]))) return Fail("The post is empty");
            }
            var publish = long.TryParse(r.B("publish_timestamp"), out var secs)
                ? DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime
                : Store.ParseDate(r.Obj["publish_date_readable"]) is var d2 && d2 != DateTime.MinValue ? d2 : DateTime.UtcNow;
            var posts = (JArray)r.User["posts"];
            var gpost = r.B("delete_gpost_id");
            if (!string.IsNullOrEmpty(gpost)) posts.OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == gpost && Str(p["ptype"]) != "Self")?.Remove();
            var postId = r.B("post_id");
            var post = string.IsNullOrEmpty(postId) ? null : posts.OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == postId && Str(p["ptype"]) == "Self");
            if (post == null) {
                post = new JObject { ["id"] = S.NextId(), ["ptype"] = "Self", ["source_type"] = 0, ["created"] = Now };
                posts.Add(post);
            } else post["updated"] = Now;
            post["publish"] = Store.Iso(publish);
            post["details"] = details.ToString(Formatting.None);
            return new JObject { ["ok"] = true, ["post_id"] = post["id"] };
        });

        On(g, "POST", "/delete_post", true, r => RemovePost(r.User, r.B("post_id"), true));
        On(g, "POST", "/remove_gpost", true, r => RemovePost(r.User, r.B("gpost_id"), false));

        // Upcoming posts, soonest last in the array (the app lists the array backwards).
        On(g, "GET", "/all_upcoming_posts.json", true, r => {
            var now = DateTime.UtcNow;
            var posts = ((JArray)r.User["posts"]).OfType<JObject>()
                .Where(p => Store.ParseDate(p["publish"]) > now)
                .OrderByDescending(p => Store.ParseDate(p["publish"]))
                .Select(p => Store.Clean(p));
            return new JObject { ["ok"] = true, ["posts"] = new JArray(posts) };
        });

        // Multipart field "image_upload"; the bytes are served back at the returned url.
        On(g, "POST", "/image_upload", true, r => {
            var file = r.Form?.Files["image_upload"] ?? r.Form?.Files.FirstOrDefault();
            if (file == null || file.Length == 0) return Fail("No image in the upload");
            using var ms = new MemoryStream();
            file.CopyTo(ms);
            var ext = Path.GetExtension(file.FileName);
            var name = S.NextId() + (string.IsNullOrEmpty(ext) ? ".jpg" : ext);
            S.Files["uploads/" + name] = (string.IsNullOrEmpty(file.ContentType) ? "image/jpeg" : file.ContentType, ms.ToArray());
            return new JObject { ["ok"] = true, ["url"] = "https://" + r.Host + "/uploads/" + name };
        });

        On(g, "GET", "/uploads/{name}", false, r =>
            S.Files.TryGetValue("uploads/" + r.Http.Request.RouteValues["name"], out var f) ? Results.Bytes(f.Data, f.Type) : null);

        // The image bucket that SubmitPost's image writer puts a post's image into by name.
        On(g, "PUT", "/uploads/{name}", false, r => {
            if (r.Raw.Length == 0) return Fail("Empty upload");
            var name = r.Http.Request.RouteValues["name"]?.ToString();
            S.Files["uploads/" + name] = (r.Http.Request.ContentType ?? "image/jpeg", r.Raw);
            // A pending post that waited for this image is posted now.
            foreach (var user in S.Users.OfType<JObject>())
                foreach (var p in Store.Arr(user, "_pending_posts").OfType<JObject>().Where(p => Str(p["status"]) == "awaiting image" && Str(p["body"]?["image_file_name"]) == name)) {
                    p["post_id"] = PendingToPost(user, (JObject)p["body"], r.Host)["id"];
                    p["status"] = "posted";
                }
            return new JObject { ["ok"] = true, ["url"] = "https://" + r.Host + "/uploads/" + name };
        });

        On(g, "GET", "/static/{name}", false, r => Png(r.Http.Request.RouteValues["name"]?.ToString()));

        On(g, "POST", "/api/post/submit", false, r => SubmitPending(r, false));
        On(g, "POST", "/api/post/finish", false, r => SubmitPending(r, true));
    }

    JObject RemovePost(JObject user, string id, bool self)
    {
        var post = ((JArray)user["posts"]).OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == id && (Str(p["ptype"]) == "Self") == self);
        if (post == null) return Fail("No such upcoming post");
        post.Remove();
        return Ok();
    }

    /// <summary>
    /// The pending-post protocol of StorytellingTab.SubmitAndSwipes.cs SubmitPost, answered in the
    /// Response-Message header. The user comes from ?auth=; the body is the pending-post JSON of
    /// PendingPostsManager.CreatePendingPostJson: post_id (the pending id), details (a JSON string of
    /// [{platform_id, platform_name, platform, message, image_url (the image's file name)}]),
    /// publish_timestamp (unix seconds), message, image_file_name, image_data (base64), and
    /// edit_post_id when an upcoming post is edited.
    /// submit: "credentials invalid" | "400 Client Error: Bad Request" | "400 Client Error: Bad
    /// Request. Timestamp properly" | "image empty" (it names an image that is neither in the body
    /// nor in the bucket yet) | "pending post received" (the post is now among the upcoming posts).
    /// finish (the app found the bucket unusable, or the image there already): the same checks, then
    /// "pending previously received" (already posted) | "success" (posted now).
    /// </summary>
    object SubmitPending(Req r, bool finish)
    {
        var body = r.Obj;
        var user = S.Authenticate(r.Q("auth"));
        var message = user == null ? "credentials invalid" : CheckPending(user, body);
        if (message == null) {
            var id = Str(body["post_id"]);
            var pendings = Store.Arr(user, "_pending_posts");
            var pending = pendings.OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == id);
            if (pending == null) pendings.Add(pending = new JObject { ["id"] = id, ["received"] = Now });
            var image = Str(body["image_file_name"]);
            var data = Str(body["image_data"]);
            if (!string.IsNullOrEmpty(image) && !string.IsNullOrEmpty(data))
                S.Files["uploads/" + image] = ("image/jpeg", Convert.FromBase64String(data));
            if (Str(pending["status"]) == "posted") {
                message = finish ? "pending previously received" : "pending post received";
            } else if (!finish && !string.IsNullOrEmpty(image) && !image.Contains("://") && !S.Files.ContainsKey("uploads/" + image)) {
                pending["status"] = "awaiting image";
                pending["body"] = body.DeepClone();
                message = "image empty";
            } else {
                var post = PendingToPost(user, body, r.Host);
                pending["status"] = "posted";
                pending["post_id"] = post["id"];
                message = finish ? "success" : "pending post received";
            }
        }
        r.Http.Response.Headers["Response-Message"] = message;
        return new JObject { ["ok"] = message == "success" || message.StartsWith("pending"), ["message"] = message };
    }

    /// <summary>Null when the pending post can be posted, else the Response-Message that refuses it.</summary>
    string CheckPending(JObject user, JObject body)
    {
        const string bad = "400 Client Error: Bad Request";
        JArray details;
        try { details = Store.ParseJson(Str(body["details"]) ?? "") as JArray; } catch { details = null; }
        if (string.IsNullOrEmpty(Str(body["post_id"])) || details == null || details.Count == 0) return bad;
        if (!string.IsNullOrEmpty(Str(body["image_data"]))) {
            try { Convert.FromBase64String(Str(body["image_data"])); } catch (FormatException) { return bad; }
        }
        var accounts = (JArray)user["social_accounts"];
        foreach (var d in details.OfType<JObject>()) {
            var account = accounts.OfType<JObject>().FirstOrDefault(a => Str(a["platform_id"]) == Str(d["platform_id"]) && Str(a["platform"]) == Str(d["platform"]));
            if (account == null) return bad;
            if (account.Value<bool?>("valid") == false) return "credentials invalid";
            if (string.IsNullOrWhiteSpace(Str(d["message"])) && string.IsNullOrEmpty(Str(d["image_url"]))) return bad;
        }
        // The app moves a time before now + 2 minutes to now + 2 minutes; one well before now is refused.
        if (!long.TryParse(Str(body["publish_timestamp"]), out var secs) || DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime < DateTime.UtcNow.AddMinutes(-5))
            return bad + ". Timestamp properly";
        return null;
    }

    /// <summary>Makes (or, for edit_post_id, rewrites) the upcoming "Self" post of a pending post; each
    /// detail's image file name becomes its "image" (the app lists it under /uploads/) and image_url.</summary>
    JObject PendingToPost(JObject user, JObject body, string host)
    {
        var details = (JArray)Store.ParseJson(Str(body["details"]));
        foreach (var d in details.OfType<JObject>()) {
            var image = Str(d["image_url"]);
            if (string.IsNullOrEmpty(image) || image.Contains("://")) continue;
            d["image"] = image;
            d["image_url"] = "https://" + host + "/uploads/" + image;
        }
        var posts = (JArray)user["posts"];
        var editId = Str(body["edit_post_id"]);
        var post = string.IsNullOrEmpty(editId) ? null : posts.OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == editId && Str(p["ptype"]) == "Self");
        if (post == null) {
            post = new JObject { ["id"] = S.NextId(), ["ptype"] = "Self", ["source_type"] = 0, ["created"] = Now };
            posts.Add(post);
        } else post["updated"] = Now;
        post["publish"] = Store.Iso(DateTimeOffset.FromUnixTimeSeconds(long.Parse(Str(body["publish_timestamp"]))).UtcDateTime);
        post["details"] = details.ToString(Formatting.None);
        return post;
    }
}
