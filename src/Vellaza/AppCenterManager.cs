/*
 * Reports crashes, errors and usage to Microsoft App Center, and writes matching lines to the
 * local tracer. Startup starts the SDK once and stores the install id in the registry.
 * StartOnDemand lets every tracking method start it lazily on first use. A crashFile.dat marker in
 * the app directory detects runs that ended without removing it. When CheckCrash finds that
 * marker, it attaches Windows event log entries to the crash report it sends. Most tracking
 * methods are async void and queue behind one shared semaphore, so their calls run one at a time.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CysaTia;
using System.Net.NetworkInformation;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using Windows.System;

namespace Vellaza
{
    public static class AppCenterManager
    {
        /// <summary>
        /// Set to true only by Startup, after the SDK started and enabled without error, and read
        /// by StartOnDemand to skip restarting.
        /// </summary>
        public static bool AppCenterIsRunning = false;
        /// <summary>
        /// Serializes the tracking methods that wait on it, so their StartOnDemand and send steps
        /// do not interleave.
        /// </summary>
        static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);
        /// <summary>
        /// Guards Startup so concurrent callers cannot run AppCenter.Start twice.
        /// </summary>
        static SemaphoreSlim _semaphoreSlimStartup = new SemaphoreSlim(1);

        /// <summary>
        /// Written inside the Task.Run lambda in Startup and read after it completes to decide the
        /// result.
        /// </summary>
        static bool errorOnstart = false;

        /// <summary>
        /// Deletes the marker file if present. The base directory comes from the registry BaseDir
        /// value when no database manager exists yet, otherwise from the database manager.
        /// </summary>
        public static void RemoveCrashFile()
        {
            string sFile;

            if (App.databaseManager == null)
            {
                WindowsRegistry registry = new WindowsRegistry();
                registry.Open();

                sFile = registry.sValue(@"BaseDir");

            }
            else
            {
                sFile = App.databaseManager.GetAppPath();

            }
            sFile = sFile + "\\" + "crashFile.dat";
            if (File.Exists(sFile))
            {
                File.Delete(sFile);
            }

        }

        /// <summary>
        /// Returns true once the marker has been recreated. If recreation fails, it returns whether
        /// the base directory exists.
        /// </summary>
        public static bool CheckCrash()
        {
            string sFile;



            if (App.databaseManager == null)
            {
                WindowsRegistry registry = new WindowsRegistry();
                registry.Open();

                sFile = registry.sValue(@"BaseDir");

            }
            else
            {
                sFile = App.databaseManager.GetAppPath();

            }

            string sFilePath = sFile + "\\" + "crashFile.dat";

            // A marker still present means the previous run did not delete it, so that run is
            // reported as a crash.
            if (File.Exists(sFilePath))
            {
                // The marker's creation time is the start of the previous run. Event log entries
                // from that time on are folded into one text, as each key and then its value, for
                // the crash report.
                var sEvents = Eventlog.LogCrasch(File.GetCreationTime(sFilePath));
                string sEventLog = "Eventlog:\r\n";
                foreach (var sEventDate in sEvents)
                {
                    sEventLog = sEventLog + "\r\n" + sEventDate.Key + "\r\n";
                    sEventLog = sEventLog + sEventDate.Value + "\r\n";
                }

                var ex = new Vellaza.VellazaCrash("Vellaza Crashed", sEventLog);
                TrackEvent("App restarted after crash");
                TrackException(ex);
            }


            // Delete and recreate the marker so the next check reads the event log from this run's
            // start.
            RemoveCrashFile();

            bool bError = false;
            try
            {
                File.Create(sFilePath).Dispose();
                // The creation time is set explicitly because CheckCrash uses it as the starting
                // point for the event log query.
                File.SetCreationTime(sFilePath, DateTime.Now);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException(@"CheckCrash CreateFile", ex);
                bError = true;
            }
            if (bError)
            {
                return Directory.Exists(sFile);
            }


            return true;
        }

        /// <summary>
        /// Returns the hash code of the first adapter that is up and not loopback, as a decimal
        /// string. If no adapter qualifies, it returns "unknown".
        /// </summary>
        static string sMacHash()
        {
            var sResult = "unknown";

            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();


            if (nics == null || nics.Length < 1)
            {
                LibFunctions.Tracer.Error("sMacHash No network interfaces found.");
                return sResult;
            }


            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    sResult = adapter.GetPhysicalAddress().GetHashCode().ToString();
                    // A hash code's string is never empty, so the first qualifying adapter always
                    // ends the loop.
                    if (!string.IsNullOrEmpty(sResult))
                        return sResult;
                }
            }

            return sResult;

        }


        /// <summary>
        /// Prefers the Windows 10 advertising id and falls back to the adapter hash when that id is
        /// empty or the system is not Windows 10.
        /// </summary>
        static string GetAdvertisingID()
        {
            string sResult = "";

            if (App.IsWin10)
            {
                sResult = Win10AdvertisingId();
            }
            if (string.IsNullOrEmpty(sResult))
            {
                sResult = sMacHash();
            }

            return sResult;
        }

        static string Win10AdvertisingId()
        {
            string adId = Windows.System.UserProfile.AdvertisingManager.AdvertisingId;
            // Ids of length 0 or 1 are treated as absent and yield "", which triggers the fallback
            // in GetAdvertisingID.
            if (adId != null && adId.ToString().Length > 1)
            {
                return adId.ToString();
            }
            return "";
        }

        public static async Task<bool> Startup()
        {

            // The early return below must release the semaphore itself, because the try/finally
            // that releases it otherwise has not been entered yet.
            await _semaphoreSlimStartup.WaitAsync();
            if (AppCenterIsRunning == true)
            {
                _semaphoreSlimStartup?.Release();
                return true;
            }
            try
            {
                // Runs the SDK start and enable calls on a thread pool thread. The outer await
                // keeps the startup semaphore held until they finish.
                await Task.Run(async () =>
                {
                    try
                    {
                        if (!AppCenterIsRunning)
                        {


                            AppCenter.Start("<APPCENTER_APP_SECRET>",
                                      typeof(Analytics), typeof(Crashes));
                            try
                            {
                                // A failure to read or store the install id is swallowed, so it
                                // does not count as a start error.
                                Guid? installId = await AppCenter.GetInstallIdAsync();
                                if (installId.HasValue)
                                {
                                    WindowsRegistry registry = new WindowsRegistry();
                                    registry.Open();
                                    registry.SetValue(@"UniqueKey", installId.ToString());
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorOnstart = true;
                    }

                    // The SDK's Analytics and Crashes are enabled only if starting raised nothing.
                    // A failure here also makes Startup return false.
                    if (!errorOnstart)
                    {
                        try
                        {
                            await Analytics.SetEnabledAsync(true);
                            await Crashes.SetEnabledAsync(true);

                            if (await Crashes.HasCrashedInLastSessionAsync())
                            {
                                LibFunctions.Tracer.Info("APPCENTER hat Crash erkannt");
                            }
                        }
                        catch (Exception ex)
                        {
                            errorOnstart = true;
                        }
                    }
                });

                if (errorOnstart)
                {
                    // AppCenterIsRunning stays false on failure, so a later StartOnDemand call
                    // runs Startup again.
                    return false;
                }
                else
                {
                    AppCenterIsRunning = true;
                }

            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                _semaphoreSlimStartup?.Release();
            }
            return true;
        }

        /// <summary>
        /// Reads the flag without locking. Concurrent first calls are resolved inside Startup by
        /// its own semaphore and second flag check.
        /// </summary>
        public static async Task<bool> StartOnDemand()
        {
            if (!AppCenterIsRunning)
            {
                await Startup();
            }
            return AppCenterIsRunning;
        }

        /// <summary>
        /// Reports the exception to App Center Crashes on a thread pool thread and logs its
        /// message. All failures are swallowed.
        /// </summary>
        public static async void TrackException(Exception ex)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();
                var bResult = await StartOnDemand();
                if (!bResult)
                {
                    return;
                }
                await Task.Run(() =>
                {
                    Crashes.TrackError(ex);

                    LibFunctions.Tracer.Info(@"TRACKEXCEPTION: " + ex?.Message);


                });
            }
            catch (Exception e)
            {
                return;
            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }
        /// <summary>
        /// Unlike the single-argument overload, this one does not wait on the tracking semaphore,
        /// and it attaches the given properties to the error.
        /// </summary>
        public static async void TrackException(Exception ex, Dictionary<string, string> properties)
        {
            var bResult = await StartOnDemand();
            if (!bResult)
            {
                return;
            }
            Crashes.TrackError(ex, properties);
            LibFunctions.Tracer.Info(@"TRACKEXCEPTION: " + ex.Message);

            return;
        }

        /// <summary>
        /// Starts App Center if needed, then writes the event text only to the local tracer.
        /// </summary>
        public static async void TrackEvent(string sEvent)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();
                var bResult = await StartOnDemand();
                if (!bResult)
                {
                    return;
                }
                await Task.Run(() =>
                {
                    LibFunctions.Tracer.Info(sEvent);

                });
            }
            catch (Exception e)
            {
                return;
            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }
        /// <summary>
        /// The properties dictionary is not sent anywhere. Only the event text goes to the tracer.
        /// </summary>
        public static async void TrackEvent(string sEvent, Dictionary<string, string> properties)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();
                var bResult = await StartOnDemand();
                if (!bResult)
                {
                    return;
                }
                await Task.Run(() =>
                {
                    LibFunctions.Tracer.Info(sEvent);
                });
            }
            catch (Exception e)
            {
                return;
            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }

        /// <summary>
        /// Logs the text and value separated by a space, e.g. "Pages 3".
        /// </summary>
        public static async void TrackEvent(string sEvent, int nValue)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();
                var bResult = await StartOnDemand();
                if (!bResult)
                {
                    return;
                }
                await Task.Run(() =>
                {
                    LibFunctions.Tracer.Info(sEvent + @" " + nValue);
                });
            }
            catch (Exception e)
            {
                return;
            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }
        public static async void TrackEvent(string sEvent, string sValue)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();
                var bResult = await StartOnDemand();
                if (!bResult)
                {
                    return;
                }
                await Task.Run(() =>
                {
                    LibFunctions.Tracer.Info(sEvent + @" " + sValue);
                });
            }
            catch (Exception e)
            {
                return;
            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }
        public static async void TrackEvent(string sEvent, double dValue)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();
                var bResult = await StartOnDemand();
                if (!bResult)
                {
                    return;
                }
                await Task.Run(() =>
                {
                    LibFunctions.Tracer.Info(sEvent + @" " + dValue);
                });
            }
            catch (Exception e)
            {
                return;
            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }

        /// <summary>
        /// Sends the value as a Time property. ToString uses the current culture, so 1.5 may arrive
        /// as "1.5" or "1,5".
        /// </summary>
        public static async void TrackPerfEvent(string sEvent, double dValue)
        {
            var bResult = await StartOnDemand();
            if (!bResult)
            {
                return;
            }
            var myProperties = new Dictionary<string, string>() { { @"Time", dValue.ToString() } };
            Analytics.TrackEvent(sEvent, myProperties);

        }

        public static async void SendAnalyze(bool bZahlen, int nPage, int nPages, 
            int nAdresse, int nRechnNr , int nDatum, int nBetrag , int nTemplateDetails, int nStatus)
        {
            try
            {
                await _semaphoreSlim.WaitAsync();

                Dictionary<string, string> myProperties;

                myProperties = new Dictionary<string, string>() {
                    { @"Page", nPage.ToString() },
                    { @"Pages", nPages.ToString() },
                    { @"Status", nStatus.ToString() },
                    { @"Adresse", nAdresse.ToString() },
                    { @"TemplateDetails", nTemplateDetails.ToString() },
                    { @"RechnNr", nRechnNr.ToString() },
                    { @"Datum", nDatum.ToString() },
                    { @"Betrag", nBetrag.ToString() },
                    };


                // Joining the dictionary prints each pair as "[key, value]", e.g. "AnalyzeZahlen
                // [Page, 1] [Pages, 3] ...". This local line is written even when App Center
                // cannot start.
                LibFunctions.Tracer.Info((bZahlen ? "AnalyzeZahlen" : "AnalyzeAblegen") + " " + string.Join(" ", myProperties));

                var bResult = await StartOnDemand();
                if (bResult)
                {
                    // The same property set goes to one of two event names, chosen by bZahlen.
                    if (bZahlen)
                    {
                        Analytics.TrackEvent("AnalyzeZahlen", myProperties);
                    }
                    else
                    {
                        Analytics.TrackEvent("AnalyzeAblegen", myProperties);
                    }
                }
            }
            catch (Exception e)
            {

            }
            finally
            {
                _semaphoreSlim?.Release();
            }
        }

        /// <summary>
        /// Sends an "Installed" event with the advertising id or adapter hash, the assembly
        /// version, and the Windows 10 and administrator flags. Errors are swallowed.
        /// </summary>
        public static async void SendSetup()
        {
            try
            {
                Dictionary<string, string> myProperties;

                myProperties = new Dictionary<string, string>() {
                    { @"AdvertisingID", GetAdvertisingID() },
                    { @"AppVersion", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() },
                    { @"Win10", App.IsWin10?@"true": @"false" },
                    { @"isAdmin", App.IsAdministrator()?@"true": @"false" },
                    };

                var bResult = await StartOnDemand();
                if (bResult)
                {
                    Analytics.TrackEvent("Installed", myProperties);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Converts a byte count to gibibytes rounded to two decimals, e.g. 1610612736 gives 1.5.
        /// </summary>
        static double dFestplatte2NK(long nSize)
        {
            return Math.Round((nSize / 1024.0 / 1024.0 / 1024.0), 2);
        }


        public static async void SendStartup(long StartTime)
        {
            try
            {
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException(@"AppCenter SendStartup", ex);
            }


        }
    }
}
