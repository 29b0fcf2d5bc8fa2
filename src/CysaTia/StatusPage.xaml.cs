/*
 * Shows database and cloud sync figures in a user control that loads its XAML only on the first
 * Initialize call, not in the constructor. Each time the control becomes visible, and on each
 * Refresh click, init reads a fresh StatusData from App.databaseManager and writes it into the
 * text blocks. When no cloud provider is active, the cloud fields get a fixed notice instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LibFunctions;
using static LibFunctions.Tracer;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für StatusPage.xaml
    /// </summary>
    public partial class StatusPage : UserControl
    {
        private bool initialized = false;

        public StatusPage()
        {
            // Registers this instance globally before its visual tree exists, so callers must call
            // Initialize before any element such as svStatus is used.
            App.StatusPage = this;            
        }

        public bool Initialize()
        {
            // The guard makes repeated calls harmless: the XAML is loaded and the visibility
            // handler attached only once, so figures are not reloaded twice per show.
            if (!initialized)
            {
                InitializeComponent();

                svStatus.IsVisibleChanged += (a, b) =>
                {
                    // The handler also fires when the control is hidden; checking IsVisible limits
                    // the reload and fade-in to the moment it is shown.
                    if (IsVisible)
                    {
                        init();

                        // Fades svStatus from transparent to opaque over App.AnimationDuration
                        // milliseconds, starting again from 0 on every show.
                        DoubleAnimation anim = new DoubleAnimation(0, 1, new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
                        svStatus?.BeginAnimation(UserControl.OpacityProperty, anim);
                    }
                };

                initialized = true;
            }
            return initialized;
        }

        /// <summary>
        /// zeigt den Status der Datenbank an
        /// </summary>
        private void init()
        {
            try
            {
                string sNoCloud = "Keine Cloudverbindung aktiviert.";

                StatusData sData = App.databaseManager.GetStatusData(2);

                tbDocGesamt.Text = sData.m_nDocs.ToString();
                tbDocLocal.Text = sData.m_nDocsLocal.ToString();

                // Sizes arrive in kB and are shown divided by 1000, so 2500 kB is displayed as
                // 2.5.
                tbDBSize.Text = (sData.m_nkBDB / 1000.0).ToString();
                tbDBVolltextSize.Text = (sData.m_nkBVolltexteDB / 1000.0).ToString();
                tbImagesSize.Text = (sData.m_nkBImage / 1000.0).ToString();
                tbStampSize.Text = (sData.m_nkBStamps / 1000.0).ToString();

                // Anzahl der herunterzuladenden Dokumente anzeigen
                if (sData.m_nToLoad == ushort.MaxValue)
                    tbDocToDownload.Text = App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud ? "0" : sNoCloud;
                else
                    tbDocToDownload.Text = App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud ? sData.m_nToLoad.ToString() : sNoCloud ;

                // Without an active provider no upload count is computed. Otherwise a stored count
                // of 0 is taken as unknown and replaced by the worker's own count when a worker
                // exists.
                if(App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud)
                {
                    // der Wert könnte schon im Status bei der statischen Thread-Klasse als gegeben vorhandenen sein. 
                    // Wenn nicht, wird die Anzahl über die Threadklasse direkt ermittelt.
                    if (sData.m_nToUpload == 0 && App.workerCloud != null)
                        sData.m_nToUpload = (ushort)App.workerCloud.CountToUpload();
                        
                    tbDocToUpload.Text = sData.m_nToUpload.ToString();
                }
                else tbDocToUpload.Text = sNoCloud;


                // noch nicht synchronisiert, wenn das Jahr 1970 ist
                string sLastSync = sData.m_tLastSync.Year == 1970 ? "Noch nicht synchronisiert." : sData.m_tLastSync.ToString(); 
                tbLastSync.Text = App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud ? sLastSync : sNoCloud;

                // Coud-Status-String anzeigen
                if (App.databaseManager.AktCloudProvider.Type != CloudProvider.ProviderTypes.NoCloud && App.workerCloud != null)
                {
                    // A blank line separates the worker's current status from its last error; an
                    // error of only whitespace is left out.
                    string lastError = App.workerCloud.getLastError();
                    if(!string.IsNullOrWhiteSpace(lastError))
                        tbStateSync.Text = App.workerCloud.sAktStatus + "\n\n" + lastError;
                    else
                        tbStateSync.Text = App.workerCloud.sAktStatus;
                }
                else
                    tbStateSync.Text = sNoCloud;

            }
            catch (Exception e)
            {
                // A failure is logged and swallowed, so fields written before the exception keep
                // their new values and the rest keep their old ones.
                Tracer.LogException("StatusPage Init", e);
            }
        }

        /// <summary>
        /// behandelt Click Ereignisse des Refresh-Buttons
        /// </summary>        
        /// <param name="args">Ereignis</param>
        private void Refresh_Click(object sender, System.EventArgs args)
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

            // The wait cursor set above is reset afterwards in every case, because init catches
            // its own exceptions.
            init();

            // zurücksetzen des mouse cursors
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }
}
