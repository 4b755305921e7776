// Stand-in for the phone (a console program that runs the app): its network. Every http/https
// request the app makes through WebRequest.Create (WebClient, HttpWebRequest, RestSharp 106) goes
// to the local server, keeping the original host in the Host header; the server routes by it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace BeldaTra.Device
{
    /// <summary>Points the phone's network at a server, and counts the HTTP requests in flight (the
    /// device keeps waiting while the app waits for an answer).</summary>
    public sealed class Network : IWebRequestCreate
    {
        static readonly Network instance = new Network();
        static readonly object gate = new object();
        static bool registered;
        static Uri server;
        static int inFlight;
        static long lastChange = DateTime.UtcNow.Ticks;

        /// <summary>Requests sent whose answer has not come back yet.</summary>
        public static int InFlight => Volatile.Read(ref inFlight);

        /// <summary>When a request last started or ended.</summary>
        public static DateTime LastChange => new DateTime(Interlocked.Read(ref lastChange), DateTimeKind.Utc);

        /// <summary>Sends every http/https request of this process to serverUrl (e.g. http://127.0.0.1:5000).</summary>
        public static void Use(string serverUrl)
        {
            lock (gate)
            {
                server = new Uri(serverUrl);
                if (registered) return;
                WebRequest.RegisterPrefix("http://", instance);
                WebRequest.RegisterPrefix("https://", instance);
                DiagnosticListener.AllListeners.Subscribe(new Watch());
                // The app blocks pool threads on synchronous downloads (each idea's image has its own);
                // enough threads from the start, so they do not wait on the pool's slow growth.
                ThreadPool.GetMinThreads(out var workers, out var io);
                if (workers < 64) ThreadPool.SetMinThreads(64, io);
                registered = true;
            }
        }

        public WebRequest Create(Uri uri)
        {
            var target = new UriBuilder(uri) { Scheme = "http", Host = server.Host, Port = server.Port }.Uri;
            var request = WebRequest.CreateHttp(target);
            request.Host = uri.IsDefaultPort ? uri.Host : uri.Authority;
            return request;
        }

        /// <summary>HttpClient (under HttpWebRequest) reports each request and its answer here.</summary>
        sealed class Watch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(this, name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref inFlight);
                else if (e.Key == "System.Net.Http.Response") Interlocked.Decrement(ref inFlight);
                else return;
                Interlocked.Exchange(ref lastChange, DateTime.UtcNow.Ticks);
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
