/*
 * Collects crash reports from the Windows Application event log, looking back from the newest
 * entry for messages that contain a fixed product name. Entries from the "Application Error" and
 * ".NET Runtime" sources are gathered into separate texts. The returned dictionary holds a key for
 * each text only when that text is non-empty, so an empty dictionary means nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CysaTia
{
    public static class Eventlog
    {
        public static Dictionary<string, string> LogCrasch(DateTime dtLatest)
        {
            EventLog appLog = new EventLog("Application");
            //application log entries collection   

            EventLogEntryCollection appLogColl = appLog.Entries;
            string Source = "";
            string DotNetCrash = "";
            bool done = false;
            Dictionary<string, string> Results = new Dictionary<string, string>();
            try
            {
                // Entries are walked from the last index down to 0, newest first. The walk stops
                // after the first matching .NET Runtime entry, or after the first entry generated
                // at or before dtLatest; that entry is still examined. For example, with dtLatest
                // at 10:00 and entries at 10:05 and 09:58, both entries are checked and then the
                // walk ends.
                for (int k = (appLogColl.Count - 1); k >= 0 && !done; k--)
                {
                    EventLogEntry LogEntry;
                    LogEntry = appLogColl[k];
                    if (LogEntry.Source.Equals("Application Error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string msg = LogEntry.Message;
                        if (msg.Contains("Vellaza"))
                        {
                            if (Source.Length > 0)
                            {
                                Source += "\r\n\r\n";
                            }
                            // Each matching entry is prefixed with its source label and local
                            // time, and reports are separated by a blank line.
                            Source += string.Format("Application Error {0}\r\n", LogEntry.TimeGenerated.ToLocalTime());
                            Source += msg;
                        }

                    }
                    if (LogEntry.Source.Equals(".NET Runtime", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string msg = LogEntry.Message;
                        if (msg.Contains("Vellaza"))
                        {
                            if (DotNetCrash.Length > 0)
                            {
                                Source += "\r\n\r\n";
                            }
                            DotNetCrash += string.Format(".NET Runtime {0}\r\n", LogEntry.TimeGenerated.ToLocalTime());
                            DotNetCrash += msg;
                            // Only one .NET Runtime report is kept: the newest match.
                            done = true;
                        }
                    }
                    if (LogEntry.TimeGenerated <= dtLatest)
                        done = true;
                }
            }
            catch (Exception e1)
            {
                // A failure while reading entries ends the walk. Its message is appended to the
                // .NET Runtime text, so that key is returned even without a match.
                DotNetCrash = DotNetCrash + "*** EXCEPTION *** " + e1.Message;
            }

            if (DotNetCrash.Length > 0)
            {
                Results.Add(".NET Runtime", DotNetCrash);
            }
            if (Source.Length > 0)
            {
                Results.Add("Application Error", Source);
            }
            return Results;
        }
    }
}
