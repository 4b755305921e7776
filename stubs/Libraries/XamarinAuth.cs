// Stand-in for Xamarin.Auth (OAuth login UI and signed requests; no registry serves it for this
// runtime): only the members the app calls. GetUI opens a sign-in dialog on the phone where the
// user types who they are; requests go out through WebRequest (which the device points at its
// server).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Xamarin.Auth
{
    public class Account
    {
        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            Properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
        }

        public string Username { get; set; }
        public Dictionary<string, string> Properties { get; }
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account) { Account = account; }
        public bool IsAuthenticated => Account != null;
        public Account Account { get; }
    }

    public abstract class Authenticator
    {
        static readonly Dictionary<string, Authenticator> waiting = new Dictionary<string, Authenticator>();
        internal const string StateKey = "Xamarin.Auth.State";

        /// <summary>
        /// Nothing in this stub reads this flag, whereas in Xamarin.Auth setting it true makes the
        /// login screen clear its web cookies before it shows the provider's page.
        /// </summary>
        public bool ClearCookiesBeforeLogin { get; set; } = true;
        bool completed;

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

        /// <summary>The intent of the sign-in screen; start it with StartActivity.</summary>
        public Intent GetUI(Context context)
        {
            var state = Guid.NewGuid().ToString("N");
            lock (waiting) waiting[state] = this;
            var intent = new Intent(context, typeof(AuthenticatorActivity));
            intent.PutExtra(StateKey, state);
            return intent;
        }

        internal static Authenticator Take(string state)
        {
            lock (waiting)
            {
                if (state == null || !waiting.TryGetValue(state, out var a)) return null;
                waiting.Remove(state);
                return a;
            }
        }

        /// <summary>The text of the sign-in dialog's title.</summary>
        internal virtual string DialogTitle => "Log in";

        /// <summary>The user signed in as identity.</summary>
        internal abstract void SignIn(string identity);

        internal void OnSucceeded(Account account)
        {
            if (completed) return;
            completed = true;
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(account));
        }

        internal void OnCancelled()
        {
            if (completed) return;
            completed = true;
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
        }
    }

    public class OAuth2Authenticator : Authenticator
    {
        public OAuth2Authenticator(string clientId, string scope, Uri authorizeUrl, Uri redirectUrl)
        {
            ClientId = clientId; Scope = scope; AuthorizeUrl = authorizeUrl; RedirectUrl = redirectUrl;
        }

        public string ClientId { get; }
        public string Scope { get; }
        public Uri AuthorizeUrl { get; }
        public Uri RedirectUrl { get; }

        internal override string DialogTitle =>
            AuthorizeUrl != null && AuthorizeUrl.Host.Contains("facebook") ? "Log in with Facebook" : "Log in to " + AuthorizeUrl?.Host;

        /// <summary>The provider grants a token for that identity ("fbtoken-" + identity for Facebook).</summary>
        internal override void SignIn(string identity)
        {
            // Unlike Xamarin.Auth, which loads AuthorizeUrl in a web view and takes the token from
            // the redirect to RedirectUrl, this stub contacts no provider. ClientId, Scope and
            // RedirectUrl go unused, and the access_token is built from the typed name. For
            // example, "ann" on a Facebook authorize host gives "fbtoken-ann", and on any other
            // host gives "token-ann".
            var prefix = AuthorizeUrl != null && AuthorizeUrl.Host.Contains("facebook") ? "fbtoken-" : "token-";
            OnSucceeded(new Account(identity, new Dictionary<string, string>
            {
                ["access_token"] = prefix + identity,
                ["token_type"] = "bearer",
                ["expires_in"] = "5183999",
            }));
        }
    }

    /// <summary>The sign-in screen: a dialog with a field for who the user is, "Sign In" and "Cancel".</summary>
    [Activity(Label = "Log in")]
    public class AuthenticatorActivity : Activity
    {
        Authenticator authenticator;
        EditText identity;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            authenticator = Authenticator.Take(Intent?.GetStringExtra(Authenticator.StateKey));
            if (authenticator == null) { Finish(); return; }

            identity = new EditText(this);
            var builder = new AlertDialog.Builder(this)
                .SetTitle(authenticator.DialogTitle)
                .SetMessage("Who are you? Type your name.")
                .SetView(identity)
                .SetCancelable(true)
                .SetPositiveButton("Sign In", (s, e) => Done(identity.Text?.Trim()))
                .SetNegativeButton("Cancel", (s, e) => Done(null));
            var dialog = builder.Create();
            dialog.CancelEvent += (s, e) => Done(null);
            dialog.Show();
        }

        public override void OnBackPressed() => Done(null);

        void Done(string who)
        {
            if (authenticator == null) return;
            var a = authenticator;
            authenticator = null;
            Finish();
            // An empty or blank name counts as a cancel, so Completed fires with no Account.
            // Xamarin.Auth has no such name field, because there the provider's own web page does
            // the sign-in.
            if (string.IsNullOrEmpty(who)) a.OnCancelled(); else a.SignIn(who);
        }
    }

    public class Response
    {
        readonly byte[] body;

        internal Response(HttpStatusCode statusCode, byte[] body) { StatusCode = statusCode; this.body = body; }

        public HttpStatusCode StatusCode { get; }
        public string GetResponseText() => Encoding.UTF8.GetString(body);
    }

    public class Request
    {
        public Request(string method, Uri url, IDictionary<string, string> parameters = null, Account account = null)
        {
            Method = method; Url = url; Account = account;
            Parameters = parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters);
        }

        public string Method { get; }
        public Uri Url { get; }
        public IDictionary<string, string> Parameters { get; }
        public Account Account { get; set; }

        protected virtual Uri GetPreparedUrl()
        {
            if (Method != "GET" || Parameters.Count == 0) return Url;
            return AppendQuery(Url, Parameters);
        }

        internal static Uri AppendQuery(Uri url, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var query = string.Join("&", pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            if (query.Length == 0) return url;
            var b = new UriBuilder(url);
            b.Query = string.IsNullOrEmpty(b.Query) || b.Query == "?" ? query : b.Query.TrimStart('?') + "&" + query;
            return b.Uri;
        }

        /// <summary>Sends the request; an HTTP error status still gives a Response.</summary>
        public virtual Task<Response> GetResponseAsync() => Task.Run(async () =>
        {
            var request = (HttpWebRequest)WebRequest.Create(GetPreparedUrl());
            request.Method = Method;
            if (Method != "GET" && Parameters.Count > 0)
            {
                var form = Encoding.UTF8.GetBytes(string.Join("&", Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? ""))));
                request.ContentType = "application/x-www-form-urlencoded";
                using (var s = await request.GetRequestStreamAsync()) await s.WriteAsync(form, 0, form.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)await request.GetResponseAsync(); }
            catch (WebException e) when (e.Response is HttpWebResponse r) { response = r; }
            using (response)
            using (var s = response.GetResponseStream())
            {
                var copy = new MemoryStream();
                await s.CopyToAsync(copy);
                return new Response(response.StatusCode, copy.ToArray());
            }
        });
    }

    /// <summary>A request signed with the account's access_token (sent as a query parameter).</summary>
    public class OAuth2Request : Request
    {
        public OAuth2Request(string method, Uri url, IDictionary<string, string> parameters, Account account)
            : base(method, url, parameters, account) { }

        protected override Uri GetPreparedUrl()
        {
            var url = base.GetPreparedUrl();
            if (Account != null && Account.Properties.TryGetValue("access_token", out var token))
                url = AppendQuery(url, new[] { new KeyValuePair<string, string>("access_token", token) });
            return url;
        }
    }
}
