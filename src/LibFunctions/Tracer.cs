using System;
using Vellaza;

using System.Runtime.InteropServices;
using System.Collections.Generic;
using LibFunctions;

namespace LibFunctions
{
    /// <summary>
    /// Trace in die Datenbank und an AppCenter
    /// </summary>
    public static class Tracer
    {
        /// <summary>
        /// App.databaseManager, or null in a process where the WPF app class cannot load (no
        /// WPF, as in the tests): traces are then dropped, as before the manager exists.
        /// </summary>
        static DatabaseManager AppDatabaseManager
        {
            get { try { return ReadAppDatabaseManager(); } catch (System.IO.FileNotFoundException) { return null; } }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static DatabaseManager ReadAppDatabaseManager() { return CysaTia.App.databaseManager; }

        /// <summary>
        /// Trace for info
        /// </summary>
        /// <param name="sTrace">The s trace.</param>
        public static void Info(string sTrace)
        {
            // Traces are dropped silently until the database manager exists, for example early in
            // startup.
            if (null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Info, sTrace);
        }

        /// <summary>
        /// Trace for info
        /// </summary>
        /// <param name="sTrace">The s trace.</param>
        /// <param name="sDetails">The s details.</param>
        public static void Info(string sTrace, string sDetails)
        {
            // The details go to AppCenter as an event property and are also appended to the
            // database line.
            var properties = new Dictionary<string, string> { { "Details", sDetails } };
            AppCenterManager.TrackEvent(sTrace, properties);

            if (null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Info, sTrace + " " + sDetails);
        }

        /// <summary>
        /// Sets the last error.
        /// </summary>
        /// <param name="Error">The error.</param>
        /// <param name="sTrace">The s trace.</param>
        public static void SetLastError(enError Error, string sTrace)
        {
            // The Error code is not recorded anywhere; only the text reaches the database and
            // AppCenter.
            if ( null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Error, sTrace);
            AppCenterManager.TrackException(new ExternalException(string.Format("App: {0}", sTrace)));
        }

        /// <summary>
        /// Trace Error
        /// </summary>
        /// <param name="sTrace"></param>
        /// <param name="sDetails"></param>
        /// <returns></returns>
        public static bool Error(string sTrace, string sDetails)
        {
            // Only sTrace goes to the database; sDetails reaches AppCenter alone, as the
            // exception's StackTrace text.
            if ( null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Error, sTrace);
            // Wraps the details as VellazaException so they appear as the stack trace in crash
            // analytics.
            AppCenterManager.TrackException(new VellazaException(string.Format("App: {0}", sTrace), sDetails));
            // Always returns false, so a caller can write "return Tracer.Error(...)" in a bool
            // method.
            return false;
        }

        /// <summary>
        /// Trace Error
        /// </summary>
        /// <param name="sTrace"></param>
        /// <returns></returns>
        public static bool Error(string sTrace)
        {
            if ( null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Error, sTrace);
            AppCenterManager.TrackException(new ExternalException(string.Format("App: {0}", sTrace)));
            return false;
        }

        /// <summary>
        /// Warning for info
        /// </summary>
        /// <param name="sTrace">The s trace.</param>
        public static void Warning(string sTrace)
        {
            if (null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Warning, sTrace);
        }


        /// <summary>
        /// Performance for info
        /// </summary>
        /// <param name="sTrace">The s trace.</param>
        public static void Performance(string sTrace)
        {
            if (null != AppDatabaseManager)
                AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Performance, sTrace);
        }


        /// <summary>
        /// leitet Trace als Excepton weiter
        /// in den Error Logg der Datenbank und an AppCenter
        /// </summary>
        /// <param name="sTrace"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static bool LogException(string sTrace, Exception exception)
        {
            // Everything is wrapped so that logging never throws back into the caller's own error
            // handling.
            try
            {
                if (null != AppDatabaseManager)
                {
                    // Handles a null exception, a normal exception, and one without a stack trace;
                    // the last case can occur with VellazaException.
                    if (null == exception)
                        AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Error, sTrace + " Exception NULL");
                    else if (null != exception.StackTrace)
                        AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Error, string.Format("{0} Exception:{1}\n{2}", sTrace, exception.Message, exception.StackTrace));
                    else
                        AppDatabaseManager.WriteTrace(LibFunctions.DatabaseManager.enTrace.Error, sTrace + " Exception " + exception.Message);
                }

                var properties = new Dictionary<string, string> { { "Info", sTrace } };
                // Still reached when exception is null; any failure is swallowed by the empty
                // catch.
                AppCenterManager.TrackException(exception, properties);
            }
            catch (Exception)
            {
            }

            // Always false, matching Error, for use in a return statement.
            return false;
        }


        /// <summary>
        /// Error Tracer Nummenfestlegung
        /// Default immer 0 = No Error
        /// 1-49 Systemfehler
        /// 50-99 Normalverwendung
        /// </summary>
        public enum enError
        {
            /// <summary>
            /// The no error
            /// </summary>
            NoError = 0,
            /// <summary>
            /// The no cloud client
            /// </summary>
            NoCloudClient = 1,
            /// <summary>
            /// The no internet connect
            /// </summary>
            NoInternetConnect = 2,
            /// <summary>
            /// The cloud new installed
            /// </summary>
            CloudNewInstalled = 3,
            /// <summary>
            /// The server nicht erreichbar
            /// </summary>
            ServerNichtErreichbar = 4,
            /// <summary>
            /// The ungueltige daten
            /// </summary>
            UngueltigeDaten = 5,
            /// <summary>
            /// The no data found
            /// </summary>
            NoDataFound = 6,
            /// <summary>
            /// Data is duplicate
            /// </summary>
            DataDuplicate = 7,
            /// <summary>
            /// The user abbruch registrierung
            /// </summary>
            UserAbbruchRegistrierung = 8,
            /// <summary> Exception in try catch</summary>
            UnknownException = 9,
            /// <summary> Unknown result of FUnction</summary>
            UnknownReturn = 10,
            ///No space left
            NoSpace = 11,
            /// <summary>
            /// The Unauthorized User
            /// </summary>
            Unauthorized = 12

        };

    }
}
