// Stand-in for the Parse .NET SDK (its service and SDK are retired; no registry serves it for this
// runtime): only the members the app calls. It works through Parse's REST API
// (https://api.parse.com/1/...) over WebRequest, which the device points at its server; the
// signed-in user and the installation are kept in the phone's storage, as the SDK did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Parse
{
    public static class ParseClient
    {
        // The app's keys, as its own REST calls send them (LoginPage.cs, UnknownFacebookLogin.cs).
        const string ApplicationId = "YOUR_PARSE_APPLICATION_ID";
        const string Key = "YOUR_PARSE_REST_API_KEY";
        internal static string Server = "https://api.parse.com/1/";

        /// <summary>One REST call; returns the JSON answer, or throws ParseException with Parse's error code.</summary>
        internal static async Task<JObject> RequestAsync(string method, string path, JToken body = null, byte[] raw = null, string contentType = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Server + path);
            request.Method = method;
            request.Headers["X-Parse-Application-Id"] = ApplicationId;
            request.Headers["X-Parse-REST-API-Key"] = Key;
            var session = ParseUser.CurrentUser?.SessionToken;
            if (session != null) request.Headers["X-Parse-Session-Token"] = session;
            if (body != null || raw != null)
            {
                var bytes = raw ?? Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                request.ContentType = contentType ?? "application/json";
                using (var s = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    await s.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
            try
            {
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var text = await reader.ReadToEndAsync().ConfigureAwait(false);
                    return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                string text;
                using (var reader = new StreamReader(e.Response.GetResponseStream())) text = reader.ReadToEnd();
                JObject error = null;
                try { error = JObject.Parse(text); } catch (JsonException) { }
                var code = (int?)error?["code"] ?? (int)ParseException.ErrorCode.OtherCause;
                throw new ParseException((ParseException.ErrorCode)code, (string)error?["error"] ?? e.Message, e);
            }
        }

        // ---- the phone's Parse storage (current user, installation)

        static string StorePath(string name) => Path.Combine(DeviceHost.DataDir, "parse", name + ".json");

        internal static JObject Load(string name)
        {
            var path = StorePath(name);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }

        internal static void Store(string name, JObject value)
        {
            var path = StorePath(name);
            if (value == null) { if (File.Exists(path)) File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, value.ToString());
        }
    }

    public class ParseException : Exception
    {
        public enum ErrorCode
        {
            OtherCause = -1,
            ConnectionFailed = 100,
            ObjectNotFound = 101,
            UsernameTaken = 202,
        }

        public ParseException(ErrorCode code, string message, Exception cause = null) : base(message, cause) { Code = code; }
        public ErrorCode Code { get; }
    }

    public class ParseObject
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> dirty = new HashSet<string>();

        public ParseObject(string className) { ClassName = className; }
        protected ParseObject() : this(null) { ClassName = DefaultClassName(GetType()); }

        static string DefaultClassName(Type type) =>
            typeof(ParseUser).IsAssignableFrom(type) ? "_User" : typeof(ParseInstallation).IsAssignableFrom(type) ? "_Installation" : type.Name;

        public string ClassName { get; }
        public string ObjectId { get; set; }
        internal DateTime? CreatedAt { get; private set; }
        internal DateTime? UpdatedAt { get; private set; }

        public static T Create<T>() where T : ParseObject => (T)Activator.CreateInstance(typeof(T), true);

        public virtual object this[string key]
        {
            get
            {
                if (!values.TryGetValue(key, out var v)) throw new KeyNotFoundException("The given key was not present in the dictionary.");
                return v;
            }
            set { values[key] = value; dirty.Add(key); }
        }

        /// <summary>Adds a key that is not there yet (throws ArgumentException if it is).</summary>
        public void Add(string key, object value)
        {
            if (values.ContainsKey(key)) throw new ArgumentException("Key already exists", key);
            this[key] = value;
        }

        public bool ContainsKey(string key) => values.ContainsKey(key);
        internal void Remove(string key) { values.Remove(key); dirty.Add(key); }

        /// <summary>The REST path of the class ("classes/Name", "users", "installations").</summary>
        internal virtual string ClassPath => "classes/" + ClassName;

        /// <summary>Creates the object (POST) or sends its changed fields (PUT).</summary>
        public virtual async Task SaveAsync()
        {
            bool isNew = ObjectId == null;
            if (!isNew && dirty.Count == 0) return;
            var body = new JObject();
            foreach (var key in dirty) body[key] = values.TryGetValue(key, out var v) ? Encode(v) : new JObject { ["__op"] = "Delete" };
            var answer = await ParseClient.RequestAsync(isNew ? "POST" : "PUT", isNew ? ClassPath : ClassPath + "/" + ObjectId, body).ConfigureAwait(false);
            ApplyServerData(answer);
            dirty.Clear();
            OnSaved();
        }

        internal virtual void OnSaved() { }

        internal void ApplyServerData(JObject data)
        {
            foreach (var p in data.Properties())
            {
                switch (p.Name)
                {
                    case "objectId": ObjectId = (string)p.Value; break;
                    case "createdAt": CreatedAt = ParseDate(p.Value); if (UpdatedAt == null) UpdatedAt = CreatedAt; break;
                    case "updatedAt": UpdatedAt = ParseDate(p.Value); break;
                    // The ACL is dropped, whereas the SDK reads it into the object's ACL.
                    case "ACL": break;
                    default: values[p.Name] = Decode(p.Value); break;
                }
            }
        }

        internal JObject ToStorage()
        {
            var o = new JObject { ["objectId"] = ObjectId };
            foreach (var kv in values) if (kv.Key != "password") o[kv.Key] = Encode(kv.Value);
            if (CreatedAt != null) o["createdAt"] = CreatedAt.Value.ToString("o");
            return o;
        }

        static DateTime? ParseDate(JToken t) =>
            t.Type == JTokenType.Date ? (DateTime?)t : DateTime.TryParse((string)t, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : (DateTime?)null;

        internal static JToken Encode(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case ParseObject o:
                    if (o.ObjectId == null) throw new InvalidOperationException("Save the object before pointing to it");
                    return new JObject { ["__type"] = "Pointer", ["className"] = o.ClassName, ["objectId"] = o.ObjectId };
                case ParseFile f:
                    if (f.Url == null) throw new InvalidOperationException("Save the file before pointing to it");
                    return new JObject { ["__type"] = "File", ["name"] = f.Name, ["url"] = f.Url.ToString() };
                case DateTime d: return new JObject { ["__type"] = "Date", ["iso"] = d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") };
                case JToken t: return t;
                case string s: return s;
                case System.Collections.IDictionary dict:
                    var jo = new JObject();
                    foreach (System.Collections.DictionaryEntry e in dict) jo[e.Key.ToString()] = Encode(e.Value);
                    return jo;
                case System.Collections.IEnumerable list: return new JArray(list.Cast<object>().Select(Encode));
                default: return JToken.FromObject(value);
            }
        }

        internal static object Decode(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.Array: return t.Select(Decode).ToList();
                case JTokenType.Object:
                    var o = (JObject)t;
                    switch ((string)o["__type"])
                    {
                        case "Date": return ParseDate(o["iso"]);
                        case "Pointer":
                        case "Object":
                            // A pointer to any class other than _User becomes a plain ParseObject,
                            // whereas the SDK makes the subclass registered for that class.
                            var p = (string)o["className"] == "_User" ? new ParseUser() : new ParseObject((string)o["className"]);
                            p.ApplyServerData(new JObject(o.Properties().Where(x => x.Name != "__type" && x.Name != "className")));
                            return p;
                        case "File": return new ParseFile((string)o["name"], new Uri((string)o["url"]));
                        default: return o.Properties().ToDictionary(x => x.Name, x => Decode(x.Value));
                    }
                default: return ((JValue)t).Value;
            }
        }
    }

    public class ParseUser : ParseObject
    {
        static ParseUser current;
        static bool loaded;

        static ParseUser() { DeviceHost.Resetting += () => { current = null; loaded = false; }; }

        public ParseUser() { }

        public string Username
        {
            get { return ContainsKey("username") ? this["username"] as string : null; }
            set { this["username"] = value; }
        }

        /// <summary>Sent when signing up or saving; never read back.</summary>
        public string Password { set { this["password"] = value; } }

        internal string SessionToken => ContainsKey("sessionToken") ? this["sessionToken"] as string : null;

        internal override string ClassPath => "users";

        public static ParseQuery<ParseUser> Query => new ParseQuery<ParseUser>("_User");

        /// <summary>The signed-in user (kept in the phone's storage across runs), or null.</summary>
        public static ParseUser CurrentUser
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    var stored = ParseClient.Load("currentUser");
                    if (stored != null) { current = new ParseUser(); current.ApplyServerData(stored); }
                }
                return current;
            }
            private set
            {
                loaded = true;
                current = value;
                ParseClient.Store("currentUser", value?.ToStorage());
            }
        }

        /// <summary>POST /1/users; the new user becomes the current user.</summary>
        public async Task SignUpAsync()
        {
            if (string.IsNullOrEmpty(Username)) throw new InvalidOperationException("Cannot sign up user with an empty name.");
            // Unlike the SDK, which also refuses to sign up a user with an empty password, this
            // stub sends a user with no password as is.
            if (ObjectId != null) throw new InvalidOperationException("Cannot sign up a user that already exists.");
            await base.SaveAsync().ConfigureAwait(false);
            Remove("password");
            CurrentUser = this;
        }

        /// <summary>GET /1/login; the user becomes the current user.</summary>
        public static async Task<ParseUser> LogInAsync(string username, string password)
        {
            var query = "login?username=" + Uri.EscapeDataString(username ?? "") + "&password=" + Uri.EscapeDataString(password ?? "");
            var answer = await ParseClient.RequestAsync("GET", query).ConfigureAwait(false);
            var user = new ParseUser();
            user.ApplyServerData(answer);
            CurrentUser = user;
            return user;
        }

        internal override void OnSaved()
        {
            if (current == this) CurrentUser = this;
        }
    }

    public class ParseInstallation : ParseObject
    {
        static ParseInstallation current;

        static ParseInstallation() { DeviceHost.Resetting += () => current = null; }

        public ParseInstallation() { }

        internal override string ClassPath => "installations";

        /// <summary>This phone's installation (made on first use and kept in the phone's storage).</summary>
        public static ParseInstallation CurrentInstallation
        {
            get
            {
                if (current != null) return current;
                current = new ParseInstallation();
                var stored = ParseClient.Load("currentInstallation");
                if (stored != null) current.ApplyServerData(stored);
                else
                {
                    current["installationId"] = Guid.NewGuid().ToString();
                    current["deviceType"] = "android";
                    ParseClient.Store("currentInstallation", current.ToStorage());
                }
                return current;
            }
        }

        internal override void OnSaved()
        {
            if (this == current) ParseClient.Store("currentInstallation", ToStorage());
        }
    }

    /// <summary>An immutable query; each Where* returns a new one.</summary>
    public class ParseQuery<T> where T : ParseObject
    {
        readonly string className;
        readonly JObject where;

        internal ParseQuery(string className) : this(className, new JObject()) { }
        ParseQuery(string className, JObject where) { this.className = className; this.where = where; }

        ParseQuery<T> With(string key, JToken condition)
        {
            var w = (JObject)where.DeepClone();
            if (w[key] is JObject existing && condition is JObject c) foreach (var p in c.Properties()) existing[p.Name] = p.Value;
            else w[key] = condition;
            return new ParseQuery<T>(className, w);
        }

        public ParseQuery<T> WhereEqualTo(string key, object value) => With(key, ParseObject.Encode(value));
        public ParseQuery<T> WhereDoesNotExist(string key) => With(key, new JObject { ["$exists"] = false });

        string Path =>
            className == "_User" ? "users" : className == "_Installation" ? "installations" : "classes/" + className;

        async Task<List<T>> Find(int limit)
        {
            var url = Path + "?where=" + Uri.EscapeDataString(where.ToString(Formatting.None)) + "&limit=" + limit;
            var answer = await ParseClient.RequestAsync("GET", url).ConfigureAwait(false);
            var list = new List<T>();
            foreach (JObject row in (answer["results"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var item = typeof(T) == typeof(ParseObject) ? (T)(object)new ParseObject(className) : ParseObject.Create<T>();
                item.ApplyServerData(row);
                list.Add(item);
            }
            return list;
        }

        /// <summary>The first match; throws ParseException(ObjectNotFound) when there is none.</summary>
        public async Task<T> FirstAsync()
        {
            var first = (await Find(1).ConfigureAwait(false)).FirstOrDefault();
            if (first == null) throw new ParseException(ParseException.ErrorCode.ObjectNotFound, "No results matched the query.");
            return first;
        }
    }

    public class ParseFile
    {
        readonly byte[] data;

        public ParseFile(string name, Stream data, string mimeType = null) { Name = name; this.data = ReadAll(data); MimeType = mimeType; }

        internal ParseFile(string name, Uri url) { Name = name; Url = url; }

        public string Name { get; private set; }
        public string MimeType { get; }
        public Uri Url { get; private set; }

        static byte[] ReadAll(Stream s)
        {
            using (var copy = new MemoryStream()) { s.CopyTo(copy); return copy.ToArray(); }
        }

        /// <summary>POST /1/files/NAME with the bytes; Parse answers the stored name and URL.</summary>
        public async Task SaveAsync()
        {
            if (Url != null) return;
            var answer = await ParseClient.RequestAsync("POST", "files/" + Uri.EscapeDataString(Name), null, data, MimeType ?? GuessMime(Name)).ConfigureAwait(false);
            Name = (string)answer["name"] ?? Name;
            Url = new Uri((string)answer["url"]);
        }

        static string GuessMime(string name)
        {
            switch (System.IO.Path.GetExtension(name ?? "").ToLowerInvariant())
            {
                case ".txt": return "text/plain";
                case ".json": return "application/json";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }
    }
}
