/*
 * Connects the app to a cloud storage provider and keeps the local database in step with it.
 * InstallCloudConnect drives setup: it locks the old cloud, creates a REST client for the chosen
 * provider, logs in and checks the data already in that cloud through CheckDataOnNewCloud. It
 * loops while the cloud reports that the data has moved or a OneDrive retry is wanted. Afterwards
 * it moves or restores data, updates the push parameters and starts the cloud worker.
 * OpenCloudConnect builds the client on demand from the saved configuration, and PushDBToCloud
 * uploads the database while holding the cloud lock and the local DB lock. Most failure paths end
 * in ResetCloudProvider.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Navigation;
using Patagames.Pdf.Enums;
using Vellaza;
using CysaTia;

using static CysaTia.App;

namespace LibFunctions
{
	/// <summary>
	///  Verwaltet den ClientZugriff auf die  zentrale Datenbank
	/// </summary>

	public partial class DatabaseManager
	{
		/// <summary>
		/// Returns 0 on early exits. It returns -1 when cloud data was loaded into the local
		/// database (Restore or ZweitgeraetNeu) and 1 on any other success. Most failures return
		/// whatever ResetCloudProvider yields.
		/// </summary>
		public async Task<int> InstallCloudConnect(
			CloudProvider.ProviderTypes provider,
			CysaTia.MarvinsBrowser browser,
			bool isInSetup,
			NavigationService navigationService,
			enInstallMode InstallMode,
			string sUser = "",
			string sPassword = "",
			string sUrl = ""
			)
		{
			Tracer.Info($"InstallCloudConnect provider:{provider}, isInSetup:{isInSetup}, InstallMode:{InstallMode}, sUrl:{sUrl}");

			// Reset on each call, so the retry limit (countOneDriveTries < 2) counts only the
			// OneDrive passes of this install.
			countOneDriveTries = 0;
			oneDriveState = enOneDriveState.None;

			if (provider == CloudProvider.ProviderTypes.NoCloud)
			{
				Tracer.Error("InstallCloudConnect Cloud deaktivieren. " + provider.ToString());
				return 0;
			}

			// ZweitgeraetNeu skips the OneDrive mode question. Declining it returns 0 before any
			// lock is taken or the client is changed.
			if (provider == CloudProvider.ProviderTypes.OneDrive && InstallMode != enInstallMode.ZweitgeraetNeu)
			{
				if (await AskForOneDriveMode() == false)
					return 0;
			}

			// Keeps the previous client, because MoveCloudData needs it as the source once
			// cloudRESTClient is replaced inside the loop.
			saveCloudRESTClient = cloudRESTClient;

			// The cloud worker is stopped so it does not run against the client while the client
			// is swapped; startWorkerThreadCloud restarts it at the end.
			if (App.workerCloud != null)
				App.workerCloud.Stop(20);

			Vellaza.ProgressDialog pd = new Vellaza.ProgressDialog("Verbinde ...");
			pd.Show();


			// Outside setup an unknown mode counts as a change in settings. CheckDataOnNewCloud
			// turns InSetting into NeuVerbinden when the target cloud is empty.
			if (isInSetup == false && InstallMode == enInstallMode.Unknown)
				InstallMode = enInstallMode.InSetting;


			rcPrepareCloudInstall rc = new rcPrepareCloudInstall();
			// The MoveCloudRunning lock is taken only when a client already exists and the mode is
			// not nurUmhaengen. CheckDataOnNewCloud refuses a MoveCloudRunning lock that was not
			// set by this device.
			if (cloudRESTClient != null && InstallMode != enInstallMode.nurUmhaengen)
			{
				if (!await cloudLock.Lock(CloudLock.CloudLockMode.MoveCloudRunning))
				{
					await pd.Hide();
					await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, $"Vor dem Verschieben der Cloud müssen die Daten gesperrt werden.\n\rHierbei ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.", "PrepareCloudInstall  Lock MoveCloudRunning failed");
					return 0;
				}
			}

			// Abort is the default, so the loop runs once unless a branch sets MoveAgain or
			// RetryOneDrive.
			rc.State = rcPrepareCloudInstall.enState.Abort;

			// Each pass creates a client for provider, logs in and inspects the cloud. MoveAgain
			// repeats with the provider named in the lock file, and RetryOneDrive repeats the
			// OneDrive login.
			do
			{
				if (provider == CloudProvider.ProviderTypes.OneDrive || provider == CloudProvider.ProviderTypes.OneDrive2021)
				{
					await pd.Hide();
					// Item1 false aborts the install. Item2 becomes the provider for this pass,
					// and each OneDrive pass raises countOneDriveTries.
					var result = await CheckAndSetOneDriveStateAndProvider();
					if (result.Item1 == false)
						return await ResetCloudProvider();
					provider = result.Item2;
					countOneDriveTries++;
				}

				cloudRESTClient = eAREST.Create(provider);
				if (cloudRESTClient == null)
				{
					Tracer.Error($"InstallCloudConnect CloudProvider wechseln {App.databaseManager.AktCloudProvider.Type} -> {provider}. eAREST.Create failed");
					return await ResetCloudProvider();
				}
				// Unlike in OpenCloudConnect, the result of readConfig is not checked here.
				cloudRESTClient.readConfig(databaseMapper.AppDataPath(), false);

				// A user abort during registration shows no message. Each other error shows its
				// own message, then the dialog is hidden and the provider reset.
				if (await StartCloudLogin(provider, pd, navigationService, browser) == false)
				{
					if (cloudRESTClient.LastErrorId != eAREST.enError.UserAbbruchRegistrierung)
					{
						if (cloudRESTClient.LastErrorId == eAREST.enError.NoSpace)
						{
							await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Cloudverbindung konnte nicht angelegt werden, da in der Cloud nicht genügend freier Speicherplatz zur Verfügung steht.", "StartCloudLogin failed no space in cloud");
						}
						else if (cloudRESTClient.LastErrorId == eAREST.enError.UngueltigeDaten && provider == CloudProvider.ProviderTypes.OneDrive)
						{
							// The counter was already raised for this pass. Example: on the first
							// failure the count is 1, so the login is retried; on the second it is
							// 2, so the support question follows.
							if (countOneDriveTries < 2)
							{
								AppCenterManager.TrackEvent("OneDrive", "Ungueltige Daten altes OneDrive versuch mit neu");
								await Vellaza.AlertHandler.ShowInfo("Der Zugriff auf OneDrive war nicht möglich.\n\nWir versuchen es erneut mit einem alternativen Anmeldeprozess.", true);
								rc.State = rcPrepareCloudInstall.enState.RetryOneDrive;
								// In a do-while, continue jumps to the loop condition, so setting
								// RetryOneDrive first is what keeps the loop running.
								continue;
							}

							// A result of 1 is the "Support" choice, which mails the trace; either
							// answer then falls through to the reset.
							if (await Vellaza.AlertHandler.Question($"Es konnten keine Daten zum Wiederherstellen in OneDrive gefunden werden.\n\nWenn Sie sicher sind, dass Daten verfügbar sein sollten, wenden Sie sich bitte an unseren Support.",
								 "Abbrechen", "Support", false) == 1)
							{
								AppCenterManager.TrackEvent("OneDrive", "Ungueltige Daten altes OneDrive war zweiter Versuch an Support wenden");
								App.SendTraceViaMail(false, false, false);
							}
							else
							{
								AppCenterManager.TrackEvent("OneDrive", "Ungueltige Daten altes OneDrive war zweiter Versuch Abbruch");
							}
						}
						else if (cloudRESTClient.LastErrorId == eAREST.enError.NoInternetConnect)
						{
							await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Derzeit ist keine Verbindung zur Cloud vorhanden. Überprüfen Sie Ihre Internetverbindung.", "StartCloudLogin failed no internet");
						}
						else
						{
							await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Cloudverbindung konnte nicht angelegt werden.", "StartCloudLogin failed");
						}
					}
					await pd.Hide();
					return await ResetCloudProvider();
				}
				else
				{
					Vellaza.AppCenterManager.TrackEvent("Cloud verbunden", $"{cloudRESTClient.sProvider}");
					// AktCloudProvider is set before the data check, so later code such as
					// FinishCloudSetupInSetup sees the new provider.
					App.databaseManager.AktCloudProvider = new CloudProvider(cloudRESTClient.ProviderType);

					// The returned rc replaces the default, and its State decides whether the loop
					// repeats.
					rc = await CheckDataOnNewCloud(isInSetup, InstallMode, pd);

					Tracer.Info($"CheckDataOnNewCloud State:{rc.State} InstallMode:{rc.InstallMode} LastUpdate:{rc.LastUpdate} NewProvider:{rc.NewProvider}  FileId:{rc.sFileId}  FileRevision:{rc.sFileRevision}");

					if (rc.State == rcPrepareCloudInstall.enState.Abort)
					{
						await pd.Hide();
						return await ResetCloudProvider();
					}

					// This case applies only to OneDrive2021 in Year2021 state with an empty
					// target. On the first pass the user may retry with the other login, and
					// declining keeps the empty cloud connected. On a later pass the user is
					// offered support and the install aborts.
					if (rc.State == rcPrepareCloudInstall.enState.NoDataOnDest && provider == CloudProvider.ProviderTypes.OneDrive2021 && oneDriveState == enOneDriveState.Year2021)
					{
						if (countOneDriveTries < 2)
						{
							if (await Vellaza.AlertHandler.Question($"Es wurden keine Daten gefunden, die wiederhergestellt werden konnten.\n\nMöchten Sie es erneut mit einem alternativen Anmeldevorgang versuchen?", 
								"Nein", "Ja", false) == 1)
							{
								AppCenterManager.TrackEvent("OneDrive", "Wiederherstellung neues OneDrive keine Daten altes versuchen");
								pd?.Show();
								rc.State = rcPrepareCloudInstall.enState.RetryOneDrive;
								// The result of ResetCloudProvider is ignored here, and the loop
								// goes on because State is RetryOneDrive.
								await ResetCloudProvider();
								await pd?.Hide();
								continue;
							}
							else
								AppCenterManager.TrackEvent("OneDrive", "Wiederherstellung neues OneDrive keine Daten trotzdem verbunden");
						}
						else
						{
							await pd?.Hide();
							if (await Vellaza.AlertHandler.Question($"Es konnten keine Daten zum Wiederherstellen in OneDrive gefunden werden.\n\nWenn Sie sicher sind, dass Daten verfügbar sein sollten, wenden Sie sich bitte an unseren Support.",
								 "Abbrechen", "Support", false) == 1)
							{
								AppCenterManager.TrackEvent("OneDrive", "Wiederherstellung neues OneDrive keine Daten war zweiter Versuch Support");
								App.SendTraceViaMail(false, false, false);
							}
							else
							{
								AppCenterManager.TrackEvent("OneDrive", "Wiederherstellung neues OneDrive keine Daten war zweiter Versuch Abbruch");
							}
							return await ResetCloudProvider();
						}
					}

					// The lock file says the data moved. Following it is refused only when moving
					// from a WebDAV provider to a non-WebDAV one.
					if (rc.State == rcPrepareCloudInstall.enState.MoveAgain)
					{
						var aktProvider = new CloudProvider(provider);
						var moveToProvider = new CloudProvider(rc.NewProvider);
						if (aktProvider.IsWebDAV() && !moveToProvider.IsWebDAV())
							return await ResetCloudProvider();
						provider = rc.NewProvider;
					}
				}
			} while (rc.State == rcPrepareCloudInstall.enState.MoveAgain || rc.State == rcPrepareCloudInstall.enState.RetryOneDrive);



			// After MoveCloudData the database file info is read again, so UpdatePushPara stores
			// the ID, revision and time of the file now in the new cloud.
			if (rc.InstallMode == enInstallMode.Verscheiben)
			{
				if (await MoveCloudData(saveCloudRESTClient, pd) == false)
				{
					await pd.Hide();
					return await ResetCloudProvider();
				}
				if (await cloudRESTClient.fileInfo(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, "", true))
				{
					rc.sFileId = cloudRESTClient.AktFileInfo.FileId;
					rc.sFileRevision = cloudRESTClient.AktFileInfo.FileRevision;
					rc.LastUpdate = cloudRESTClient.AktFileInfo.LastUpdate;
				}
			}


			// Datentransfer ist erledigt

			bool Restored = false;

			DateTime dtGenutzt;
			uint DBLizenzBis;
			uint DBLizenzStart;
			enNutzung DBNutzung;
			enDBState DBStatus;
			uint nLastGebuehrenID;
			uint nLastSaleID;

			// Rebuilds the local database from the downloaded cloud data. The password is set
			// first because CreateOrResetAll and ReadDBInfo both use rc.sDBPassword.
			if (rc.InstallMode == enInstallMode.Restore || rc.InstallMode == enInstallMode.ZweitgeraetNeu)
			{

				// A nonzero device LockMode is cleared and written back before the restore.
				if (App.databaseManager.deviceConfig.LockMode != 0)
				{
					Tracer.Info("LockMode wegen Rückrettung zurück nehmen");
					App.databaseManager.deviceConfig.LockMode = 0;
					App.databaseManager.WriteDeviceConfig();
				}

				DBLizenzBis = 0;
				DBLizenzStart = 0;
				DBNutzung = enNutzung.UnknownNutzung;
				DBStatus = enDBState.UnknownDBState;
				nLastGebuehrenID = 0;
				nLastSaleID = 0;

				if (App.databaseManager.SetPassword(rc.sDBPassword) == false)
				{
					await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, App.databaseManager.GetLastError());
					await pd.Hide();
					return await ResetCloudProvider();
				}

				// The database is created or reset only during setup; outside setup the existing
				// one is used.
				if (isInSetup)
				{
					if (App.databaseManager.CreateOrResetAll(App.databaseManager.getUserAccount(), rc.sDBPassword) == false)
					{
						await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Beim Erstellen der Datenbank ist ein Fehler aufgetreten.");
						return await ResetCloudProvider();
					}
				}

				if (isSDAvailable())
				{
					if (deviceConfig.bAppDataSD == false)
					{
						// The user is asked only when an SD card is present and not yet chosen.
						// The answer is passed to ReadDBInfo as the storage location.
						deviceConfig.bAppDataSD = (await Vellaza.AlertHandler.Question($"SD-Karte als Speicherort verwenden?", "Nein", "Ja", false) == 1) ? true : false;
					}
				}

				// With a password, a stored value of 5 becomes 1 and other values stay. Without a
				// password the value is always set to 5.
				if (string.IsNullOrEmpty(rc.sDBPassword) == false && deviceConfig.PasswordStore == 5)
					deviceConfig.PasswordStore = 1;
				if (string.IsNullOrEmpty(rc.sDBPassword))
					deviceConfig.PasswordStore = 5;

				deviceConfig.SyncMode = DeviceConfig.enSyncMode.PushZeit;

				// Capture template 1 is read before ReadDBInfo loads the cloud data and is
				// inserted again afterwards. If it cannot be read, defaults are used: color mode
				// 3, 300 DPI, name DEFAULT and empty-page detection on.
				CaptureTemplate rct = new CaptureTemplate();
				if (App.imageManager.GetCaptureTemplate(1, ref rct) == false)
				{
					rct.m_ColorMode = 3;
					rct.m_AufloesungDPI = 300;
					rct.m_Name = "DEFAULT";
					rct.m_EmptyPageDetection = 1; //Default = an
				}

				// Mode 1 loads the downloaded data, using the storage and password settings chosen
				// above.
				if (databaseMapper.ReadDBInfo(rc.data, rc.sDBPassword, 1, out nLastGebuehrenID, out nLastSaleID, out dtGenutzt, out DBLizenzBis, out DBLizenzStart, out DBNutzung, out DBStatus, App.databaseManager.getUserAccount(), deviceConfig.bAppDataSD, deviceConfig.PasswordStore) == false)
				{
					await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Daten konnten nicht aus der Cloud geladen werden.");
					return await ResetCloudProvider();
				}

				if (App.imageManager.InsertCaptureTemplate(rct) == false)
					Tracer.Error("Beim Anlegen des Templates ist ein Fehler aufgetreten");
				// The full-text index is rebuilt from the loaded data, and Restored makes the
				// method return -1.
				await BuildVolltextDB(pd, true);
				Restored = true;
			}
			else
			{

				// Nur Clouddaten runterladen
				if (rc.data != null)
				{
					// Other modes only read the license information, using mode 2. NoDataOnDest
					// leaves rc.data null, so this step is skipped then.
					if (databaseMapper.ReadDBInfo(rc.data, rc.sDBPassword, 2, out nLastGebuehrenID, out nLastSaleID, out dtGenutzt, out DBLizenzBis, out DBLizenzStart, out DBNutzung, out DBStatus, App.databaseManager.getUserAccount(), deviceConfig.bAppDataSD, deviceConfig.PasswordStore) == false)
					{
						await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Lizeninformationen konnten nicht aus der Cloud geladen werden.");
						return await ResetCloudProvider();
					}
				}
			}

			// StampDates auf Anfang
			DateTime upd = DateTime.MinValue;

			// rc2 carries the chain GetPushPara, UpdatePushPara and FinishCloudSetupInSetup. The
			// first false skips the rest and leads to one error message and a reset.
			bool rc2 = true;


			string sFileId = "";
			string sFileRevision = "";
			if (rc2)
			{
				string s = "";
				CloudProvider.ProviderTypes n = CloudProvider.ProviderTypes.NoCloud;
				uint i = 0;
				// Only the success of GetPushPara decides whether to go on; the values it fills
				// are not used afterwards.
				rc2 = databaseMapper.GetPushPara(ref s, ref sFileId, ref sFileRevision, ref upd, ref n, ref i);
				if (!rc2)
					Tracer.Error("GetPushPara nach Move failed");
			}

			if (rc2)
			{
				// In setup with mode Unknown, both this update and the worker start are skipped.
				// The file ID and revision are stored with DateTime.MinValue and the new provider
				// type.
				if (isInSetup == false || rc.InstallMode != enInstallMode.Unknown)
				{
					Tracer.Info($"UpdatePushPara isInSetup:{isInSetup}, rc.InstallMode{rc.InstallMode}");
					rc2 = databaseMapper.UpdatePushPara(rc.sFileId, rc.sFileRevision, DateTime.MinValue, cloudRESTClient.ProviderType);
				}
			}

			if (rc2 == true)
			{
				// Cloud update is done at end of setup!
				if (isInSetup == false)
				{
					// Outside setup the finishing steps run now: push the database, release the
					// PushDB lock and write the device config.
					rc2 = await FinishCloudSetupInSetup();
				}
			}

			await pd.Hide();
			if (rc2 == false) // irgendwas ist gescheitert
			{
				await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Die Einrichtung der Cloud wurde fehlerhaft beendet.");
				return await ResetCloudProvider();
			}

			string sFeedback = "";
			// Any mode not listed only writes a trace entry, and no feedback text is built.
			switch (rc.InstallMode)
			{
				case enInstallMode.NeuVerbinden:
					sFeedback = $"Sie wurden erfolgreich mit {cloudRESTClient.sProvider} verbunden.";
					break;
				case enInstallMode.nurUmhaengen:
					sFeedback = $"Sie wurden erfolgreich mit {cloudRESTClient.sProvider} verbunden.";
					break;
				case enInstallMode.Verscheiben:
					sFeedback = $"Clouddaten erfolgreich nach {cloudRESTClient.sProvider} verschoben.";
					break;
				case enInstallMode.ZweitgeraetNeu:
					sFeedback = $"Zweitgerät erfolgreich mit {cloudRESTClient.sProvider} verbunden.";
					break;
				case enInstallMode.Restore:
					sFeedback = $"Daten aus {cloudRESTClient.sProvider} erfolgreich wiederhergestellt.";
					break;
				default:
					Tracer.Error("InstallCloudConnect unerwarteter Status, keine Info ausgegeben. Status: " + rc.InstallMode.ToString());
					break;
			}

			if (isInSetup == false || rc.InstallMode != enInstallMode.Unknown)
			{

				startWorkerThreadCloud(true);
			}

			if (rc.InstallMode == enInstallMode.ZweitgeraetNeu || rc.InstallMode == enInstallMode.Restore)
			{
				sFeedback += "\n\nDie Vorschaubilder und Dokumente werden im Hintergrund heruntergeladen.\n\nSie können währenddessen wie gewohnt mit der App weiterarbeiten.";
			}

			// Not awaited, so the method returns while the info message may still be open.
			Vellaza.AlertHandler.ShowInfo(sFeedback, true);

			return Restored ? -1 : 1;

		}

		/// <summary>
		/// Returns true at once when no cloud is configured. The PushDB lock is released whatever
		/// the push returns, and a failed device config write turns the result to false.
		/// </summary>
		public async Task<bool> FinishCloudSetupInSetup()
		{
			if (AktCloudProvider.Type == CloudProvider.ProviderTypes.NoCloud)
				return true;

			Vellaza.ProgressDialog pd = new Vellaza.ProgressDialog("Cloud-Installation wird fertiggestellt ...");
			pd.Show();
			// Passing IsLocked true makes PushDBToCloud require a held cloud lock.
			// CheckDataOnNewCloud takes that lock with PushDB on its normal path.
			bool rc = await PushDBToCloud(true, true);
			await cloudLock.Release(CloudLock.CloudLockMode.PushDB);

			if (WriteDeviceConfig() == false)
			{
				await pd.Hide();
				rc = false;
			}
			await pd.Hide();
			return rc;
		}

		/// <summary>
		/// Runs a fixed order of checks: read the lock, reject a running or finished move, take the
		/// PushDB lock, find the database file, download it, unlock it with a password, then
		/// CheckAndDeleteCloud. Every early exit sets the State that drives the caller's loop.
		/// </summary>
		private async Task<rcPrepareCloudInstall> CheckDataOnNewCloud(bool isInSetup, enInstallMode InstallMode, ProgressDialog pd)
		{
			rcPrepareCloudInstall rc = new rcPrepareCloudInstall();
			rc.InstallMode = InstallMode;

			// The result of ReadLock is not checked here; LockMode is read straight after.
			await cloudLock.ReadLock(true); // ok wenn Lock File noch nicht da ist

			// A move started by this device does not block; only another device's move does.
			if (cloudLock.LockMode == CloudLock.CloudLockMode.MoveCloudRunning && !cloudLock.isLockFromAktDevice())
			{
				await pd?.Hide();
				await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, $"{cloudLock.sCloudMovedTo()}.\n\nDas Verschieben der Daten muss zuerst abgeschlossen werden.\n\nSollte dies nicht möglich sein, wenden Sie sich bitte an den Vellaza Support.", "StartCloudLogin failed");
				rc.InstallMode = enInstallMode.AbbruchAmVerschieben;
				rc.State = rcPrepareCloudInstall.enState.Abort;
				return rc;
			}

			// Returns the target provider with MoveAgain, so the caller logs in there next, using
			// nurUmhaengen.
			if (cloudLock.LockMode == CloudLock.CloudLockMode.CloudMoved || cloudLock.LockMode == CloudLock.CloudLockMode.CloudMovedAndDeleted)
			{   // Cloud umgezogen
				await pd?.Hide();
				await Vellaza.AlertHandler.ShowInfo($"Die Daten wurden {cloudLock.sCloudMovedTo()}.\n\nBitte melden Sie sich an dieser Cloud an.", true);
				rc.NewProvider = cloudLock.NewProvider();
				rc.State = rcPrepareCloudInstall.enState.MoveAgain;
				rc.InstallMode = enInstallMode.nurUmhaengen;
				return rc;
			}

			// From here the PushDB lock stays held on the normal path until
			// FinishCloudSetupInSetup releases it.
			if (!await cloudLock.Lock(CloudLock.CloudLockMode.PushDB))
			{
				await pd?.Hide();
				await Vellaza.AlertHandler.ShowInfo($"Für das Einrichten der Cloud  {cloudRESTClient.sCloudIdent()} muss der Zugriff geperrt werden. Dies ist zurzeit nicht möglich.\nVersuchen Sie es bitte später erneut.", true);
				rc.InstallMode = enInstallMode.UserAbbruch;  // no cloudlock remove cloud settings
				rc.State = rcPrepareCloudInstall.enState.Abort;
				return rc;
			}

			// ist schon ein File vorhanden?
			if (!await cloudRESTClient.fileInfo(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, ""))
			{
				// With no database file, a second device cannot be set up. In other modes the
				// result is NoDataOnDest, with rc.data left null.
				if (rc.InstallMode == enInstallMode.ZweitgeraetNeu)
				{
					await pd?.Hide();
					await Vellaza.AlertHandler.ShowInfo($"In der Cloud {cloudRESTClient.sCloudIdent()} sind keine Daten vorhanden. Dieses Gerät kann daher nicht als Zweitgerät installiert werden.\n\nInstallieren Sie dieses Gerät bitte als Erstgerät.", true);
					rc.InstallMode = enInstallMode.UserAbbruch;
					rc.State = rcPrepareCloudInstall.enState.Abort;
					return rc;
				}
				if (rc.InstallMode == enInstallMode.InSetting)
					rc.InstallMode = enInstallMode.NeuVerbinden;
				rc.State = rcPrepareCloudInstall.enState.NoDataOnDest;
				return rc;
			}

			// The file info is saved before the download and is later written by UpdatePushPara.
			rc.sFileId = cloudRESTClient.AktFileInfo.FileId;
			rc.sFileRevision = cloudRESTClient.AktFileInfo.FileRevision;
			rc.LastUpdate = cloudRESTClient.AktFileInfo.LastUpdate;

			rc.data = await cloudRESTClient.downloadFile(eAREST.KnownFiles.AktDB, eAREST.Folders.Documents, "");
			if (rc.data == null)
			{
				await pd?.Hide();
				await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Cloud, "Die Daten konnten nicht aus der Cloud geladen werden.", "CheckDataOnNewCloud downloadFile failed");
				rc.State = rcPrepareCloudInstall.enState.Abort;
				return rc;
			}

			if (rc.data != null)
			{
				// In mode 0 the first two out slots receive the encryption state and a size value,
				// not the IDs read in InstallCloudConnect.
				uint nStateDBVerschluesselung = 0;
				uint nSizesDBVerschluesselung = 0;
				rc.sDBPassword = "";

				DateTime dtGenutzt;
				uint DBLizenzBis;
				uint DBLizenzStart;
				enNutzung DBNutzung;
				enDBState DBStatus;
				bool canceled = false;

				// The first try uses an empty password. On each failure: NewDBFormat aborts, state
				// 0 or 1 aborts with a support offer, state 2 asks for the password, and any
				// higher state says the password was wrong. The loop ends on success or cancel.
				while (databaseMapper.ReadDBInfo(rc.data, rc.sDBPassword, 0, out nStateDBVerschluesselung, out nSizesDBVerschluesselung, out dtGenutzt, out DBLizenzBis, out DBLizenzStart, out DBNutzung, out DBStatus, "", false, 0) == false && canceled == false)
				{
					if (GetLastErrorId() == enError.NewDBFormat)
					{
						await pd?.Hide();
						await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Database, $"Zum Verwenden der Daten in der Cloud benötigen Sie eine neuere Vellaza Version.\n\nBitte laden Sie das neueste Update.", "NewDBFormat");
						rc.State = rcPrepareCloudInstall.enState.Abort;
						return rc;
					}

					if (nStateDBVerschluesselung <= 1)
					{
						await pd?.Hide();
						if (await Vellaza.AlertHandler.Question("Beim Ermitteln des Status der Datenbank in der Cloud ist ein Fehler aufgetreten. Die Cloud-Installation kann daher nicht durchgeführt werden.\n\nMöchten Sie sich an den Support wenden?", "Nein", "Ja", false) == 1)
						{
							Tracer.Error("CheckDataOnNewCloud nStateDBVerschluesselung Cloud Status nicht ermittelbar. Will sich an den Support wenden.");
							App.SendTraceViaMail(false, false, false);
						}
						else
						{
							Tracer.Error("Zweitgerät CheckDataOnNewCloud nStateDBVerschluesselung Cloud Status nicht ermittelbar. Hat abgebrochen.");
						}
						rc.State = rcPrepareCloudInstall.enState.Abort;
						return rc;
					}
					await pd?.Hide();
					string s = "";
					if (nStateDBVerschluesselung == 2)
					{
						s = "Die Datenbank in der Cloud ist verschlüsselt. Um diese wiederherzustellen, müssen Sie das Passwort eingeben.";
					}
					else /* Inititalisierung nicht ok */
					{
						s = "Die Datenbank in der Cloud ist verschlüsselt.\n\nDas eingegebene Passwort passt nicht zur Datenbank. Bitte geben Sie das Passwort erneut ein.";
					}

					// Item2 is stored as the next password even on cancel, but cancel ends the
					// loop and the check returns Abort.
					var result = await showPWPopup(s, isInSetup, InstallMode == enInstallMode.ZweitgeraetNeu);
					rc.sDBPassword = result.Item2;
					if (result.Item1 == false)
					{
						canceled = true;
					}
				}
				if (canceled == false)
				{
					// CheckAndDeleteCloud receives the values from the last, successful ReadDBInfo
					// and sets the final state and mode.
					rc = await CheckAndDeleteCloud(isInSetup, rc, DBNutzung, dtGenutzt, nSizesDBVerschluesselung, DBStatus, pd);
				}
				else
				{
					rc.State = rcPrepareCloudInstall.enState.Abort;
				}

				return rc;
			}
			return rc;
		}

		/// <summary>
		/// With no argument, an existing client is reused as it is. Otherwise the configured
		/// provider is used, and the client must pass readConfig, Startup and ReadLock before true
		/// is returned.
		/// </summary>
		public async Task<bool> OpenCloudConnect(CloudProvider.ProviderTypes provider = CloudProvider.ProviderTypes.NoCloud)
		{

			// Stand der Implementierung
			// OpenCloudConnect bedient nur die Anforderung des Cloudconnect-Objekts. Keine Ahnung wie weit die Cloud konfiguriert ist.

			if (cloudRESTClient != null)
			{
				// An existing client is reused when it matches the requested provider or no
				// provider was requested.
				if (cloudRESTClient.ProviderType == provider || provider == CloudProvider.ProviderTypes.NoCloud)
					return true;
			}

			if (provider == CloudProvider.ProviderTypes.NoCloud)
			{
				provider = AktCloudProvider.Type;
			}

			if (provider == CloudProvider.ProviderTypes.NoCloud)
			{
				Tracer.Error("OpenCloudConnect keine Cloudverbindung konfiguriert");
				return false;
			}

			cloudRESTClient = eAREST.Create(provider);
			if (cloudRESTClient == null)
				return false;

			if (cloudRESTClient.readConfig(databaseMapper.AppDataPath(), false) == false)
			{
				Tracer.Error("OpenCloudConnect Konfiguration kann nicht gelesen werden");
				cloudRESTClient = null;
				return false;
			}

			if (await cloudRESTClient.Startup() == false)
			{
				Tracer.Error("OpenCloudConnect Startup failed");
				// On Unauthorized or Umgezogen the client is kept, so a later call with the same
				// provider returns true early. For other errors it is cleared, so the next call
				// builds it again.
				if (cloudRESTClient.LastErrorId != eAREST.enError.Unauthorized && cloudRESTClient.LastErrorId != eAREST.enError.Umgezogen)
				{
					cloudRESTClient = null;
				}
				return false;
			}

			if (await cloudLock.ReadLock(true) == false)
			{
				Tracer.Error("OpenCloudConnect ReadLock failed");

				// nur wenn refreshToken invalid release. Sonst nicht weiter und hoffen, dass es geht
				if (cloudLock.LastErrorId == CloudLock.enError.DataNotValid)
				{
					if (await cloudLock.Release(CloudLock.CloudLockMode.NoLock))
						return true;  // im zweiten Anlauf geht es eventuell.

					Tracer.Error("OpenCloudConnect ReadLock failed. Release failed");
					cloudRESTClient = null;
					return false;
				}
				Tracer.Error("OpenCloudConnect ReadLock failed");
				cloudRESTClient = null;
				return false;
			}

			return true;


		}

		/// <summary>
		/// Adds an entry to the queue while holding the DB lock, with a wait value of 20000. An
		/// AccessKey of 0 counts as failure. On success the document is built and stored and a
		/// delayed sync is marked. Every path that took the lock releases it.
		/// </summary>
		public bool AddToQueue()
		{
			if (_DBLock.Lock(DBLock.LockedBy.AddToQueue, 20000) == false)
				return false;
			uint AccessKey = databaseMapper.AddToQueue();
			Tracer.Info("AddToQueue AccessKey:" + AccessKey.ToString());
			if (AccessKey == 0)
			{
				_DBLock.UnLock(DBLock.LockedBy.AddToQueue);
				Tracer.Error("AddToQueue failed AccessKey:0");
				return false;
			}
			if (App.imageManager.BuildDokumentAndStore(AccessKey, true, ImageManager.DocUpdateMode.Neuanlage, 0) == false)
			{
				_DBLock.UnLock(DBLock.LockedBy.AddToQueue);
				return false;
			}
			doNowSync = enSyncState.SyncDelayed;
			_DBLock.UnLock(DBLock.LockedBy.AddToQueue);

			return true;
		}

		#region Database Cloud Exchange



		/// <summary>
		/// With IsLocked false the cloud lock is taken and released here. With IsLocked true the
		/// caller must already hold it, and it is left held.
		/// </summary>
		public
			async Task<bool> PushDBToCloud(bool bInitial,
				bool IsLocked)
		{
			Stopwatch sw = new Stopwatch();

			if (false == IsLocked)
			{
				if (await cloudLock.Lock(CloudLock.CloudLockMode.PushDB) == false)
				{
					return  Tracer.Error("PushDBToCloud cloudLock.Lock failed");
				}
			}
			else
			{
				if (cloudLock.LockMode == CloudLock.CloudLockMode.NoLock)
				{
					return  Tracer.Error("PushDBToCloud cloudLock erwartet. Ist aber nicht gelocked");
				}
				else
					Tracer.Info("cloudLock PushDBToCloud ist bereits gelocked");
			}

			bool bNeedToDBUnlock = false;
			bool rc = true;
			// If a pull or push already holds the DB lock, the upload runs under that lock without
			// taking or releasing it. Otherwise it is taken here, and a failure to get it skips
			// the upload.
			if ((_DBLock.IsLockedBy(DBLock.LockedBy.PullDBFromCloud) || _DBLock.IsLockedBy(DBLock.LockedBy.PushDBToCloud)) == false)
			{
				if (_DBLock.Lock(DBLock.LockedBy.PushDBToCloud, 20000) == true)
				{
					bNeedToDBUnlock = true;
				}
				else
				{
					rc = false;
				}
			}

			if (rc)
				rc = await _PushDBToCloud(bInitial, true);


			if (false == IsLocked)
			{
				if (await cloudLock.Release(CloudLock.CloudLockMode.PushDB) == false)
				{
					Tracer.Error("ReleaseLock PushDBToCloud failed");
				}
			}
			// The DB lock is released only when this call took it, so a lock held by an outer
			// caller stays in place.
			if (bNeedToDBUnlock)
			{
				_DBLock.UnLock(DBLock.LockedBy.PushDBToCloud);
			}

			sw.Stop();
			AppCenterManager.TrackPerfEvent("PushDBToCloud", sw.Elapsed.TotalSeconds);

			return rc;
		}
		#endregion
	}
}
