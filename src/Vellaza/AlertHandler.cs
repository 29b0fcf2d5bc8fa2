// Vellaza.AlertHandler: the program's message and question boxes, missing from the first commit.
// Written from its callers: it shows the project's own Popup (in a PopupWindow or on the main
// window's dialog host) or TextInputPopup and returns the user's answer.
using CysaTia;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Vellaza
{
    /// <summary>
    /// Results of AlertHandler.Question: Quest1 is the first answer (0). The second answer gives 1
    /// and Cancel (or the support key sequence) gives -1.
    /// </summary>
    public enum eQuestion
    {
        Quest1 = 0
    }

    /// <summary>
    /// Every call waits until the user has closed the box, so the returned task is complete when
    /// the method returns; awaiting it, .Wait() and .Result all work, also on the UI thread.
    /// Calls from other threads are passed to the UI thread.
    /// bMainWindow = true shows the box on the main window's dialog host; otherwise (and whenever
    /// that host is busy, the window is not shown or a modal window such as PopupBrowser has
    /// disabled it) it gets its own PopupWindow, which also works above other popups and modal
    /// windows. Before the main window exists a MessageBox is used.
    /// </summary>
    public static class AlertHandler
    {
        public enum enQuelle
        {
            App,
            Cloud,
            Database,
            DocViewer,
            Encryption,
            Lizenz,
            Scanner
        }

        /// <summary>
        /// Shows the error with an Ok button. sTrace goes only into the trace. Always returns false,
        /// so a caller can write "return await ShowError(...)" in a method that fails.
        /// </summary>
        public static Task<bool> ShowError(enQuelle quelle, string sMessage, string sTrace = "", string sHyperlink = "", string sHyperlinkText = "")
        {
            TraceError("ShowError", quelle, sMessage, sTrace);
            ShowPopup("Fehler", sMessage, "Ok", "", false, sHyperlink, sHyperlinkText, false);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Shows the error with a second button that opens the support request (SupportRequest).
        /// Always returns false.
        /// </summary>
        public static Task<bool> ShowErrorSupport(enQuelle quelle, string sMessage, string sTrace = "")
        {
            TraceError("ShowErrorSupport", quelle, sMessage, sTrace);
            Popup popup = ShowPopup("Fehler", sMessage, "Ok", "An Support wenden", false, "", "", false);
            if (popup.result == false)
            {
                LibFunctions.Tracer.Info("AlertHandler ShowErrorSupport: An Support wenden");
                OnUIThread(() => new SupportRequest(false).ShowDialog());
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Shows the error with an Ok button. Returns true only if the support key sequence was typed
        /// while it was open (Popup.bSupportSequenzTyped).
        /// </summary>
        public static Task<bool> ShowErrorSupportKey(enQuelle quelle, string sMessage, string sTrace = "")
        {
            TraceError("ShowErrorSupportKey", quelle, sMessage, sTrace);
            Popup popup = ShowPopup("Fehler", sMessage, "Ok", "", false, "", "", false);
            if (popup.bSupportSequenzTyped)
                LibFunctions.Tracer.Info("AlertHandler ShowErrorSupportKey: Supportsequenz eingegeben");
            return Task.FromResult(popup.bSupportSequenzTyped);
        }

        /// <summary>
        /// Shows the message with an Ok button. Returns true once it was confirmed with Ok.
        /// </summary>
        public static Task<bool> ShowInfo(string sMessage, bool bMainWindow = false)
        {
            LibFunctions.Tracer.Info("AlertHandler ShowInfo: " + sMessage);
            Popup popup = ShowPopup("", sMessage, "Ok", "", false, "", "", bMainWindow);
            return Task.FromResult(popup.result == true);
        }

        /// <summary>
        /// Asks with two answers: returns 0 for sAnswer1, 1 for sAnswer2 and -1 for Cancel (shown
        /// when bCancelable) or the support key sequence.
        /// </summary>
        public static Task<int> Question(string sMessage, string sAnswer1 = "Nein", string sAnswer2 = "Ja", bool bCancelable = false, string sHyperlink = "", string sHyperlinkText = "", bool bMainWindow = false)
        {
            // The second answer is the popup's Ok button, the first its No button.
            Popup popup = ShowPopup("", sMessage, sAnswer2, sAnswer1, bCancelable, sHyperlink, sHyperlinkText, bMainWindow);
            int nAnswer = popup.result == true ? 1 : popup.result == false ? 0 : -1;
            LibFunctions.Tracer.Info($"AlertHandler Question: {sMessage} Antwort:{nAnswer}");
            return Task.FromResult(nAnswer);
        }

        /// <summary>
        /// Asks for a text; returns the text after Ok and null after Abbrechen.
        /// </summary>
        public static string GetTextInput(string sTitle, string sMessage, string sPlaceholder = "")
        {
            return OnUIThread(() =>
            {
                TextInputPopup popup = new TextInputPopup(sTitle, sMessage, sPlaceholder);
                // Returns once the popup's window is closed.
                popup.ShowPopup();
                return popup.result == true ? popup.GetInput() : null;
            });
        }

        private static void TraceError(string sFunction, enQuelle quelle, string sMessage, string sTrace)
        {
            if (string.IsNullOrEmpty(sTrace))
                LibFunctions.Tracer.Error($"AlertHandler {sFunction} {quelle}: {sMessage}");
            else
                LibFunctions.Tracer.Error($"AlertHandler {sFunction} {quelle}: {sMessage} ({sTrace})");
        }

        /// <summary>
        /// Shows the popup and returns it once closed; its result is true for sOkButton, false for
        /// sNoButton and null for Cancel.
        /// </summary>
        private static Popup ShowPopup(string sTitle, string sMessage, string sOkButton, string sNoButton, bool bCancelable, string sHyperlink, string sHyperlinkText, bool bMainWindow)
        {
            return OnUIThread(() =>
            {
                Popup popup = new Popup(sTitle, sMessage, sOkButton, sNoButton, bCancelable, sHyperlink, sHyperlinkText);

                if (App.MainWindow == null)
                {
                    popup.result = ShowMessageBox(sTitle, sMessage, sOkButton, sNoButton, bCancelable, sHyperlink, sHyperlinkText);
                }
                else if (bMainWindow && App.MainWindow.IsVisible && !App.MainWindow.OuterPopupDialog.IsOpen && !ComponentDispatcher.IsThreadModal)
                {
                    // A nested frame keeps the UI running until the popup leaves the dialog host,
                    // when it is closed by its buttons or the host is closed otherwise.
                    DispatcherFrame frame = new DispatcherFrame();
                    popup.Unloaded += (s, e) => frame.Continue = false;
                    popup.ShowPopup("MainWindowOuterPopup");
                    Dispatcher.PushFrame(frame);
                }
                else
                {
                    PopupWindow popupWindow = new PopupWindow();
                    popup.Finished += (s, e) => popupWindow.ClosePopup();
                    // Blocking: returns when the window is closed.
                    popupWindow.ShowPopup(popup);
                }
                return popup;
            });
        }

        /// <summary>
        /// Used before the main window exists (the popups are placed on it).
        /// </summary>
        private static bool? ShowMessageBox(string sTitle, string sMessage, string sOkButton, string sNoButton, bool bCancelable, string sHyperlink, string sHyperlinkText)
        {
            string sText = sMessage;
            if (!string.IsNullOrWhiteSpace(sHyperlink))
                sText += "\n\n" + sHyperlinkText + "\n" + sHyperlink;

            if (string.IsNullOrWhiteSpace(sNoButton))
            {
                MessageBox.Show(sText, string.IsNullOrWhiteSpace(sTitle) ? "Vellaza" : sTitle);
                return true;
            }

            sText += $"\n\n[Ja] {sOkButton}\n[Nein] {sNoButton}";
            switch (MessageBox.Show(sText, string.IsNullOrWhiteSpace(sTitle) ? "Vellaza" : sTitle, bCancelable ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo))
            {
                case MessageBoxResult.Yes:
                    return true;
                case MessageBoxResult.No:
                    return false;
                default:
                    return null;
            }
        }

        private static T OnUIThread<T>(Func<T> func)
        {
            Dispatcher dispatcher = Application.Current.Dispatcher;
            if (dispatcher.CheckAccess())
                return func();
            return dispatcher.Invoke(func);
        }
    }
}
