// Stand-in for Microsoft.AppCenter.Crashes.Crashes (package Microsoft.AppCenter.Crashes, not
// served here): handled errors and unhandled crashes go to the local log only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        private static volatile bool _enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            _enabled = enabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// True when the previous run of the program ended in an unhandled exception after
        /// Crashes had been started.
        /// </summary>
        public static Task<bool> HasCrashedInLastSessionAsync()
        {
            return Task.FromResult(LocalTelemetry.CrashedInLastSession);
        }

        /// <summary>
        /// Logs a handled exception with its properties, if Crashes was started and is enabled.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (exception == null || !_enabled || !LocalTelemetry.IsStarted(typeof(Crashes)))
                return;
            string text = exception.ToString();
            if (properties != null && properties.Count > 0)
                text = string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + Environment.NewLine + text;
            LocalTelemetry.Write("Error", text);
        }

        internal static bool Enabled => _enabled;
    }
}
