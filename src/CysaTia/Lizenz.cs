/*
 * Checks, refreshes and creates the program's license against a remote customer service, and
 * reports expired states to the user. CheckRefreshLizenz and RefreshLizenz read the locally stored
 * license through App.databaseManager.GetLizenz and fetch the service record through
 * GetCustomerLizenzFromService. When the two differ they register the service data locally, and
 * CheckRefreshLizenz then re-reads the status. If the status is still invalid, that status number
 * chooses a popup. ShowLizenzExpiredPopup waits for an active main window, offers either a support
 * mail or the purchase page, and can shut the application down. VerifyRegistrationCode and
 * GenerateNewCustomerLizenz handle activation and the first-time creation of a customer and its
 * order.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;

namespace CysaTia
{
    public class Lizenz
    {
        /// <summary>
        /// Status codes; CheckRefreshLizenz compares raw numbers (0, 5 and 7 to 11) rather than
        /// these names, so changing a value here silently changes which branch runs there. Statuses
        /// 1 to 6 are never sent to the service by CheckRefreshLizenz.
        /// </summary>
        public enum enLizenzStatus
        {
            enUngueltig = 0
        ,   enBetaAktiv = 1
        ,   enTestzeitraumAktiv = 2
        ,   enKostenlosAktiv = 3
        ,   enEinmalkaufAktiv = 4
        ,   AboAktiv = 5
        ,   AboGekuendigtAktiv = 6
        ,   enBetaAbgelaufen = 7
        ,   enTestzeitraumAbgelaufen = 8
        ,   AboAbgelaufen = 9
        ,   AboGekuendigtAbgelaufen = 10
        ,   AboHandyTerminiert = 11
        }
        /// <summary>
        /// In this class these values only label tracked events and popups; the member name is
        /// appended to the event text, for example "Lizenz erwerben Beta".
        /// </summary>
        public enum enLizenzTyp
        {
            Beta = 0,
            Test = 1,
            Abo = 2,
            AboGekuendigt = 3
        }

        /// <summary>
        /// Polls every 100 ms until a main window exists and is active, and only then shows the
        /// question; this waits indefinitely if the window never activates. The first button reads
        /// "Beenden" when closeApp is set, otherwise "Weiter", and the second names the action:
        /// support mail when bShowSupport is true, otherwise the purchase page. With closeApp true
        /// the application shuts down whatever the user chose, and the method always returns false.
        /// </summary>
        public static async Task<bool> ShowLizenzExpiredPopup(string error, enLizenzTyp lizenzTyp, bool closeApp, bool bShowSupport)
        {
            Tracer.Error(error);
            while (Application.Current.MainWindow == null)
            {
                await Task.Delay(100);
            }

            while (Application.Current.MainWindow.IsActive == false)
            {
                await Task.Delay(100);
            }
            string s2 = bShowSupport ? "An Support wenden" : "Lizenz erwerben";
            string s1 = closeApp ? "Beenden" : "Weiter";
            // A result of 1 runs the action named by the second label and tracks it; any other
            // result is tracked as a decline.
            if ((await AlertHandler.Question(error, s1, s2, false)) == 1)
            {
                if (bShowSupport)
                {
                    AppCenterManager.TrackEvent("Lizenz", "Lizenz Support " + lizenzTyp);
                    App.SendTraceViaMail(false, false, false, "");
                }
                else
                {
                    AppCenterManager.TrackEvent("Lizenz", "Lizenz erwerben " + lizenzTyp);
                    OpenPurchaseDesktopPage();
                }
            }
            else
            {
                AppCenterManager.TrackEvent("Lizenz", "Keine Lizenz erwerben " + lizenzTyp);
            }
            if (closeApp)
            {
                App.shutdownApp();
            }
            return false;
        }

        /// <summary>
        /// Open the Vellaza Purchase Page in browser
        /// </summary>
        public static void OpenPurchaseDesktopPage()
        {
            // The stored license signature is URL-encoded before it is appended as the ID query
            // parameter, so special characters survive in the browser address.
            string s = App.databaseManager.GetLizenzSignatur(1);
            ShellExecuter.ShowBrowser("https://www.purchase.example/PreiseDesktop?ID=" + WebUtility.UrlEncode(s));
        }

        /// <summary>
        /// Tracks "LizenzInvalid" on every call and defaults to closing the app with a general
        /// database error. Returns true only when the re-read license is valid, or when a
        /// subscription expired at most ten days ago. bCloseApp is cleared only in those two status
        /// 9 branches and stays true even after a successful re-registration. error and openDBError
        /// carry what the caller should report.
        /// </summary>
        public static bool CheckRefreshLizenz(uint nStatus, uint tZeitpunkt, out string error, out bool bCloseApp, out LibFunctions.DatabaseManager.OpenDBError openDBError)
        {
            AppCenterManager.TrackEvent("Lizenz", "LizenzInvalid");
            bCloseApp = true;
            openDBError = LibFunctions.DatabaseManager.OpenDBError.GeneralError;
            bool bRet = false;
            error = "";
            try
            {
                // tZeitpunkt is a library timestamp; the message shows it in the current culture's
                // long date format.
                DateTime tZeit = App.databaseManager.DateTimeFromLib(tZeitpunkt);
                error = string.Format("Lizenz ist ungültig Status:{0} Ablauf:{1}", nStatus, tZeit.ToLongDateString());
                Tracer.Error(error + " neu Abfragen");
                // Status 0 and statuses 7 and above are the only ones sent to the service; for 1
                // to 6 the method returns false with the error built above.
                if ((nStatus >= 7) || (nStatus == 0))
                { 
                    uint CustomerId = 0;
                    uint Seriennummer = 0;
                    uint LizenzTyp = 0;
                    uint upgradeVariante = 0;
                    DateTime LizenzAblauf = DateTime.MinValue;
                    // A failed local read is only logged, and the query continues with the zero
                    // and DateTime.MinValue defaults.
                    if (App.databaseManager.GetLizenz(ref CustomerId, ref Seriennummer, ref LizenzTyp, ref LizenzAblauf, ref upgradeVariante) == false)
                    {
                        Tracer.Error("CheckRefreshLizenz libGetLizenz returned false nStatus:" + nStatus.ToString());
                    }
                    UserConnectService.rcCustomerLizenzQuery oCustomerDataV2 = GetCustomerLizenzFromService(CustomerId, Seriennummer, LizenzTyp);
                    // Registration runs when the service reports a non-zero customer id, or a type
                    // or expiry that differs from the local copy; otherwise bRet stays false and
                    // the first error text is returned. Example: local type 1 with service type 2
                    // forces RegisterLizenz even when the customer id is 0.
                    if ((oCustomerDataV2.CustomerId != 0) || (oCustomerDataV2.LizenzTyp != LizenzTyp) || (oCustomerDataV2.LizenzAblauf != LizenzAblauf))
                    {
                        // Die Lizenz Daten der aktueller Lizenz sind verschieden von den Daten aus der DB!
                        if (App.databaseManager.RegisterLizenz((uint)oCustomerDataV2.CustomerId, (uint)oCustomerDataV2.Seriennummer, (uint)oCustomerDataV2.LizenzTyp, oCustomerDataV2.LizenzAblauf, (uint)oCustomerDataV2.LizenzOption) == false)
                        {
                            return Tracer.Error("CheckRefreshLizenz RegisterLizenz returned false nStatus:" + nStatus.ToString());
                        }
                        // Overwrites nStatus and tZeitpunkt with the freshly registered license's
                        // values, so everything below works on the new numbers.
                        bRet = App.databaseManager.GetLizenzStatus(ref nStatus, ref tZeitpunkt);
                        if (bRet)
                        {
                            // kein Datenbank Close und reload, soll nur sync machen
                            App.databaseManager.doNowSync = LibFunctions.DatabaseManager.enSyncState.SyncStart;
                            // A type change that ends in status 5 (AboAktiv) counts as a new
                            // subscription; any other valid result is tracked with its status
                            // number.
                            if ((oCustomerDataV2.LizenzTyp != LizenzTyp) && (nStatus == 5/*AboAktiv*/))
                            {
                                AppCenterManager.TrackEvent("Lizenz", "Neues Abo");
                            }
                            else
                            {
                                AppCenterManager.TrackEvent("Lizenz", "Neue Lizenz gültig " + nStatus.ToString());
                            }
                        }
                        // Recomputed so that popups and error text show the re-read expiry.
                        tZeit = App.databaseManager.DateTimeFromLib(tZeitpunkt);
                        if (!bRet) // erneut gelesen, die jetzt alte Lizenz ist ungültig (nicht WBeta, ToDo oder ähnliches
                        {
                            if (oCustomerDataV2.toDo != 0)
                            {
                                AppCenterManager.TrackEvent("Lizenz", "ToDo:" + oCustomerDataV2.toDo.ToString());
                                error = oCustomerDataV2.ToDoDetails;
                                openDBError = LibFunctions.DatabaseManager.OpenDBError.LizenzRefreshed;
                                return false;
                            }
                            openDBError = LibFunctions.DatabaseManager.OpenDBError.LizenzError;

                            // ShowLizenzExpiredPopup is not awaited, so this method returns before
                            // the user answers. For 7, 8, 10 and 11 bCloseApp is still true, so
                            // the popup shuts the app down after the answer.
                            switch (nStatus)
                            {
                                case 7: // enBetaAbgelaufen = 7
                                    ShowLizenzExpiredPopup($"Ihre Vellaza Windows-Desktop Beta-Lizenz ist zum {tZeit.ToLongDateString()} abgelaufen.\n\nUm Vellaza Windows-Desktop weiter nutzen zu können, müssen Sie eine Lizenz erwerben.", enLizenzTyp.Beta, bCloseApp, false);
                                    return false;
                                case 8: //  enTestzeitraumAbgelaufen
                                    ShowLizenzExpiredPopup($"Ihre Vellaza Windows-Desktop Testversion ist zum {tZeit.ToLongDateString()} abgelaufen.\n\nUm Vellaza Windows-Desktop weiter nutzen zu können, müssen Sie eine Lizenz erwerben.", enLizenzTyp.Test, bCloseApp, false);
                                    return false;
                                case 9: // AboAbgelaufen heute in 5 Tagen frist Support, in 10Tagen blockiert support
                                    // Whole days since expiry. Example: an expiry eight days ago
                                    // gives 8, so the support popup shows without closing the app
                                    // and true is returned; three days, or a future date, returns
                                    // true silently; twelve days reaches the renewal popup with
                                    // bCloseApp still true, which shuts the app down.
                                    TimeSpan disp = DateTime.Now - tZeit;
                                    if (disp.Days <= 5)
                                    {
                                        bCloseApp = false;
                                        return true;
                                    }
                                    if (disp.Days > 5 && disp.Days <= 10)
                                    {
                                        bCloseApp = false;
                                        ShowLizenzExpiredPopup($"Ihr Vellaza Windows-Desktop Abo ist zum {tZeit.ToLongDateString()} abgelaufen.\n\nDie Lizenz konnte nicht automatisch erneuert werden. Bitte wenden Sie sich an den Support.", enLizenzTyp.Abo, bCloseApp, true);
                                        return true;
                                    }
                                    ShowLizenzExpiredPopup($"Ihr Vellaza Windows-Desktop Abo ist zum {tZeit.ToLongDateString()} abgelaufen.\n\nUm Vellaza Windows-Desktop weiter nutzen zu können, müssen Sie das Abo erneuern.", enLizenzTyp.Abo, bCloseApp, true);
                                    return false;
                                case 10: // enAboGekuendigtAbgelaufen
                                    ShowLizenzExpiredPopup($"Ihr Vellaza Windows-Desktop Abo ist zum {tZeit.ToLongDateString()} gekündigt.\n\nUm Vellaza Windows-Desktop weiter nutzen zu können, müssen Sie das Abo erneuern.", enLizenzTyp.AboGekuendigt, bCloseApp, false);
                                    return false;
                                case 11:
                                    ShowLizenzExpiredPopup("Ihr Vellaza Premium Abo ist abgelaufen.\n\nUm Vellaza Windows weiter nutzen zu können, müssen Sie das Abo erneuern.", enLizenzTyp.AboGekuendigt, bCloseApp, false);
                                    return false;
                            }
                            // Reached for any re-read status outside 7 to 11, for example 0; the
                            // error is rebuilt from the new values and bRet (false) is returned.
                            error = string.Format("Lizenz ist ungültig Status:{0} Ablauf:{1}", nStatus, tZeit.ToLongDateString());
                            Tracer.Error(error + " Kein Zugriff möglich");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the service call, forces a close and replaces
                // the error with a generic message; openDBError keeps whatever was set before the
                // failure.
                bCloseApp = true;
                Tracer.LogException("Lizenz CheckRefreshLizenz failed", ex);
                error = "Beim Überprüfen Ihrer Lizenz ist ein Fehler aufgetreten.";
                return false;
            }
            return bRet;
        }

        /// <summary>
        /// Runs the same compare-and-register sequence as CheckRefreshLizenz, without status checks
        /// or popups. Returns true when nothing differed or RegisterLizenz succeeded. A failed read
        /// or registration returns the result of Tracer.Error, and an exception returns the result
        /// of Tracer.LogException.
        /// </summary>
        public static bool RefreshLizenz()
        {
            try
            {
                uint CustomerId = 0;
                uint Seriennummer = 0;
                uint LizenzTyp = 0;
                uint upgradeVariante = 0;
                DateTime LizenzAblauf = DateTime.MinValue;
                if (App.databaseManager.GetLizenz(ref CustomerId, ref Seriennummer, ref LizenzTyp, ref LizenzAblauf, ref upgradeVariante) == false)
                {
                    return Tracer.Error("RefreshLizenz libGetLizenz returned false");
                }
                UserConnectService.rcCustomerLizenz oCustomerDataV2 = GetCustomerLizenzFromService(CustomerId, Seriennummer, LizenzTyp);
                if ((oCustomerDataV2.CustomerId != 0) || (oCustomerDataV2.LizenzTyp != LizenzTyp) || (oCustomerDataV2.LizenzAblauf != LizenzAblauf))
                {
                    // Die Lizenz Daten der aktueller Lizenz sind verschieden von den Daten aus der DB!
                    if (App.databaseManager.RegisterLizenz((uint)oCustomerDataV2.CustomerId, (uint)oCustomerDataV2.Seriennummer, (uint)oCustomerDataV2.LizenzTyp, oCustomerDataV2.LizenzAblauf, (uint)oCustomerDataV2.LizenzOption) == false)
                    {
                        return Tracer.Error("RefreshLizenz RegisterLizenz returned false");
                    }
                }
            }
            catch (Exception ex)
            {
                return Tracer.LogException("Lizenz RefreshLizenz failed", ex);
            }
            return true;
        }

        private static UserConnectService.rcCustomerLizenzQuery GetCustomerLizenzFromService(uint CustomerId, uint Seriennummer, uint LizenzTyp)
        {
            // The token is built from the three ids as decimal strings, and the query passes that
            // token with the ids cast to int.
            int nToken = App.databaseManager.GetToken(CustomerId.ToString(), Seriennummer.ToString(), LizenzTyp.ToString());
            UserConnectService.UserConnectService oConnect = new UserConnectService.UserConnectService();
            return oConnect.GetCustomerLizenzV2(nToken, (int)CustomerId, (int)Seriennummer);
        }

        /// <summary>
        /// Lesen des aktuell bestehenden LizenzTyps
        /// </summary>
        public static int GetLizenzTyp()
        {
            uint CustomerId = 0;
            uint Seriennummer = 0;
            uint LizenzTyp = 0;
            uint upgradeVariante = 0;
            DateTime LizenzAblauf = DateTime.MinValue;
            // Returns -1 when the stored license cannot be read, otherwise the raw type number;
            // the other values read are discarded.
            if (App.databaseManager.GetLizenz(ref CustomerId, ref Seriennummer, ref LizenzTyp, ref LizenzAblauf, ref upgradeVariante) == false)
            {
                return -1;
            }
            return (int)LizenzTyp;
        }

        /// <summary>
        /// Prompts in a loop until the number entered equals codeToVerifiy or the input box returns
        /// null on cancel. Input that is not a number, or a wrong number, shows an error and resets
        /// userSeriennummer to -1, which keeps the loop going.
        /// </summary>
        public static async Task<bool> VerifyRegistrationCode(int codeToVerifiy)
        {
            int userSeriennummer = -1;
            string userSeriennummerString = "";
            do
            {
                userSeriennummerString = AlertHandler.GetTextInput("Lizenz aktivieren", "Sie sollten in kürze eine E-Mail erhalten, in der Sie einen Aktivierungscode finden.\n\nBitte geben Sie diesen in das Textfeld ein und bestätigen die Eingabe mit \"Ok\"", "Aktivierungscode");
                if (userSeriennummerString == null)
                {
                    break;
                }
                if (int.TryParse(userSeriennummerString, out userSeriennummer))
                {
                    if (userSeriennummer != codeToVerifiy)
                    {
                        await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Der eingegebene Aktivierungscode stimmt nicht mit dem Aktivierungscode aus der E-Mail überein.\n\nBitte versuchen Sie es erneut.");
                        userSeriennummer = -1;
                    }
                    else
                    {
                        await AlertHandler.ShowInfo("Lizenz erfolgreich aktiviert.", true);
                    }
                }
                else
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Der eingegebene Aktivierungscode stimmt nicht mit dem Aktivierungscode aus der E-Mail überein.\n\nBitte versuchen Sie es erneut.", "Lizenz aktivieren Usereingabe konnte nicht in int konvertiert werden");
                    userSeriennummer = -1;
                }
            } while (userSeriennummer == -1);

            if (userSeriennummer == -1)
            {
                Tracer.Error(string.Format("Lizenz VerifyRegistrationCode canceled"));
                // On cancel the trace mail is sent only when the question returns 1, and false is
                // returned either way.
                if ((await AlertHandler.Question("Ihre Lizenz konnte nicht aktiviert werden.\n\nMöchten Sie sich an den Support wenden?", "Nein", "Ja", false)) == 1)
                {
                    App.SendTraceViaMail(false, false, false, "");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Generate a new License and save it to the databse
        /// </summary>
        /// <returns>
        /// GetCustomerLizenzV2 of the new License
        /// </returns>
        public static async Task<UserConnectService.rcCustomerLizenz> GenerateNewCustomerLizenz()
        {
            try
            {
                // The wait cursor covers the whole service exchange; each early exit resets it
                // before showing its dialog, and the finally block resets it again.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The customer is created with an empty name and email and country id 1; GetToken
                // is fed those same empty values.
                UserConnectService.Customer oCust = new UserConnectService.Customer();
                oCust.FirstName = "";
                oCust.LastName = "";
                oCust.EmailAddress = "";
                oCust.CountryId = 1;
                Version vCurr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                int externalId = (vCurr.Minor * 10000) + (vCurr.Build * 100) + vCurr.Revision;
                oCust.ExternalCustomerId = externalId.ToString();
                UserConnectService.rcCustomerLizenz lizenzBeta = null;
                int nToken = App.databaseManager.GetToken(oCust.FirstName, oCust.LastName, oCust.EmailAddress);
                UserConnectService.UserConnectService oConnect = new UserConnectService.UserConnectService();
                UserConnectService.rcCreateCustomer rcCreate = oConnect.CreateCustomer(nToken, oCust);
                // A customer id of 0 marks a failed creation; the user sees a support message and
                // null is returned.
                if (rcCreate.CustomerId == 0)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Benutzer Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support.",
                        "Lizenz GenerateNewCustomerLizenz CreateCustomer failed");
                    Tracer.Error($"Lizenz GenerateNewCustomerLizenz CreateCustomer {nToken} 1:{oCust.FirstName} 2:{oCust.LastName} 3:{oCust.EmailAddress} failed");
                    return null;
                }
                // Beta mit der aktuellen Build anlegen
                lizenzBeta = oConnect.CreateCustomerOrder(rcCreate.SessionId, rcCreate.CustomerId, rcCreate.Seriennummer, 11);
                // The order uses the new session, customer id and serial plus the fixed value 11;
                // a returned serial of 0 is treated as failure.
                if (lizenzBeta.Seriennummer == 0)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Lizenz Registrierung konnte nicht durchgeführt werden. Bitte wenden Sie sich an den Support.",
                        "Lizenz GenerateNewCustomerLizenz CreateCustomerOrder failed");
                    Tracer.Error($"Lizenz GenerateNewCustomerLizenz CreateCustomerOrder {rcCreate.SessionId} {rcCreate.CustomerId} failed");
                    return null;
                }

                // Callers get either this order result or null from any of the failure paths, and
                // must handle both.
                return lizenzBeta;
            }
            catch (Exception ex)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                Tracer.LogException("Lizenz GenerateNewCustomerLizenz", ex);
                // An exception shows a retry message and also returns null.
                await AlertHandler.ShowError(Vellaza.AlertHandler.enQuelle.Database, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.",
                    "Lizenz GenerateNewCustomerLizenz Exception");
                return null;
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
    }
}
