// Stand-in for Microsoft.AppCenter.AppCenter (package Microsoft.AppCenter, not served here; the
// App Center service is retired). Nothing is sent anywhere: events, errors and crashes are
// written to a local log, see LocalTelemetry.
using System;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// Starts the given services (typeof(Analytics), typeof(Crashes)). The app secret is
        /// only recorded; a second call changes nothing.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            LocalTelemetry.Start(appSecret, services ?? Array.Empty<Type>());
        }

        /// <summary>
        /// The id of this installation, made once and kept in the local folder.
        /// </summary>
        public static Task<Guid?> GetInstallIdAsync()
        {
            return Task.FromResult<Guid?>(LocalTelemetry.InstallId());
        }
    }
}
