// Part of the Microsoft.AppCenter stand-in: the local store that replaces the App Center
// service. It lives in <LocalApplicationData>/AppCenterLocal: "telemetry.log" (one entry per
// event, error or crash), "installid" (this installation's id) and "crash.marker" (written when
// the program dies of an unhandled exception, read at the next start).
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.AppCenter
{
    internal static class LocalTelemetry
    {
        private static readonly object _lock = new object();
        private static readonly HashSet<Type> _started = new HashSet<Type>();

        private static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppCenterLocal");
        private static string LogFile => Path.Combine(Folder, "telemetry.log");
        private static string InstallIdFile => Path.Combine(Folder, "installid");
        private static string CrashMarkerFile => Path.Combine(Folder, "crash.marker");

        internal static bool CrashedInLastSession { get; private set; }

        internal static void Start(string appSecret, Type[] services)
        {
            lock (_lock)
            {
                if (_started.Count > 0)
                    return;
                foreach (Type service in services)
                    _started.Add(service);
                Write("Start", "services: " + string.Join(", ", Array.ConvertAll(services, s => s.FullName)));

                if (_started.Contains(typeof(Crashes.Crashes)))
                {
                    if (File.Exists(CrashMarkerFile))
                    {
                        CrashedInLastSession = true;
                        Write("Crash (last session)", File.ReadAllText(CrashMarkerFile));
                        File.Delete(CrashMarkerFile);
                    }
                    AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                }
            }
        }

        internal static bool IsStarted(Type service)
        {
            lock (_lock)
            {
                return _started.Contains(service);
            }
        }

        internal static Guid InstallId()
        {
            lock (_lock)
            {
                if (File.Exists(InstallIdFile) && Guid.TryParse(File.ReadAllText(InstallIdFile).Trim(), out Guid id))
                    return id;
                id = Guid.NewGuid();
                Directory.CreateDirectory(Folder);
                File.WriteAllText(InstallIdFile, id.ToString());
                return id;
            }
        }

        /// <summary>
        /// Appends one entry to the log. A log that cannot be written loses the entry, as a
        /// telemetry SDK never fails the calling program.
        /// </summary>
        internal static void Write(string kind, string text)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(LogFile, DateTime.UtcNow.ToString("o") + " " + kind + ": " + text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (!Crashes.Crashes.Enabled)
                return;
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(CrashMarkerFile, DateTime.UtcNow.ToString("o") + " " + e.ExceptionObject);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
