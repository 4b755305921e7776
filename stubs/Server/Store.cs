// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

/// <summary>
/// The servers' data, in memory, seeded from seed.json. Users carry their own social accounts,
/// posts, listening data and so on; articles, ideas, tags, questions and resources are shared.
/// Every request handler runs while holding <see cref="Sync"/>.
/// </summary>
public sealed class Store
{
    public readonly object Sync = new();
    public readonly JObject Root;
    /// <summary>Uploaded files by name: /image_upload, PUT /uploads/NAME and Parse files.</summary>
    public readonly Dictionary<string, (string Type, byte[] Data)> Files = new();
    /// <summary>While true, every route answers 503 with a plain-text page, as a server that is down does.</summary>
    public bool Down;
    readonly Dictionary<string, HashSet<string>> verifiedHashes = new();
    long nextId;

    // ParameterObfuscator's protocol (src/Core/ParameterObfuscator.cs): AES-128-CBC, key = IV.
    static readonly byte[] AuthKey = Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");

    public Store(string seedJson)
    {
        Root = (JObject)ParseJson(seedJson);
        nextId = Root.Value<long?>("next_id") ?? 90000;
        foreach (var key in new[] { "users", "facebook_identities", "articles", "ideas", "tags", "signup_questions", "resources", "themes", "tweets", "outbox" })
            Arr(Root, key);
        foreach (JObject u in Users) {
            foreach (var key in new[] { "social_accounts", "posts", "subscriptions", "facebook_posts", "linkedin_feed", "listening_queries", "analytics", "referrals", "events" })
                Arr(u, key);
            if (u["signup_answers"] is not JObject) u["signup_answers"] = new JObject();
            // Seeded posts say how far ahead they are due, so they stay upcoming whenever the server starts.
            foreach (JObject p in (JArray)u["posts"])
                if (p["publish_in_hours"] != null) {
                    p["publish"] = Iso(DateTime.UtcNow.AddHours(p.Value<double>("publish_in_hours")));
                    p.Remove("publish_in_hours");
                }
        }
    }

    public JArray Users => (JArray)Root["users"];

    public long NextId() => ++nextId;

    public JObject FindUser(string nameOrEmail)
    {
        if (string.IsNullOrEmpty(nameOrEmail)) return null;
        return Users.OfType<JObject>().FirstOrDefault(u =>
            string.Equals(Str(u["username"]), nameOrEmail, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Str(u["email"]), nameOrEmail, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>bcrypt check of a client-made hash (a new salt every time) against the user's password.</summary>
    public bool CheckHash(JObject user, string hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        var name = Str(user["username"]);
        var pw = Str(user["password"]) ?? "";
        if (!verifiedHashes.TryGetValue(name + "\n" + pw, out var ok)) verifiedHashes[name + "\n" + pw] = ok = new HashSet<string>();
        if (ok.Contains(hash)) return true;
        bool good;
        try { good = BCrypt.Net.BCrypt.Verify(pw, hash); } catch { good = false; }
        if (good) ok.Add(hash);
        return good;
    }

    /// <summary>The user named by an auth= blob, if its token or bcrypt hash is right.</summary>
    public JObject Authenticate(string blob)
    {
        var j = DecodeAuth(blob);
        if (j == null) return null;
        var user = FindUser(Str(j["username"]));
        if (user == null || user.Value<bool?>("disabled") == true) return null;
        var token = Str(j["login_token"]);
        if (!string.IsNullOrEmpty(token)) return token == IssueLoginToken(user) ? user : null;
        return CheckHash(user, Str(j["bcrypt_pw"])) ? user : null;
    }

    public static JObject DecodeAuth(string hex)
    {
        if (string.IsNullOrEmpty(hex)) return null;
        try {
            using var aes = Aes.Create();
            aes.Key = AuthKey;
            var plain = aes.DecryptCbc(Convert.FromHexString(hex), AuthKey, PaddingMode.PKCS7);
            return ParseJson(Encoding.UTF8.GetString(plain)) as JObject;
        } catch { return null; }
    }

    /// <summary>The same encoding the app makes; for tests and tools that call the server.</summary>
    public static string EncodeAuth(string username, string bcryptPw = null, string loginToken = null)
    {
        var json = new JObject { ["username"] = username, ["bcrypt_pw"] = bcryptPw, ["login_token"] = loginToken }.ToString();
        using var aes = Aes.Create();
        aes.Key = AuthKey;
        return Convert.ToHexString(aes.EncryptCbc(Encoding.UTF8.GetBytes(json), AuthKey, PaddingMode.PKCS7)).ToLowerInvariant();
    }

    public string IssueLoginToken(JObject user)
    {
        // Derived from the username, so a token the phone kept stays good after this server restarts
        // (a real server keeps its tokens).
        if (string.IsNullOrEmpty(Str(user["login_token"])))
            user["login_token"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("login-token:" + Str(user["username"])))).Substring(0, 32).ToLowerInvariant();
        return Str(user["login_token"]);
    }

    // Facebook identities: a token "fbtoken-<identity>" names identity <identity>.
    public JObject IdentityByToken(string token)
    {
        if (string.IsNullOrEmpty(token) || !token.StartsWith("fbtoken-")) return null;
        var name = token.Substring("fbtoken-".Length);
        return ((JArray)Root["facebook_identities"]).OfType<JObject>().FirstOrDefault(i => Str(i["identity"]) == name);
    }

    public JObject IdentityById(string id) =>
        ((JArray)Root["facebook_identities"]).OfType<JObject>().FirstOrDefault(i => FacebookId(Str(i["identity"])) == id);

    /// <summary>A Facebook-like numeric id, derived stably from the identity name.</summary>
    public static string FacebookId(string identity)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(identity ?? ""));
        return (1000000000000000UL + BitConverter.ToUInt64(h, 0) % 9000000000000000UL).ToString();
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>JSON text to tokens, leaving date-like strings as they are and skipping comments.</summary>
    public static JToken ParseJson(string s)
    {
        using var reader = new JsonTextReader(new StringReader(s)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
    }

    public static JArray Arr(JObject o, string key)
    {
        if (o[key] is not JArray a) o[key] = a = new JArray();
        return a;
    }

    public static string Str(JToken t) =>
        t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined ? null
        : t.Type == JTokenType.String ? (string)t
        : t.Type == JTokenType.Date ? Iso(t.Value<DateTime>())
        : t is JValue v ? Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture)
        : t.ToString(Formatting.None);

    public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public static DateTime ParseDate(JToken t)
    {
        if (t == null) return DateTime.MinValue;
        if (t.Type == JTokenType.Date) return t.Value<DateTime>().ToUniversalTime();
        return DateTime.TryParse(Str(t), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d : DateTime.MinValue;
    }

    /// <summary>A copy without the store's own bookkeeping keys (those starting with one "_", except "_id").</summary>
    public static JToken Clean(JToken t)
    {
        var c = t.DeepClone();
        if (c is not JContainer cc) return c;
        foreach (var p in cc.DescendantsAndSelf().OfType<JObject>().SelectMany(o => o.Properties()).Where(p => p.Name.StartsWith("_") && !p.Name.StartsWith("__") && p.Name != "_id").ToList())
            p.Remove();
        return c;
    }
}
