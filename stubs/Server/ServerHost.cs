// Stand-in for the app's servers (API host, Parse REST, Facebook Graph, connect host, hub site), which this machine lacks.
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Server;

/// <summary>
/// Starts the replacement servers in this process. The phone's network sends every http/https
/// request here with the original host kept in the Host header, and the routes are chosen by it.
/// </summary>
public static class ServerHost
{
    public static readonly string[] ApiHosts = { "api.service.example", "dev.service.example", "staging.service.example" };

    /// <summary>
    /// Builds and starts the server (Kestrel) on <paramref name="url"/>, with data from
    /// <paramref name="seedPath"/> or, when null, the seed.json built into this assembly.
    /// The <see cref="Store"/> is in app.Services. Stop it with app.StopAsync() / DisposeAsync().
    /// </summary>
    public static WebApplication Start(string url = "http://127.0.0.1:8080", string seedPath = null)
    {
        var store = new Store(ReadSeed(seedPath));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            Args = Array.Empty<string>(),
            ApplicationName = typeof(ServerHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        new Routes(store).Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static string ReadSeed(string seedPath)
    {
        if (!string.IsNullOrEmpty(seedPath)) return File.ReadAllText(seedPath);
        using var s = typeof(ServerHost).Assembly.GetManifestResourceStream("seed.json");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}

public static class Program
{
    /// <summary>
    /// dotnet run --project stubs/Server [-- --urls http://127.0.0.1:PORT];
    /// the port also comes from env PORT (8080 by default).
    /// </summary>
    public static void Main(string[] args)
    {
        string url = null;
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--urls") url = args[++i];
        url ??= "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080");
        var app = ServerHost.Start(url);
        Console.WriteLine("Server listening on " + url);
        app.WaitForShutdown();
    }
}

/// <summary>One request, read in full before the handler runs under the store's lock.</summary>
public sealed class Req
{
    public HttpContext Http;
    public byte[] Raw = Array.Empty<byte>();
    public JToken Body;
    public IFormCollection Form;
    public JObject User;

    public JObject Obj => Body as JObject ?? new JObject();
    public string Q(string key) => Http.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
    public string B(string key) => Store.Str(Obj[key]);
    public string Host => Http.Request.Host.Host;

    public static async Task<Req> Read(HttpContext ctx)
    {
        var r = new Req { Http = ctx };
        // Multipart bodies are forms (image uploads); anything else is read raw and taken as JSON if it parses.
        if (ctx.Request.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true) {
            r.Form = await ctx.Request.ReadFormAsync();
        } else {
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            r.Raw = ms.ToArray();
            if (r.Raw.Length > 0) {
                try { r.Body = Store.ParseJson(Encoding.UTF8.GetString(r.Raw)); } catch { r.Body = null; }
            }
        }
        return r;
    }
}

/// <summary>The routes of every host; one file per area (Auth, Compose, Ideas, More, Listening, Parse, Hosts).</summary>
sealed partial class Routes
{
    readonly Store S;
    public Routes(Store s) { S = s; }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("").RequireHost(ServerHost.ApiHosts);
        MapAuth(api);
        MapCompose(api);
        MapIdeas(api);
        MapMore(api);
        MapListening(api);
        MapParse(app.MapGroup("").RequireHost("api.parse.com"));
        MapGraph(app.MapGroup("").RequireHost("graph.facebook.com"));
        MapTweetPages(app.MapGroup("").RequireHost("twitter.com"));
        MapHosts(app);
        app.MapFallback((HttpContext ctx) => Results.Text("No such page on " + ctx.Request.Host.Host + ctx.Request.Path, "text/plain; charset=utf-8", null, 404));
    }

    /// <summary>
    /// Maps a route whose handler returns a JToken (sent as JSON, 200), an IResult, or null (404).
    /// With auth, the auth= blob must name a user whose token or password hash checks out;
    /// otherwise the answer is 200 {"ok":false,"error":...}, which every caller treats as failure.
    /// </summary>
    void On(IEndpointRouteBuilder g, string verb, string pattern, bool auth, Func<Req, object> handler)
    {
        g.MapMethods(pattern, new[] { verb }, async (HttpContext ctx) => {
            if (S.Down) return Results.Text("Service Unavailable", "text/plain; charset=utf-8", null, 503);
            var r = await Req.Read(ctx);
            object result;
            lock (S.Sync) {
                if (auth && (r.User = S.Authenticate(r.Q("auth"))) == null)
                    result = Fail("Invalid credentials");
                else
                    result = handler(r);
            }
            return result switch {
                IResult res => res,
                JToken t => Json(t),
                null => Json(Fail("Not found"), 404),
                _ => Results.Text(result.ToString(), "text/plain; charset=utf-8"),
            };
        });
    }

    static IResult Json(JToken t, int code = 200) =>
        Results.Text(t.ToString(Formatting.None), "application/json; charset=utf-8", null, code);

    static IResult Html(string title, string body, int code = 200) =>
        Results.Text("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + Enc(title) + "</title></head><body><h1>" + Enc(title) + "</h1>" + body + "</body></html>",
            "text/html; charset=utf-8", null, code);

    static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    static JObject Ok() => new JObject { ["ok"] = true };
    static JObject Fail(string error) => new JObject { ["ok"] = false, ["error"] = error };
    static string Str(JToken t) => Store.Str(t);
    static string Now => Store.Iso(DateTime.UtcNow);

    /// <summary>A small generated PNG (solid colour from the name, with a stripe), so every image URL the store hands out loads.</summary>
    static IResult Png(string name) => Results.Bytes(Image.Make(name), "image/png");
}

/// <summary>Makes small PNG images (64x64) whose colour depends on a name.</summary>
static class Image
{
    public static byte[] Make(string name)
    {
        var h = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name ?? ""));
        const int W = 64;
        var raw = new byte[W * (W * 3 + 1)];
        for (int y = 0; y < W; y++) {
            raw[y * (W * 3 + 1)] = 0;
            for (int x = 0; x < W; x++) {
                bool stripe = (x + y) % 16 < 4;
                int o = y * (W * 3 + 1) + 1 + x * 3;
                raw[o] = stripe ? (byte)255 : h[0];
                raw[o + 1] = stripe ? (byte)255 : h[1];
                raw[o + 2] = stripe ? (byte)255 : h[2];
            }
        }
        using var z = new MemoryStream();
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(raw);
        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        ihdr[3] = W; ihdr[7] = W; ihdr[8] = 8; ihdr[9] = 2;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var t = Encoding.ASCII.GetBytes(type);
        s.Write(BE((uint)data.Length));
        s.Write(t);
        s.Write(data);
        s.Write(BE(Crc(t.Concat(data).ToArray())));
    }

    static byte[] BE(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    static uint Crc(byte[] b)
    {
        uint c = 0xFFFFFFFF;
        foreach (var x in b) {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
