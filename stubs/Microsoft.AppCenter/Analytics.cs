// Stand-in for Microsoft.AppCenter.Analytics.Analytics (package Microsoft.AppCenter.Analytics,
// not served here): events go to the local log only.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        private static volatile bool _enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            _enabled = enabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs the event with its properties, if Analytics was started and is enabled.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!_enabled || !LocalTelemetry.IsStarted(typeof(Analytics)))
                return;
            string text = name;
            if (properties != null && properties.Count > 0)
                text += " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
            LocalTelemetry.Write("Event", text);
        }
    }
}
