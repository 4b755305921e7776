// Stand-in for Xamarin.Insights (a retired crash/analytics service no registry serves): only the
// call the app makes. Identify records who the user is; nothing is sent anywhere.
using System.Collections.Generic;

namespace Xamarin
{
    public static class Insights
    {
        /// <summary>The user last identified, and their traits.</summary>
        public static string UserId { get; private set; }
        public static IDictionary<string, string> Traits { get; private set; }

        public static void Identify(string uid, IDictionary<string, string> table)
        {
            UserId = uid;
            Traits = table == null ? null : new Dictionary<string, string>(table);
        }
    }
}
