/*
 * Brings windows to the foreground and opens files or URLs through the Windows shell.
 * ActivateWindow briefly attaches the input of the current foreground window's thread to the
 * target window's thread, so the foreground change is accepted. SetVellazaAsForegroundWindow
 * restores the windows owned by App.MainWindow before activating it. ShellExecuter.ShowFile turns
 * shell start failures into enStartError values. ShowBrowser minimizes the owned windows, starts
 * the URL, tries to restore and focus the started process's window, and shows an alert when
 * starting fails; exceptions are logged through LibFunctions.Tracer rather than passed on.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    public static class WindowUtilities
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern bool ShowWindow(IntPtr handle, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern bool IsIconic(IntPtr handle);

        public const int SW_RESTORE = 9;

        public static void ActivateWindow(Window window)
        {
            // EnsureHandle creates the Win32 handle if the window has not been shown yet, so
            // activation also works on a window that is not yet displayed; despite its name, the
            // variable holds the target window's handle.
            IntPtr foregroundWindowHwnd = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();

            // Passing IntPtr.Zero for the process-id pointer makes the call return only the thread
            // id.
            uint foregroundThreadId = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            uint thisThreadId = GetWindowThreadProcessId(foregroundWindowHwnd, IntPtr.Zero);
            if (foregroundThreadId != thisThreadId)
            {
                // Attach and detach must stay paired around SetForegroundWindow; otherwise the two
                // threads would keep sharing input state afterwards.
                AttachThreadInput(foregroundThreadId, thisThreadId, true);
                SetForegroundWindow(foregroundWindowHwnd);
                AttachThreadInput(foregroundThreadId, thisThreadId, false);
            }
            else
            {
                SetForegroundWindow(foregroundWindowHwnd);
            }
        }

        public static void SetVellazaAsForegroundWindow()
        {
            try
            {
                //Show Vellaza in front of Chrome if not maximized - true full
                foreach (Window w in App.MainWindow.OwnedWindows)
                    w.WindowState = WindowState.Normal;

                // Runs after the owned windows have been restored, so they come up together with
                // the main window.
                ActivateWindow(App.MainWindow);
            }
            catch (Exception ex)
            {
                // Errors such as a missing App.MainWindow are logged and swallowed, so callers
                // never see an exception.
                LibFunctions.Tracer.LogException("SetVellazaAsForegroundWindow", ex);
            }
        }
    }

    public static class ShellExecuter
    {
        /// <summary>
        /// Result codes of ShowFile; OK is 0 and the failure kinds follow in increasing order.
        /// </summary>
        public enum enStartError
        {
            OK = 0,
            FileNotFound = 1,
            NoApplication = 2,
            Error = 3
        }

        /// <summary>
        /// Returns OK when the shell starts the file; native error 2 maps to FileNotFound, 1155 to
        /// NoApplication.
        /// </summary>
        public static enStartError ShowFile(string sFile)
        {
            try
            {
                // UseShellExecute = true lets the shell pick the application associated with the
                // file type instead of running the file as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sFile) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Any other Win32 error is reported as a general error.
                if (ex.NativeErrorCode == 2)
                {
                    return enStartError.FileNotFound;
                }
                if (ex.NativeErrorCode == 1155)
                {
                    return enStartError.NoApplication;
                }
                return enStartError.Error;
            }
            catch (Exception)
            {
                // Any non-Win32 exception, for example an empty path, is also reported as Error.
                return enStartError.Error;
            }

            // Only reached when Process.Start did not throw.
            return enStartError.OK;
        }

        /// <summary>
        /// This is async void, so callers cannot await it and it returns to them at the first
        /// await.
        /// </summary>
        public static async void ShowBrowser(string url)
        {
            try
            {
                //wird vermutlich durch die Alert in Vellaza verdeckt und daher 
                //von manchen Usern nicht gefunden
                foreach (Window w in App.MainWindow.OwnedWindows)
                    w.WindowState = WindowState.Minimized;

                //Das funktioniert für msedge, nicht für Chrome, da Chrome schon ausgeführt
                //wird. Aber aktiviert die letzte WIndow nicht
                var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                // Process.Start returns null when the shell passes the URL to a process that is
                // already running, so window focusing is only attempted for a newly started
                // process.
                if (proc != null)
                {
                    try
                    {
                        var mwindow = proc.MainWindowHandle; //exception if not initialized
                        // A minimized window is restored first, because bringing it to the
                        // foreground alone would leave it minimized.
                        if (WindowUtilities.IsIconic(mwindow))
                            WindowUtilities.ShowWindow(mwindow, WindowUtilities.SW_RESTORE);
                        WindowUtilities.SetForegroundWindow(mwindow);
                    }
                    catch (Exception ex)
                    {
                        LibFunctions.Tracer.LogException("ShellExecuter ShowBrowser set foreground", ex);
                    }
                }

                // With a null process the alert appears only when App.IsWin10 is set; otherwise a
                // null result passes silently.
                if (proc == null && App.IsWin10)
                {
                    await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App,
                        $"Beim Öffnen der Webseite\n\n{url}\n\nist ein Fehler aufgetreten. Versuchen Sie es erneut oder kopieren Sie die Url manuell in Ihren Browser.", "", "", "");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged first, then the user gets the same alert as in the
                // null-process case.
                LibFunctions.Tracer.LogException("ShellExecuter ShowBrowser url: " + url, ex);
                await Vellaza.AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.App,
                        $"Beim Öffnen der Webseite\n\n{url}\n\nist ein Fehler aufgetreten. Versuchen Sie es erneut oder kopieren Sie die Url manuell in Ihren Browser.", "", "", "");
            }
        }
    }
}
