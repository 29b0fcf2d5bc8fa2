/*
 * Prepares the app before it connects to a new cloud or moves its data to one. The prepare step
 * reads the shared cloud lock, takes the MoveCloudRunning lock and pulls the current cloud
 * database, and it records the outcome in an rcPrepareCloudInstall record. CheckAndDeleteCloud
 * compares the local and cloud databases and asks the user whether to reinstall or restore. A
 * reinstall can empty the cloud, and it first warns when other devices still use that cloud. The
 * reset methods release the locks and restore the saved REST client. The OneDrive helpers ask
 * which connection mode or provider generation applies and keep the answer in oneDriveState across
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Vellaza;
using CysaTia;
using static Vellaza.AlertHandler;

namespace LibFunctions
{
    public partial class DatabaseManager
    {
        /// <summary>
        /// Warns before a reinstall when other devices may still use the cloud, and returns whether
        /// the caller may go on. A MultiGeraete or UnknownNutzung usage shows a question, and every
        /// other usage value goes on without a dialog.
        /// </summary>
        private async Task<bool> ShowMultiUserInfo(enNutzung Nutzung, ProgressDialog pd)
        {
            switch (Nutzung)
            {
                case enNutzung.MultiGeraete:
                    // A result of 1 is logged as the reinstall being confirmed. Any other result
                    // is handled as a cancel.
                    if (await AlertHandler.Question("Die aktuell ausgewählte Cloud ist noch mit weiteren Geräten registriert. Bevor Sie eine Neuinstallation der Cloud durchführen, sollten Sie prüfen, ob nicht noch andere Geräte den Zugriff benötigen.",
                                                    "Abbrechen",
                                                    "Neuinstallation"
                                                    ) == 1)
                    {
                        AppCenterManager.TrackEvent("CheckAndDeleteCloud, Nutzung == enNutzung.MultiGeraete, Neuinstallation trotzdem durchgeführt");
                        Tracer.Info("CheckAndDeleteCloud, Nutzung == enNutzung.MultiGeraete, Neuinstallation trotzdem durchgeführt");
                        return true;
                    }
                    else
                    {
                        AppCenterManager.TrackEvent("CheckAndDeleteCloud, Nutzung == enNutzung.MultiGeraete, Neuinstallation abgebrochen");
                        Tracer.Info("CheckAndDeleteCloud, Nutzung == enNutzung.MultiGeraete, Neuinstallation abgebrochen");
                        // On cancel, the active REST client is cleared. Code that runs after this
                        // call sees no client until one is set again.
                        cloudRESTClient = null; 
                        return false;
                    }
                case enNutzung.UnknownNutzung:
                    if (await AlertHandler.Question("Beim Überprüfen, ob die aktuell ausgewählte Cloud noch mit weiteren Geräten registriert ist, ist ein Fehler aufgetreten. Bevor Sie eine Neuinstallation der Cloud durchführen, sollten Sie prüfen, ob nicht noch andere Geräte den Zugriff benötigen.",
                                                    "Abbrechen",
                                                    "Neuinstallation"
                                                    ) == 1)
                    {
                        AppCenterManager.TrackEvent("CheckAndDeleteCloud, Nutzung == enNutzung.UnknownNutzung, Neuinstallation trotzdem durchgeführt");
                        Tracer.Info("CheckAndDeleteCloud, Nutzung == enNutzung.UnknownNutzung, Neuinstallation trotzdem durchgeführt");
                        return true;
                    }
                    else
                    {
                        AppCenterManager.TrackEvent("CheckAndDeleteCloud Cloud Nutzung == enNutzung.UnknownNutzung, Neuinstallation abgebrochen");
                        Tracer.Info("CheckAndDeleteCloud Cloud Nutzung == enNutzung.UnknownNutzung, Neuinstallation abgebrochen");
                        cloudRESTClient = null; 
                        return false;
                    }
            }
            // Reached by every usage value that has no case above, for example EinzelNutzung, so
            // no dialog is shown.
            AppCenterManager.TrackEvent("CheckAndDeleteCloud, Do Delete");
            Tracer.Info("CheckAndDeleteCloud, Do Delete");
            return true;
        }

        /// <summary>
        /// Asks whether the cloud database described by sDBKennung should be replaced by the local
        /// data or restored onto this device. The answer is written into InstallMode and State of
        /// the record, and the same record is returned.
        /// </summary>
        private async Task<rcPrepareCloudInstall> DBInCloudNeuOderReset(rcPrepareCloudInstall PrepareCloudInstall, enNutzung Nutzung, string sDBKennung, ProgressDialog pd)
        {
            switch (await AlertHandler.Question("In der Cloud befindet sich eine Datenbank " + sDBKennung + ".\n" +
                                          "Möchten Sie diese Daten wiederherstellen oder eine Neuinstallation in der Cloud durchführen?\n\n" +
                                          "Bei einer Neuinstallation werden alle Daten in der Cloud gelöscht und durch Ihre aktuellen lokalen Daten ersetzt.\n\n" +
                                          "Bei einer Wiederherstellung werden Ihre aktuellen lokalen Daten gelöscht und durch die Daten in der Cloud ersetzt.",
                                        "Neuinstallation",
                                        "Wiederherstellen",
                                        true))
            {
                // The -1 result offers to mail the trace to support. It then marks the record as
                // aborted by the user.
                case -1:
                    if (await AlertHandler.Question("Möchten Sie sich an den Support wenden?", "Nein", "Ja") == 1)
                    {
                        App.SendTraceViaMail(false, false, false);
                    }
                    PrepareCloudInstall.InstallMode = enInstallMode.UserAbbruch;
                    PrepareCloudInstall.State = rcPrepareCloudInstall.enState.Abort;
                    return PrepareCloudInstall;

                // Only the mode changes here. File id, revision and State stay as they were, and
                // the caller carries out the restore.
                case 1:
                    PrepareCloudInstall.InstallMode = enInstallMode.Restore;
                    return PrepareCloudInstall;  // soll vom Aufrufer behandelt werden

                case 0:
                    if (await ShowMultiUserInfo(Nutzung, pd))
                    {
                        // File id and revision are cleared for every confirmed reinstall,
                        // including in Verscheiben mode.
                        PrepareCloudInstall.sFileId = "";
                        PrepareCloudInstall.sFileRevision = "";
                        // In Verscheiben mode the cloud is not emptied and the mode stays
                        // Verscheiben. In the other modes the whole cloud is emptied through the
                        // current client and the mode becomes NeuVerbinden.
                        if (PrepareCloudInstall.InstallMode != enInstallMode.Verscheiben)
                        {
                            await EmptyCloud(cloudRESTClient, pd, "", true);
                            PrepareCloudInstall.InstallMode = enInstallMode.NeuVerbinden;
                        }
                    }
                    else
                    {
                        PrepareCloudInstall.InstallMode = enInstallMode.UserAbbruch;
                        PrepareCloudInstall.State = rcPrepareCloudInstall.enState.Abort;
                    }
                    return PrepareCloudInstall;
            }
            // A dialog result other than -1, 0 or 1 returns the record unchanged.
            return PrepareCloudInstall;
        }

        /// <summary>
        /// Handles a moved cloud whose database cannot be used. It optionally sends the trace to
        /// support and then always marks the record as aborted by the user.
        /// </summary>
        private async Task<rcPrepareCloudInstall> UmzugDBInCloudNotCompatible(rcPrepareCloudInstall PrepareCloudInstall)
        {
            if (await AlertHandler.Question("Die Daten in der Cloud wurden " + cloudLock.sCloudMovedTo() + ".\n" +
                                               "Die Datenbank in der neuen Cloud ist jedoch nicht kompatibel. Die Cloud-Installation kann daher nicht durchgeführt werden. Bitte versuchen Sie es erneut.",
                                                "Abbrechen",
                                                "Support") == 1)
            {
                App.SendTraceViaMail(false, false, false);
            }
            PrepareCloudInstall.InstallMode = enInstallMode.UserAbbruch;
            PrepareCloudInstall.State = rcPrepareCloudInstall.enState.Abort;
            return PrepareCloudInstall;
        }

        /// <summary>
        /// Decides from the usage, the database comparison (DBState) and the install mode whether
        /// the user must choose between reinstall and restore, or whether the install must stop.
        /// isInSetup, von and nDokumente are only logged or shown in the dialog text.
        /// </summary>
        private async Task<rcPrepareCloudInstall> CheckAndDeleteCloud(bool isInSetup, rcPrepareCloudInstall PrepareCloudInstall, enNutzung Nutzung, DateTime von, uint nDokumente, enDBState DBState, ProgressDialog pd)
        {
            // Text shown in the dialog. For 42 documents it reads "vom <von> mit 42 Dokumenten",
            // with <von> being the DateTime formatted by the default string format.
            string sDBKennung = string.Format("vom {0} mit {1} Dokumenten", von, nDokumente);

            Tracer.Info(string.Format("CheckAndDeleteCloud isInSetup:{0}, InstallMode:{1}, Nutzung:{2}, von:{3}, nDokumente:{4}, DBState:{5}",
                               isInSetup, PrepareCloudInstall.InstallMode, Nutzung, von, nDokumente, DBState));
            // InSetting is turned into a concrete mode before the switch. For example,
            // MultiGeraete with LokaleDBLeer becomes ZweitgeraetNeu. Because ZweitgeraetNeu
            // matches none of the inner cases below, no dialog appears unless the serial number
            // differs.
            if (PrepareCloudInstall.InstallMode == enInstallMode.InSetting)
            {
                if (Nutzung == enNutzung.MultiGeraete && (DBState == enDBState.BeideDBLeer || DBState == enDBState.LokaleDBLeer))
                {
                    PrepareCloudInstall.InstallMode = enInstallMode.ZweitgeraetNeu;
                }
                else
                {
                   PrepareCloudInstall.InstallMode = enInstallMode.NeuVerbinden;
                }
            }
            switch (DBState)
            {
                // In each inner switch, only NeuVerbinden and Verscheiben lead to the
                // reinstall/restore dialog, and nurUmhaengen leads to the incompatibility abort.
                // Any other mode breaks out and returns the record unchanged.
                case enDBState.AeltereDB:  // Cloud hat andere logische Version/DB
                    switch (PrepareCloudInstall.InstallMode)
                    {
                        case enInstallMode.NeuVerbinden:
                        case enInstallMode.Verscheiben:
                            return await DBInCloudNeuOderReset(PrepareCloudInstall, Nutzung, sDBKennung, pd);
                        case enInstallMode.nurUmhaengen:
                            return await UmzugDBInCloudNotCompatible(PrepareCloudInstall);
                        }
                    break;
                case enDBState.AndereDB:  // Cloud hat andere HashSN
                    switch (PrepareCloudInstall.InstallMode)
                    {
                        case enInstallMode.NeuVerbinden:
                        case enInstallMode.Verscheiben:
                            return await DBInCloudNeuOderReset(PrepareCloudInstall, Nutzung, sDBKennung, pd);
                        case enInstallMode.nurUmhaengen:
                            return await UmzugDBInCloudNotCompatible(PrepareCloudInstall);
                        }
                    break;
                // An empty database only aborts a pure relink (nurUmhaengen) with single-device
                // usage. All other combinations pass through.
                case enDBState.DBLeer:
                    if (PrepareCloudInstall.InstallMode == enInstallMode.nurUmhaengen &&
                         Nutzung == enNutzung.EinzelNutzung)
                    {
                        return await UmzugDBInCloudNotCompatible(PrepareCloudInstall);
                    }
                    break;
                // Here nurUmhaengen has no case, so a relink to a cloud that holds data while the
                // local database is empty goes ahead without a dialog.
                case enDBState.LokaleDBLeer: // Cloud hat DBs, lokal nicht 
                    switch (PrepareCloudInstall.InstallMode)
                    {
                        case enInstallMode.NeuVerbinden:
                        case enInstallMode.Verscheiben:
                            return await DBInCloudNeuOderReset(PrepareCloudInstall, Nutzung, sDBKennung, pd);
                    }
                    break;
                case enDBState.NeuereDB:  // Cloud hat andere logische Version/DB
                    switch (PrepareCloudInstall.InstallMode)
                    {
                        case enInstallMode.NeuVerbinden:
                        case enInstallMode.Verscheiben:
                            return await DBInCloudNeuOderReset(PrepareCloudInstall, Nutzung, sDBKennung, pd);
                        case enInstallMode.nurUmhaengen:
                            return await UmzugDBInCloudNotCompatible(PrepareCloudInstall);
                    }
                    break;
                // A different serial number always shows the dialog, whatever the install mode is.
                case enDBState.SerienNummerAbweichend: // Cloud hat andere HashSN
                    return await DBInCloudNeuOderReset(PrepareCloudInstall, Nutzung, sDBKennung, pd);
                case enDBState.BeideDBLeer:    //  kein Dialog 
                    break;
            }

            // The returned record still carries any mode set by the InSetting conversion above.
            return PrepareCloudInstall;
        }

        /// <summary>
        /// Undoes a prepared move. It releases the PushDB lock, puts back the saved REST client and
        /// rebuilds AktCloudProvider from it. It always returns 0.
        /// </summary>
        private async Task<int> ResetCloudProvider()
        {
            // While the lock says the cloud was moved (or moved and deleted), that lock is kept,
            // so other devices can still see where the data went.
            if (cloudLock.LockMode != CloudLock.CloudLockMode.CloudMoved && cloudLock.LockMode != CloudLock.CloudLockMode.CloudMovedAndDeleted)
            {
                await cloudLock.Release(CloudLock.CloudLockMode.PushDB);
            }

            // The saved client is restored and the saved slot is cleared. Calling this a second
            // time therefore leaves cloudRESTClient null and falls back to NoCloud.
            cloudRESTClient = saveCloudRESTClient;
            saveCloudRESTClient = null;

            if (cloudRESTClient != null && cloudRESTClient.ProviderType != CloudProvider.ProviderTypes.NoCloud)
            {
                // ReadLock refreshes LockMode from the cloud first. A MoveCloudRunning lock that
                // is still present is then released before the worker thread restarts.
                if (await cloudLock.ReadLock() && cloudLock.LockMode == CloudLock.CloudLockMode.MoveCloudRunning)
                {
                    await cloudLock.Release(CloudLock.CloudLockMode.MoveCloudRunning);
                }
                App.databaseManager.AktCloudProvider = new CloudProvider(cloudRESTClient.ProviderType);
                startWorkerThreadCloud(false);
            }
            else
            {
                App.databaseManager.AktCloudProvider = new CloudProvider(CloudProvider.ProviderTypes.NoCloud);
            }
            return 0;
        }

        /// <summary>
        /// Checks the cloud lock, takes the move lock and syncs the cloud database before a move.
        /// On success the record has InstallMode Verscheiben and bIsLocked set. Every path that
        /// returns after the progress dialog is shown hides it first.
        /// </summary>
        public async Task<rcPrepareCloudInstall> PrepareCloudInstall()
        {
            rcPrepareCloudInstall rc = new rcPrepareCloudInstall();

            // Without a current cloud there is nothing to lock or sync, so the method asks for a
            // fresh connection right away.
            if(AktCloudProvider==null || AktCloudProvider.Type == CloudProvider.ProviderTypes.NoCloud)
            {
                rc.InstallMode = enInstallMode.NeuVerbinden;
                return rc;
            }

            ProgressDialog pd = new ProgressDialog("Überprüfe aktuellen Cloudzustand ...", 0);
            pd.Show();

            // LockMode is read after this call, so this call must come before the checks below.
            await cloudLock.ReadLock();
            // Another device has started a move. The support-key dialog either starts an emergency
            // repair or aborts with AbbruchAmVerschieben.
            if (cloudLock.LockMode == CloudLock.CloudLockMode.MoveCloudRunning && !cloudLock.isLockFromAktDevice())
            {
                if(await AlertHandler.ShowErrorSupportKey(enQuelle.Cloud, $"{cloudLock.sCloudMovedTo()}.\n\nDas Verschieben der Daten muss zuerst abgeschlossen werden.\n\nSollte dies nicht möglich sein, wenden Sie sich bitte an den Vellaza Support.", "PrepareCloudInstall MoveCloudRunning"))
                {
                    await AlertHandler.ShowInfo("Sie haben die Notfallreparatur gestartet. Folgen Sie bitte den Anweisungen des Supports", true);

                    // The repair copies the cloud folders into a Support folder below the data
                    // path, and creates that folder first when it is missing.
                    string sBasePath = GetDataPath();
                    sBasePath += "/Support";

                    if (!Directory.Exists(sBasePath))
                    {
                        Directory.CreateDirectory(sBasePath);
                    }

                    // The Database, Documents and Queue folders are downloaded one after another
                    // through the current client.
                    await cloudRESTClient.DownloadFolder(sBasePath, eAREST.Folders.Database);
                    await cloudRESTClient.DownloadFolder(sBasePath, eAREST.Folders.Documents);
                    await cloudRESTClient.DownloadFolder(sBasePath, eAREST.Folders.Queue);


                    // After the repair step, execution continues with the checks below; it does
                    // not return here.
                    await AlertHandler.ShowInfo("Der aktuelle Schritt der Notfallreparatur ist abgeschlossen. Folgen Sie bitte den Anweisungen des Supports", true);


                }
                else
                {
                    rc.InstallMode = enInstallMode.AbbruchAmVerschieben;
                    rc.State = rcPrepareCloudInstall.enState.Abort;
                    await pd.Hide();
                    return rc;
                }

            }

            // The data already lives in another cloud. The user is only asked to sign in there,
            // the new provider is handed back and no lock is taken.
            if (cloudLock.LockMode == CloudLock.CloudLockMode.CloudMoved || cloudLock.LockMode == CloudLock.CloudLockMode.CloudMovedAndDeleted)
            {

                await AlertHandler.ShowInfo($"Die Daten wurden {cloudLock.sCloudMovedTo()}.\n\nBitte melden Sie sich an dieser Cloud an.", true);

                rc.NewProvider = cloudLock.NewProvider();
                rc.InstallMode = enInstallMode.nurUmhaengen;
                await pd.Hide();
                return rc;
            }

            // If the move lock cannot be taken, the method aborts with bIsLocked left false.
            if (false == await cloudLock.Lock(CloudLock.CloudLockMode.MoveCloudRunning))
            {

                // An Unauthorized error from the REST client starts a cloud access check from
                // settings instead of showing the generic lock error.
                if(cloudRESTClient?.LastErrorId == eAREST.enError.Unauthorized)
                {
                    await CheckCloudAccess(enCheckCloudAccessMode.fromSetting);
                    await pd.Hide();
                    rc.State = rcPrepareCloudInstall.enState.Abort;
                    return rc;
                }
 
                await AlertHandler.ShowError(enQuelle.Cloud, string.Format("Vor dem Verschieben der Cloud müssen die Daten gesperrt werden.\n\rHierbei ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut."), "PrepareCloudInstall  Lock MoveCloudRunning failed");

                rc.State = rcPrepareCloudInstall.enState.Abort;
                 await pd.Hide();
                return rc;
            }
            // From here on the caller holds the move lock and must release it, for example through
            // ResetPrepareCloudInstall, if the install does not finish.
            rc.bIsLocked = true;

 
            // Local data is matched with the cloud data before the move, so the copy that gets
            // moved is current.
            if (false ==  await PullDBFromCloud(false, CloudProvider.ProviderTypes.NoCloud))
            {
                await AlertHandler.ShowError(enQuelle.Cloud, string.Format("Vor dem Verschieben der Cloud müssen die lokalen Daten mit den Clouddaten abgeglichen werden.\n\rHierbei ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut."), "PrepareCloudInstall  PullDBFromCloud failed");

                rc.State = rcPrepareCloudInstall.enState.Abort;
                // bIsLocked is cleared only when the release succeeds, so a failed release still
                // reports the lock as held.
                if (await cloudLock.Release(CloudLock.CloudLockMode.MoveCloudRunning))
                {
                    rc.bIsLocked = false;
                }
                await pd.Hide();
                return rc;
            }
            
            rc.InstallMode = enInstallMode.Verscheiben;

            Tracer.Info("PrepareCloudInstall Exit " + rc.InstallMode.ToString());
            await pd.Hide();
            return rc;
        }

        /// <summary>
        /// Removes the move lock that the prepare step left behind. It always returns true.
        /// </summary>
        public async Task<bool> ResetPrepareCloudInstall()
        {
            // Uses the LockMode cached by the last lock call without reading it again. Moved
            // states and NoLock are left as they are.
            if (cloudLock.LockMode != CloudLock.CloudLockMode.CloudMoved && cloudLock.LockMode != CloudLock.CloudLockMode.CloudMovedAndDeleted && cloudLock.LockMode != CloudLock.CloudLockMode.NoLock)
            {
                // Lösche die Move-Lock
                await cloudLock.Release(CloudLock.CloudLockMode.MoveCloudRunning);
            }

            return true;
        }

        /// <summary>
        /// Asks the user how OneDrive should be connected. It returns false when the popup is
        /// cancelled and true otherwise.
        /// </summary>
        private async Task<bool> AskForOneDriveMode()
        {

            Popup p = new Popup("Modus auswählen", "", "Ok", "", true);

            RadioButton r1 = new RadioButton();
            r1.Margin = new Thickness(16, 16, 16, 0);
            r1.IsChecked = true;
            r1.Content = "Erstmalige Verbindung (Neuinstallation)";

            RadioButton r2 = new RadioButton();
            r2.Margin = new Thickness(16, 16, 16, 0);
            r2.Content = "Daten wiederherstellen";

            RadioButton r3 = new RadioButton();
            r3.Margin = new Thickness(16);
            r3.Content = "Verknüpfung mit einem anderen Gerät";

            StackPanel stackPanel = new StackPanel();
            stackPanel.Children.Add(r1);
            stackPanel.Children.Add(r2);
            stackPanel.Children.Add(r3);

            DockPanel.SetDock(stackPanel, Dock.Top);
            // The option list goes at position 2 of the popup grid, among the popup's own
            // elements.
            p.PopupGrid.Children.Insert(2, stackPanel);

            PopupWindow pw = new PopupWindow();
            // Closing the window is tied to the popup's Finished event. The result is read after
            // ShowPopup returns.
            p.Finished += (s, a) => { pw.ClosePopup(); };
            pw.ShowPopup(p);

            // A null result counts as cancel, and oneDriveState is left unchanged.
            if (p.result == null)
            {
                AppCenterManager.TrackEvent("OneDrive", "OneDrive mode cancel");
                return false;
            }
            // Only the first option changes state, setting NewInstall. The other two options are
            // only tracked.
            if (r1.IsChecked.Value == true)
            {
                AppCenterManager.TrackEvent("OneDrive", "OneDrive mode CloudFirstConnection");
                oneDriveState = enOneDriveState.NewInstall;
            }
            else if (r2.IsChecked.Value == true)
            {
                AppCenterManager.TrackEvent("OneDrive", "OneDrive mode RestoreData");
            }
            else if (r3.IsChecked.Value == true)
            {
                AppCenterManager.TrackEvent("OneDrive", "OneDrive mode LinkAnotherDevice");
            }

            return true;
        }

        /// <summary>
        /// Chooses the OneDrive provider generation for the next connection attempt. The first call
        /// asks the user, and later calls switch between the two generations based on
        /// oneDriveState.
        /// </summary>
        private async Task<Tuple<bool, CloudProvider.ProviderTypes>> CheckAndSetOneDriveStateAndProvider()
        {
            // OneDrive2021 is the default, and it is returned whenever a branch does not pick the
            // older OneDrive provider.
            CloudProvider.ProviderTypes providerType = CloudProvider.ProviderTypes.OneDrive2021;
            // With no stored state, the user picks when OneDrive was first connected. "Before
            // 2021" and "unsure" both start with the older OneDrive provider.
            if (oneDriveState == enOneDriveState.None)
            {
                Popup p = new Popup("Wann war die erste OneDrive-Verbindung?", "", "Ok", "", true);

                RadioButton r1 = new RadioButton();
                r1.Margin = new Thickness(16, 16, 16, 0);
                r1.Content = "Vor dem Jahr 2021";
                r1.IsChecked = true;

                RadioButton r2 = new RadioButton();
                r2.Margin = new Thickness(16, 16, 16, 0);
                r2.Content = "Ab dem Jahr 2021";

                RadioButton r3 = new RadioButton();
                r3.Margin = new Thickness(16);
                r3.Content = "Ich bin unsicher";

                StackPanel stackPanel = new StackPanel();
                stackPanel.Children.Add(r1);
                stackPanel.Children.Add(r2);
                stackPanel.Children.Add(r3);

                DockPanel.SetDock(stackPanel, Dock.Top);
                p.PopupGrid.Children.Insert(2, stackPanel);

                PopupWindow pw = new PopupWindow();
                p.Finished += (s, a) => { pw.ClosePopup(); };
                pw.ShowPopup(p);

                if (p.result == null)
                {
                    AppCenterManager.TrackEvent("OneDrive", "State cancel");
                    // Cancel returns NoCloud together with false; the state stays None, so the
                    // next call asks again.
                    return new Tuple<bool, CloudProvider.ProviderTypes>(false, CloudProvider.ProviderTypes.NoCloud);
                }
                // The first option is checked by default, so confirming without a change selects
                // Year2020 and OneDrive.
                if (r1.IsChecked.Value == true)
                {
                    AppCenterManager.TrackEvent("OneDrive", "State Vor 2021");
                    oneDriveState = enOneDriveState.Year2020;
                    providerType = CloudProvider.ProviderTypes.OneDrive;
                }
                else if (r3.IsChecked.Value == true)
                {
                    AppCenterManager.TrackEvent("OneDrive", "State Unsicher");
                    oneDriveState = enOneDriveState.Unsure;
                    providerType = CloudProvider.ProviderTypes.OneDrive;
                }
                else if (r2.IsChecked.Value == true)
                {
                    AppCenterManager.TrackEvent("OneDrive", "State Ab 2021");
                    oneDriveState = enOneDriveState.Year2021;
                }
            }
            else if (oneDriveState == enOneDriveState.Year2021)
            {

                // A repeated call after a 2021 attempt switches to the older provider. Calls that
                // keep coming alternate 2021, 2020, 2021 and so on.
                AppCenterManager.TrackEvent("OneDrive", "State Zweiter Versuch 2021 -> 2020");
                oneDriveState = enOneDriveState.Year2020;
                providerType = CloudProvider.ProviderTypes.OneDrive;
            }
            else if (oneDriveState == enOneDriveState.Year2020)
            {
                // After a 2020 attempt the next call tries OneDrive2021.
                AppCenterManager.TrackEvent("OneDrive", "State Zweiter Versuch 2020 -> 2021");
                oneDriveState = enOneDriveState.Year2021;
            }
            else if (oneDriveState == enOneDriveState.Unsure)
            {
                // Unsure started with the older provider, so the second attempt uses OneDrive2021,
                // and from then on it alternates like Year2021.
                AppCenterManager.TrackEvent("OneDrive", "State Zweiter Versuch unsicher -> 2021");
                oneDriveState = enOneDriveState.Year2021;
            }

            // Any other state, such as NewInstall, reaches this line unchanged and returns true
            // with OneDrive2021.
            return new Tuple<bool, CloudProvider.ProviderTypes>(true, providerType);
        }
    }
}
