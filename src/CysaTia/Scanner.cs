/*
 * Wraps a native scanning library through P/Invoke and tracks a simple state machine plus the last
 * reported page number. The constructor registers PageScanned as the native page callback.
 * ScanStapel opens the scanner named in the registry value "aktScanner", loads or creates capture
 * template record 1, and runs the native batch scan on a worker task. Native error codes become
 * German user messages through ScannerReturnMessageMapper. The list methods fill WPF ComboBoxes
 * with sources, paper formats, DPI values and color modes.
 */
using Vellaza;
using LibFunctions;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// The native close and stop calls take no handle, so every instance drives the same native
    /// session.
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// Selects which native list GetListe reads. ColorMode has no case there, so GetListe makes
        /// no native call, leaves the box empty and returns false.
        /// </summary>
        public enum ListenType
        {
            Quelle,
            Papierformat,
            ColorMode
        }

        /// <summary>
        /// noScannerConnected is the starting state and the state after Close. Waiting follows a
        /// successful Open or a stop. Startup and Scanning are set inside ScanStapel, and Error
        /// follows a failed open, template load or scan.
        /// </summary>
        public enum enScannerState { unknown = 0, noScannerConnected = 1, Waiting, Startup, Scanning, Error };

        private delegate void CallbackPageScanned(UInt32 nPage);

        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds a pointer to it;
        /// a delegate only referenced locally could be garbage collected and the native callback
        /// would then jump into freed code.
        /// </summary>
        private CallbackPageScanned fnPageScanned;

        /// <summary>
        /// Cache of the chosen scanner name, filled lazily from the registry by GetAktScanner.
        /// </summary>
        private string sAktScanner = String.Empty;

        /// <summary>
        /// Name passed to the last successful Open; cleared by Close and by a failed Open.
        /// </summary>
        private string sOpenScanner = String.Empty;

        private enScannerState _State = enScannerState.noScannerConnected;
        /// <summary>
        /// Last page number reported through PageScanned and returned by GetScannedPages.
        /// </summary>
        private UInt32 nAktPage = 0;

        /// <summary>
        /// Loaded lazily from template record 1 by OpenDefaultTemplate.
        /// </summary>
        protected CaptureTemplate captureTemplate;

        /// <summary>
        /// GetErrorMessage looks native error codes up here and falls back to a generic message for
        /// any code not listed.
        /// </summary>
        private Dictionary<UInt32, string> ScannerReturnMessageMapper = new Dictionary<uint, string> {
        {2149646339, "Kein Papier im Scanner. Bitte legen Sie Papier ein." },
        {2149646338, "Papierstau im Dokumenteneinzug. Bitte überprüfen Sie den Dokumenteneinzug." },
        {2149646340, "Es ist ein Problem mit dem Dokumenteneinzug aufgetreten. Bitte überprüfen Sie den Dokumenteneinzug." },
        {2149646357, "Kein Scanner gefunden. Schließen Sie einen Scanner an." },
        {2149646337, "Es ist ein unerwarteter technischer Fehler aufgetreten. Überprüfen Sie die Verbindung zwischen Scanner und PC und starten den Scanner ggf. erneut." },
        {2147549183, "Es ist ein unerwarteter technischer Fehler aufgetreten. Überprüfen Sie die Verbindung zwischen Scanner und PC und starten den Scanner ggf. erneut." },
        {2149646342, "Der Scanner ist in Verwendung. Bitte beenden Sie die Anwendung, die den Scanner verwendet oder warten Sie, bis diese beendet wurde." },
        {2149646358, "Der Scanner ist geöffnet. Bitte überprüfen Sie den Scanner." },
        {2149646349, "Der Zugriff auf den Scanner ist gesperrt. Bitte beenden Sie die Anwendung, die den Scanner verwendet oder warten Sie, bis diese beendet wurde." },
        {2149646343, "Der Scanner ist am Starten. Bitte warten Sie, bis der Startvorgang beendet ist." },
        {2149646352, "Die Verbindung mit dem Scanner ist gestört. Überprüfen Sie die Verbindung zwischen Scanner und PC und starten den Scanner ggf. erneut." },
        {2149646341, "Der Scanner kann nicht gestartet werden. Bitte überprüfen Sie, ob der Scanner angeschaltet und mit dem PC verbunden ist." },
        {2149646348, "Eine Scanner-Einstellung ist ungültig. Überprüfen Sie bitte die Einstellungen des Scanners in den Vellaza Einstellungen." }
        };

        public enScannerState GetState()
        {
            return _State;
        }

        public UInt32 GetScannedPages()
        {
            return nAktPage;
        }

        /// <summary>
        /// Strings go in as UTF-8 pointers from DatabaseMapper.NativeUtf8FromString, and returned
        /// pointers are read back with StringFromNativeUtf8. The out error codes are the keys of
        /// ScannerReturnMessageMapper.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libScannerOpen(IntPtr sScanner, out UInt32 pError);

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libScannerClose();

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern int libAnzScannerDevices(out UInt32 pError);

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern IntPtr libScannerDeviceName(int nIdx);

        /// <summary>
        /// The template struct is passed by ref, so the native side can change it before the scan;
        /// ScanStapel calls this only when no scanner name is stored.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libOptimizeTemplate(UInt32 Id, ref _CaptureTemplate captureTemplate, IntPtr sName);


        /// <summary>
        /// pnScannedPages receives the page count. ScanStapel calls this from a worker task, not
        /// from the UI thread.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libScanStapel(ref _CaptureTemplate pTemplate, out int pnScannedPages, out UInt32 pError);

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern void libStopScanStapel();

        /// <summary>
        /// The list getters return a pointer and an element count. Sources and paper formats are
        /// read as bytes, DPI values as Int32.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libScannerGetQuellen(out IntPtr pQuellen, out Int32 pnSize);

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libScannerGetPapierformate(out IntPtr pFormate, out Int32 pnSize);

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern bool libScannerGetDPI(out IntPtr pDPI, out Int32 pnSize);

        /// <summary>
        /// Open reads the returned text and compares the code with 5.
        /// </summary>
        [DllImport("TestSharedLibrary.Win32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr libScannerGetLastError(out UInt32 nLastError);

        [DllImport("TestSharedLibrary.Win32.dll")]
        private static extern void libSetCallbackPageScanned(CallbackPageScanned fn);

        [DllImport("TestSharedLibrary.Win32.dll")]
        public static extern void libRemoveEmptyPages();

        /// <summary>
        /// Indexed by the byte IDs the native lists return, for example 2 gives "Duplex". An ID
        /// beyond the array length throws IndexOutOfRangeException.
        /// </summary>
        String[] asQuellen = { "FlachBett", "Einzug", "Duplex" };
        /// <summary>
        /// The array position is the Value that GetColorModeListe stores, 0 to 3.
        /// </summary>
        String[] asColorMode = { "Farbe & automatische Verbesserung", "Graustufe", "Schwarz und Weiß", "Farbe" };
        String[] asPapierformate = { "A4", "A5", "A6" };

        /// <summary>
        /// The delegate is stored in the field before it is handed to native code, so it outlives
        /// this call.
        /// </summary>
        public Scanner()
        {
            fnPageScanned = PageScanned;
            libSetCallbackPageScanned(fnPageScanned);
            _State = enScannerState.noScannerConnected;
        }

        /// <summary>
        /// An empty registry value leaves the cache empty, so the registry is read again on every
        /// call until a name is set.
        /// </summary>
        public string GetAktScanner()
        {
            if(String.IsNullOrEmpty(sAktScanner))
            {
                WindowsRegistry wr = new WindowsRegistry();
                wr.Open();
                sAktScanner = wr.sValue("aktScanner");
            }
            return sAktScanner;
        }

        /// <summary>
        /// Updates both the cache and the registry and always returns true.
        /// </summary>
        public bool SetAktScanner(string scanner)
        {
            sAktScanner = scanner;
            WindowsRegistry wr = new WindowsRegistry();
            wr.Open();
            wr.SetValue("aktScanner", sAktScanner);
            return true;
        }

        /// <summary>
        /// Reached from native code for each page. It records the page, queues it for OCR and then
        /// uses a blocking Dispatcher.Invoke, so the callback does not return until the list view
        /// has shown the page.
        /// </summary>
        private void PageScanned(UInt32 nPage)
        {
            nAktPage = nPage;
            App.imageManager.OCRQueueAddpage(nPage);
            Tracer.Info("Page Scanned " + nPage.ToString());
            App.ListViewer.Dispatcher.Invoke(() =>
            {
                App.ListViewer.ShowScanstapel(true,nPage);
            });
            Tracer.Info("Page Shown " + nPage.ToString());
        }

        /// <summary>
        /// Passes the stored name even when it is empty.
        /// </summary>
        public async Task<bool> OpenOnDemand()
        {
            string sScanner = GetAktScanner();
            return (await Open(sScanner));
        }

        /// <summary>
        /// State and name are reset before the native close.
        /// </summary>
        public void Close()
        {
            _State = enScannerState.noScannerConnected;
            sOpenScanner = "";
            libScannerClose();
        }

        /// <summary>
        /// Contains no await, so it runs synchronously. The native error code is not examined.
        /// </summary>
        public async Task<int> AnzScannerDevices()
        {
            UInt32 error = 0;
            int nNumDevices =  libAnzScannerDevices(out error);

            return nNumDevices;
        }
        public string ScannerDeviceName(int nIdx)
        {
           return DatabaseMapper.StringFromNativeUtf8(libScannerDeviceName(nIdx));
        }
        /// <summary>
        /// On a failed open the user sees an alert, and after it is dismissed exactly one retry
        /// follows. A second failure sets Error and returns false. The state is left unchanged
        /// until that second failure.
        /// </summary>
        public async Task<bool> Open(string sScanner)
        {
            UInt32 error = 0;

            Tracer.Info("Scanner Open " + sScanner);

            if (libScannerOpen(DatabaseMapper.NativeUtf8FromString(sScanner), out error))
            {
                _State = enScannerState.Waiting;
                sOpenScanner = sScanner;
                return true;
            }

            // This code is separate from the out value of libScannerOpen: error selects the
            // message text, while libLastError only drives the check for 5.
            UInt32 libLastError = 0;
            string sLibLastError = DatabaseMapper.StringFromNativeUtf8(libScannerGetLastError(out libLastError));

            // On this path Open returns the alert's result, without a retry.
            if (libLastError == 5)
            {
                return await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Es sind mehrere Scanner angeschlossen.\r\n\r\nBitte wählen Sie in den Einstellungen den zu verwendenden Scanner aus und starten dann das Scannen erneut.");
            }
            else
            {
                if(!String.IsNullOrEmpty(sScanner))                    
                    await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, $"Scanner:{sScanner}.\r\n\r\n{GetErrorMessage(error)}\r\n\r\nBitte prüfen Sie, ob der Scanner angeschlossen und eingeschaltet ist.\r\n\r\nKlicken Sie anschließend \"Ok\".");
                else
                    await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, $"{GetErrorMessage(error)}\r\n\r\nKlicken Sie anschließend \"Ok\".");
            }
            // The retry runs after the user has been asked to check the scanner and confirm with
            // "Ok".
            if (libScannerOpen(DatabaseMapper.NativeUtf8FromString(sScanner), out error))
            {
                sOpenScanner = sScanner;
                _State = enScannerState.Waiting;
                return true;
            }
            await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Der Scanvorgang konnte nicht gestartet werden.");
            sOpenScanner = "";
            _State = enScannerState.Error;
            return false;
        }

        /// <summary>
        /// Example: any code absent from the table returns the generic text below.
        /// </summary>
        public string GetErrorMessage(UInt32 nError)
        {
            string sMessage = "";
            if (ScannerReturnMessageMapper.TryGetValue(nError, out sMessage))
            {
                return sMessage;
            }
            else
            {
                return "Es ist ein unerwarteter Fehler mit dem Scanner aufgetreten. Bitte überprüfen Sie den Scanner.";
            }

        }

        /// <summary>
        /// State is set to Waiting before the native stop call.
        /// </summary>
        public  void StopScanStapel()
        {
            _State = enScannerState.Waiting;
            libStopScanStapel();
        }

        /// <summary>
        /// rc stays -1 until set, becomes 1 when Open fails and 0 when the native scan succeeds.
        /// Only rc == 0 returns true.
        /// </summary>
        public async Task<bool> ScanStapel()
        {
            _State = enScannerState.Startup;
            Tracer.Info("Scanner ScanStapel");
            int rc = -1;
            int nPage = 0;
            // Preset so that a template failure, which leaves rc at -1, still shows an alert with
            // this code's mapped message.
            UInt32 nLastError = 2149646337;

            App.MainWindow.ShowProgressDialog("Starte Scanvorgang ...");

            await Task.Run(async () =>
            {
                // This local shadows the field and decides below whether the template is
                // optimized.
                string sAktScanner = GetAktScanner();
                if (!await OpenOnDemand())
                {
                    await App.MainWindow.HideProgressdialog(0);
                    rc = 1;
                    return;
                }
                // Open set Waiting, so Startup is restored for the template steps.
                _State = enScannerState.Startup;

                if (captureTemplate == null)
                {
                    if (!OpenDefaultTemplate())
                    {
                        _State = enScannerState.Error;
                        await App.MainWindow.HideProgressdialog(0);
                        return;
                    }
                }
                // The native calls below work on this struct, not on captureTemplate itself.
                _CaptureTemplate lm_CaptureTemplate = captureTemplate.GetLibTemplate();
                if (string.IsNullOrEmpty(sAktScanner))
                {
                    libOptimizeTemplate(captureTemplate.m_Id, ref lm_CaptureTemplate, DatabaseMapper.NativeUtf8FromString(captureTemplate.m_Name));
                }
                Tracer.Info($"Scanner ScanStapel Template {string.Empty} DPI:{lm_CaptureTemplate.AufloesungDPI}, ColorMode:{lm_CaptureTemplate.ColorMode}, TemplateDll.DocType:{lm_CaptureTemplate.DocType}, Quelle:{lm_CaptureTemplate.Quelle}");

                // Not awaited, so the scan starts without waiting for the dialog.
                App.MainWindow.HideProgressdialog(secondsTillHide: 2, waitAfter: true);

                _State = enScannerState.Scanning;
                if (libScanStapel(ref lm_CaptureTemplate, out nPage, out nLastError))
                {
                    Tracer.Info($"Scanner ScanStapel Add Page:{nPage}");
                    rc = 0;
                }
                Tracer.Info($"Scanner Ende Task.Run");
            });// run

            // When Open failed, rc is 1, so no second alert appears here and the state ends as
            // Waiting. When the scan failed with code 0, the state is also Waiting and the method
            // returns false.
            if (rc < 0 && nLastError != 0)
            {
                _State = enScannerState.Error;
                await Vellaza.AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, GetErrorMessage(nLastError), GetErrorMessage(nLastError) + " ErrorID: " + nLastError);
            }
            else
            {
                _State = enScannerState.Waiting;
            }
            Tracer.Info($"Scanner ScanStapel exit nPages:{nPage}");
            // Sends the page count from the native scan with the event.
            AppCenterManager.TrackEvent("Scanner ScanStapel exit", nPage);

            return rc == 0;
        }

        /// <summary>
        /// Loads or creates the default template on first use and returns the field as it stands
        /// afterwards.
        /// </summary>
        public CaptureTemplate AktCaptureTemplate()
        {
            if (captureTemplate == null)
            {
                OpenDefaultTemplate();
            }
            return captureTemplate;
        }

        /// <summary>
        /// Color mode 0 matches the first entry GetColorModeListe offers. A failed insert is only
        /// logged; the return value depends on reloading record 1.
        /// </summary>
        public bool CreateDefaultTemplate()
        {
            if (captureTemplate == null)
            {
                captureTemplate = new CaptureTemplate();
            }
            captureTemplate.m_ColorMode = 0;
            captureTemplate.m_AufloesungDPI = 300;
            captureTemplate.m_Name = "DEFAULT";
            captureTemplate.m_EmptyPageDetection = 1;
            if (!App.imageManager.InsertCaptureTemplate(captureTemplate))
            {
                Tracer.Error("Beim Anlegen des Templates ist ein Fehler aufgetreten");
            }

            if (!App.imageManager.GetCaptureTemplate(1, ref captureTemplate))
                return false;
            return true;
        }

        /// <summary>
        /// Tries record 1 first and creates the default only when loading it fails.
        /// </summary>
        public bool OpenDefaultTemplate()
        {
            if (captureTemplate == null)
            {
                captureTemplate = new CaptureTemplate();
            }
            if (!App.imageManager.GetCaptureTemplate(1, ref captureTemplate))
            {
                if (!CreateDefaultTemplate())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Uses no dispatcher and no native call, so it has to run on the thread that owns the
        /// ComboBox, as WPF requires.
        /// </summary>
        public void GetColorModeListe(ComboBox cb)
        {
            cb.DisplayMemberPath = "Text";
            cb.SelectedValuePath = "Value";
            cb.Items.Clear();

            for (int i = 0; i < asColorMode.Length; i++)
            {
                cb.Items.Add(new ComboBoxItem { Text = asColorMode[i], Value = i });
            }
        }

        /// <summary>
        /// All ComboBox access goes through MainWindow's dispatcher, so this can run off the UI
        /// thread. Each item is added with its own synchronous Invoke.
        /// </summary>
        public bool GetListe(ListenType Typ,ComboBox cb)
        {
            App.MainWindow.Dispatcher.Invoke(new Action(() =>
            {
                cb.DisplayMemberPath = "Text";
                cb.SelectedValuePath = "Value";
                cb.Items.Clear();

            }));
            List<int> liste = new List<int>();

            IntPtr ptrArr = IntPtr.Zero;
            Int32 iSize = 0;
            bool bRet = false;

            switch (Typ)
            {
                case ListenType.Quelle:
                    bRet = libScannerGetQuellen(out ptrArr, out iSize);
                    break;
                case ListenType.Papierformat: 
                    bRet = libScannerGetPapierformate(out ptrArr, out iSize);
                    break;
            }
            // Items are added whenever a size is returned, whatever bRet is.
            if (iSize > 0)
            {
                // Example: a size of 2 with bytes 1 and 2 for Quelle adds "Einzug" with Value 1
                // and "Duplex" with Value 2.
                byte[] arrByte = new byte[iSize];
                Marshal.Copy(ptrArr, arrByte, 0, iSize);
                for (int i = 0; i < iSize; i++)
                {
                    int id = arrByte[i];
                    // Declared inside the loop, so each closure captures its own text and ID.
                    string sText = "";
                    switch (Typ)
                    {
                        case ListenType.Quelle:
                            sText = asQuellen[id];
                            break;
                        case ListenType.Papierformat:
                            sText = asPapierformate[id];
                            break;
                    }

                    App.MainWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        cb.Items.Add(new ComboBoxItem { Text = sText, Value = id });
                    }));
                }
            }
            return bRet;
        }

        /// <summary>
        /// Same pattern as GetListe, but each element is an Int32 DPI value.
        /// </summary>
        public bool GetListeDPI(ComboBox cb)
        {
            App.MainWindow.Dispatcher.Invoke(new Action(() =>
            {
                cb.DisplayMemberPath = "Text";
                cb.SelectedValuePath = "Value";
                cb.Items.Clear();

            }));
            List<int> liste = new List<int>();

            IntPtr ptrArr = IntPtr.Zero;
            Int32 iSize = 0;
            bool bRet = false;

            bRet = libScannerGetDPI(out ptrArr, out iSize);
            if (iSize > 0)
            {
                Int32[] arrByte = new Int32[iSize];
                // The count is in Int32 elements, not bytes.
                Marshal.Copy(ptrArr, arrByte, 0, iSize);
                for (int i = 0; i < iSize; i++)
                {
                    int id = arrByte[i];

                    App.MainWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        // Example: 300 becomes the text "300 DPI" with Value 300.
                        cb.Items.Add(new ComboBoxItem { Text = $"{id} DPI", Value = id });
                    }));
                }

            }
            return bRet;
        }


    }
}
