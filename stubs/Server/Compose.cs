// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// The composer: scheduled posts (API.6.cs SendPost, API.5.cs SendPostJSON / DeletePost /
// UploadImageSync, API.cs RemoveGPost, API.6.cs GetUpcomingPosts), uploaded images, and the
// /api/post/submit and /api/post/finish calls of StorytellingTab.Methods.cs SubmitPost.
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
    /// The pending-post protocol of StorytellingTab.Methods.cs, answered in the Response-Message
    /// header. The user comes from ?auth= (or an "auth" field); the body is the pending-post JSON.
    /// submit: "credentials invalid" | "image empty" (it names an image that is neither in the body
    /// nor uploaded yet) | "pending post received" (the post is now among the upcoming posts).
    /// finish: "credentials invalid" | "pending previously received" (already posted) | "success".
    /// </summary>
    object SubmitPending(Req r, bool finish)
    {
        var body = r.Obj;
        var user = S.Authenticate(r.Q("auth")) ?? S.Authenticate(r.B("auth"));
        string message;
        JObject answer;
        var id = Field(body, "pending_id", "pendingId", "PendingId", "post_id", "PostId", "id");
        if (user == null) { message = "credentials invalid"; answer = Fail(message); }
        else if (string.IsNullOrEmpty(id)) { message = "missing pending id"; answer = Fail(message); }
        else {
            var pending = Store.Arr(user, "_pending_posts").OfType<JObject>().FirstOrDefault(p => Str(p["id"]) == id);
            if (pending == null) Store.Arr(user, "_pending_posts").Add(pending = new JObject { ["id"] = id, ["received"] = Now });
            var image = Field(body, "image_file_name", "imageFileName", "image_name", "image", "photo", "Photo");
            var data = Field(body, "image_data", "imageData", "ImageData");
            if (!string.IsNullOrEmpty(image) && !string.IsNullOrEmpty(data)) {
                try { S.Files["uploads/" + image] = ("image/jpeg", Convert.FromBase64String(data)); } catch { }
            }
            bool imageReady = string.IsNullOrEmpty(image) || S.Files.ContainsKey("uploads/" + image);
            if (Str(pending["status"]) == "posted") {
                message = finish ? "pending previously received" : "pending post received";
            } else if (!finish && !imageReady) {
                pending["status"] = "awaiting image";
                message = "image empty";
            } else {
                var post = PendingToPost(user, body, imageReady && !string.IsNullOrEmpty(image) ? "https://" + r.Host + "/uploads/" + image : "");
                if (post == null) { message = "no social accounts"; answer = Fail(message); r.Http.Response.Headers["Response-Message"] = message; return answer; }
                pending["status"] = "posted";
                pending["post_id"] = post["id"];
                message = finish ? "success" : "pending post received";
            }
            answer = new JObject { ["ok"] = true, ["message"] = message };
        }
        r.Http.Response.Headers["Response-Message"] = message;
        return answer;
    }

    /// <summary>Makes an upcoming "Self" post from a pending-post JSON: per-network entries if it has them, else its message to every selected account.</summary>
    JObject PendingToPost(JObject user, JObject body, string imageUrl)
    {
        var details = new JArray();
        var entries = body.Properties().Select(p => p.Value).OfType<JArray>()
            .FirstOrDefault(a => a.Count > 0 && a.All(e => e is JObject o && o["platform"] != null));
        var master = Field(body, "message", "master_message", "MasterMessage", "text", "Message") ?? "";
        if (entries != null) {
            foreach (JObject e in entries)
                details.Add(new JObject {
                    ["platform_id"] = e["platform_id"], ["platform_name"] = e["platform_name"] ?? e["username"], ["platform"] = e["platform"],
                    ["message"] = Str(e["message"]) is string m && m.Length > 0 ? m : master, ["image_url"] = imageUrl,
                });
        } else {
            foreach (var a in ((JArray)user["social_accounts"]).OfType<JObject>().Where(a => Str(a["selected"]) == "1" && IsPostingPlatform(Str(a["platform"]))))
                details.Add(new JObject {
                    ["platform_id"] = a["platform_id"], ["platform_name"] = a["username"], ["platform"] = a["platform"],
                    ["message"] = master, ["image_url"] = imageUrl,
                });
        }
        if (details.Count == 0) return null;
        var when = Field(body, "publish_timestamp", "publish_date", "post_date", "PostDate", "date", "publish");
        DateTime publish = long.TryParse(when, out var secs) ? DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime
            : Store.ParseDate(when) is var d && d != DateTime.MinValue ? d : DateTime.UtcNow.AddMinutes(2);
        var post = new JObject {
            ["id"] = S.NextId(), ["ptype"] = "Self", ["source_type"] = 0, ["created"] = Now,
            ["publish"] = Store.Iso(publish), ["details"] = details.ToString(Formatting.None),
        };
        ((JArray)user["posts"]).Add(post);
        return post;
    }

    static bool IsPostingPlatform(string p) => p != null && (p.StartsWith("Facebook") || p.StartsWith("LinkedIn") || p == "Twitter");

    static string Field(JObject o, params string[] names)
    {
        foreach (var n in names)
            if (Str(o[n]) is string v && v.Length > 0) return v;
        return null;
    }
}
