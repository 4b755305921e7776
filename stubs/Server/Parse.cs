// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

// api.parse.com, the Parse REST API the app's Parse calls reach: users (LoginPage.cs,
// UnknownFacebookLogin.cs), AppFeedback (ContactFormPage.cs), DispatchReports and files
// (DispatchReporter.cs), installations. Parse-shaped answers: objectId, createdAt, updatedAt,
// sessionToken; errors as {code, error} with 400/404.
sealed partial class Routes
{
    void MapParse(IEndpointRouteBuilder g)
    {
        On(g, "POST", "/1/users", false, r => {
            var b = r.Obj;
            var name = r.B("username");
            if (string.IsNullOrEmpty(name)) return ParseError(400, 200, "bad or missing username");
            if (string.IsNullOrEmpty(r.B("password"))) return ParseError(400, 201, "password is required");
            if (ParseObjs("_User").Any(u => Str(u["username"]) == name)) return ParseError(400, 202, "Account already exists for this username.");
            var user = new JObject();
            if (ApplyParseOps(user, b, true) is IResult err) return err;
            var created = NewParseObject("_User", user);
            created["_session_token"] = "r:" + Store.NewToken();
            return Json(new JObject { ["objectId"] = created["objectId"], ["createdAt"] = created["createdAt"], ["sessionToken"] = created["_session_token"] }, 201);
        });

        On(g, "GET", "/1/login", false, r => ParseLogin(r.Q("username"), r.Q("password")));

        On(g, "GET", "/1/users", false, r => ParseQuery("_User", r));
        On(g, "PUT", "/1/users/{id}", false, r => {
            var u = ParseObjs("_User").FirstOrDefault(x => Str(x["objectId"]) == RouteId(r));
            if (u == null) return ParseError(404, 101, "Object not found.");
            bool master = !string.IsNullOrEmpty(r.Http.Request.Headers["X-Parse-Master-Key"]);
            if (!master && SessionUser(r) != u) return ParseError(400, 206, "cannot modify user " + Str(u["objectId"]));
            var name = r.B("username");
            if (name != null && ParseObjs("_User").Any(x => x != u && Str(x["username"]) == name)) return ParseError(400, 202, "Account already exists for this username.");
            if (ApplyParseOps(u, r.Obj, true) is IResult err) return err;
            u["updatedAt"] = ParseNow();
            return new JObject { ["updatedAt"] = u["updatedAt"] };
        });

        On(g, "POST", "/1/classes/{cls}", false, r => ParseCreate(RouteClass(r), r));

        // An installation with a known installationId is updated rather than added again.
        On(g, "POST", "/1/installations", false, r => {
            var existing = ParseObjs("_Installation").FirstOrDefault(i => r.B("installationId") != null && Str(i["installationId"]) == r.B("installationId"));
            if (existing == null) return ParseCreate("_Installation", r);
            if (ApplyParseOps(existing, r.Obj, false) is IResult err) return err;
            existing["updatedAt"] = ParseNow();
            return new JObject { ["objectId"] = existing["objectId"], ["createdAt"] = existing["createdAt"], ["updatedAt"] = existing["updatedAt"] };
        });
        On(g, "PUT", "/1/installations/{id}", false, r => ParseUpdate("_Installation", r));

        // A push goes to the installations named by "where" (installationId) that have not turned
        // pushes off ("enabled": false); "delivered" counts them.
        On(g, "POST", "/1/push", false, r => {
            var id = Str(r.Obj["where"]?["installationId"]);
            // Nothing is sent here; the stub only counts matching installations. Parse itself
            // delivers the notification. Of the "where" query, only installationId is read, so
            // channel targeting and any other constraints are ignored, whereas Parse matches the
            // full query.
            var delivered = ParseObjs("_Installation").Count(i => (id == null || Str(i["installationId"]) == id) && i.Value<bool?>("enabled") != false);
            return new JObject { ["result"] = true, ["delivered"] = delivered };
        });

        On(g, "POST", "/1/files/{name}", false, r => {
            if (r.Raw.Length == 0) return ParseError(400, 130, "Could not store file.");
            var name = "tfss-" + Guid.NewGuid().ToString("N") + "-" + r.Http.Request.RouteValues["name"];
            S.Files["parse/" + name] = (r.Http.Request.ContentType ?? "application/octet-stream", r.Raw);
            return Json(new JObject { ["name"] = name, ["url"] = "https://" + r.Host + "/1/files/" + name }, 201);
        });
    }

    object ParseLogin(string name, string password)
    {
        var u = ParseObjs("_User").FirstOrDefault(x => Str(x["username"]) == name);
        bool good = false;
        if (u != null && !string.IsNullOrEmpty(password)) {
            try { good = BCrypt.Net.BCrypt.Verify(password, Str(u["_hashed_password"])); } catch { good = false; }
        }
        if (!good) return ParseError(404, 101, "Invalid username/password.");
        if (Str(u["_session_token"]) == null) u["_session_token"] = "r:" + Store.NewToken();
        return WithSession(u);
    }

    JObject WithSession(JObject u)
    {
        var o = (JObject)Store.Clean(u);
        o["sessionToken"] = u["_session_token"];
        return o;
    }

    JObject SessionUser(Req r)
    {
        var token = r.Http.Request.Headers["X-Parse-Session-Token"].ToString();
        return string.IsNullOrEmpty(token) ? null : ParseObjs("_User").FirstOrDefault(u => Str(u["_session_token"]) == token);
    }

    object ParseCreate(string cls, Req r)
    {
        if (r.Body is not JObject body) return ParseError(400, 107, "invalid JSON");
        var o = new JObject();
        if (ApplyParseOps(o, body, false) is IResult err) return err;
        var created = NewParseObject(cls, o);
        r.Http.Response.Headers.Location = "https://" + r.Host + "/1/classes/" + cls + "/" + created["objectId"];
        return Json(new JObject { ["objectId"] = created["objectId"], ["createdAt"] = created["createdAt"] }, 201);
    }

    object ParseUpdate(string cls, Req r)
    {
        var o = ParseObjs(cls).FirstOrDefault(x => Str(x["objectId"]) == RouteId(r));
        if (o == null) return ParseError(404, 101, "Object not found.");
        if (ApplyParseOps(o, r.Obj, false) is IResult err) return err;
        o["updatedAt"] = ParseNow();
        return new JObject { ["updatedAt"] = o["updatedAt"] };
    }

    /// <summary>where (JSON: equality, $exists), limit (100).</summary>
    object ParseQuery(string cls, Req r)
    {
        JObject where = null;
        if (!string.IsNullOrEmpty(r.Q("where"))) {
            try { where = Store.ParseJson(r.Q("where")) as JObject; } catch { return ParseError(400, 107, "invalid JSON"); }
        }
        var list = ParseObjs(cls).Where(o => where == null || ParseMatch(o, where)).ToList();
        // Only "where" and "limit" are read here; Parse also honours skip, order, count and keys,
        // which this stub ignores.
        int limit = int.TryParse(r.Q("limit"), out var l) ? l : 100;
        var result = new JObject { ["results"] = new JArray(list.Take(limit).Select(o => Store.Clean(o))) };
        return result;
    }

    static bool ParseMatch(JObject o, JObject where)
    {
        foreach (var p in where.Properties()) {
            var v = o[p.Name];
            if (p.Value is JObject cond && cond.Properties().Any(c => c.Name.StartsWith("$"))) {
                foreach (var c in cond.Properties()) {
                    // Every operator other than $exists passes here, so $ne, $lt, $gt, $in and the
                    // rest never filter anything out, whereas Parse applies each of them.
                    bool ok = c.Name switch {
                        "$exists" => (v != null && v.Type != JTokenType.Null) == c.Value.Value<bool>(),
                        _ => true,
                    };
                    if (!ok) return false;
                }
            } else if (!ParseEq(v, p.Value)) return false;
        }
        return true;
    }

    static bool ParseEq(JToken a, JToken b)
    {
        if (a == null || a.Type == JTokenType.Null) return b == null || b.Type == JTokenType.Null;
        if (a is JArray arr && b is not JArray) return arr.Any(x => ParseEq(x, b));
        if (a is JObject ao && b is JObject bo && ao["objectId"] != null) return Str(ao["objectId"]) == Str(bo["objectId"]);
        return JToken.DeepEquals(a, b) || (a is JValue && b is JValue && Str(a) == Str(b));
    }

    /// <summary>Sets fields, honouring {"__op": Delete}; a user's password is kept as a bcrypt hash.</summary>
    static IResult ApplyParseOps(JObject target, JObject body, bool isUser)
    {
        foreach (var p in body.Properties()) {
            if (p.Name is "objectId" or "createdAt" or "updatedAt" or "sessionToken" || p.Name.StartsWith("_")) continue;
            if (isUser && p.Name == "password") {
                if (string.IsNullOrEmpty(Str(p.Value))) return ParseError(400, 201, "password is required");
                target["_hashed_password"] = BCrypt.Net.BCrypt.HashPassword(Str(p.Value), 8);
                target.Remove("_session_token");
                continue;
            }
            if (p.Value is JObject op && Str(op["__op"]) is string kind) {
                switch (kind) {
                    case "Delete": target.Remove(p.Name); break;
                    // Only Delete is handled, so Increment, Add, AddUnique and Remove, which Parse
                    // applies, are rejected here with error 111.
                    default: return ParseError(400, 111, "unknown operation " + kind);
                }
                continue;
            }
            target[p.Name] = p.Value.DeepClone();
        }
        return null;
    }

    JObject NewParseObject(string cls, JObject o)
    {
        o["objectId"] = Store.NewToken().Substring(0, 10);
        o["createdAt"] = o["updatedAt"] = ParseNow();
        ParseClass(cls).Add(o);
        return o;
    }

    IEnumerable<JObject> ParseObjs(string cls) => ParseClass(cls).OfType<JObject>();

    JArray ParseClass(string cls)
    {
        if (S.Root["parse"] is not JObject parse) S.Root["parse"] = parse = new JObject();
        return Store.Arr(parse, cls);
    }

    static string RouteId(Req r) => r.Http.Request.RouteValues["id"]?.ToString();
    static string RouteClass(Req r) => r.Http.Request.RouteValues["cls"]?.ToString();
    static string ParseNow() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
    static IResult ParseError(int status, int code, string error) => Json(new JObject { ["code"] = code, ["error"] = error }, status);
}
