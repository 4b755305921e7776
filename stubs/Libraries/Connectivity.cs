// Stand-in for the connectivity plugin (Plugin.Connectivity), which no registry serves: only the
// member the app calls. The app reads IsReachable as a plain bool.
using System;
using System.Net;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }

    public class Connectivity
    {
        /// <summary>True when the host answers an HTTP request at all, whatever its status.</summary>
        public bool IsReachable(string host, int msTimeout = 5000)
        {
            try
            {
                var request = WebRequest.Create(host.Contains("://") ? host : "http://" + host);
                request.Method = "HEAD";
                request.Timeout = msTimeout;
                request.GetResponse().Close();
                return true;
            }
            catch (WebException e) when (e.Response != null)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
