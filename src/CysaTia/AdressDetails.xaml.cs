// Written from its callers (the type was missing): the address form of the address page. It adds an
// address with DatabaseManager.AdressAddRow or changes one with AddressUpdate (the own address is the
// row under key 0) and checks the IBANs of the bank field with CheckIban (IbanHelper).
using LibFunctions;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vellaza;

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für AdressDetails.xaml
    /// </summary>
    public partial class AdressDetails : UserControl
    {
        public enum enAdressMode
        {
            AddNew,
            AddOwn,
            Edit,
            EditOwn
        }

        private enAdressMode _mode;

        /// <summary>
        /// The address shown in the form (a copy, so the list entry changes only once saved); null
        /// while the form is empty.
        /// </summary>
        private AdressInfo _adressInfo;

        public AdressDetails()
        {
            InitializeComponent();
            Mode = enAdressMode.Edit;
        }

        /// <summary>
        /// Edit is the resting mode: the address list opens a double-clicked entry only in it.
        /// </summary>
        public enAdressMode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                switch (_mode)
                {
                    case enAdressMode.AddNew:
                        tbTitle.Text = "Neue Adresse";
                        break;
                    case enAdressMode.Edit:
                        tbTitle.Text = "Adresse bearbeiten";
                        break;
                    default:
                        tbTitle.Text = "Eigene Adresse";
                        break;
                }
            }
        }

        private bool IsOwnMode => _mode == enAdressMode.AddOwn || _mode == enAdressMode.EditOwn;

        /// <summary>
        /// uint.MaxValue (the AdressInfo marker of an address not in the database) while no stored
        /// address is in the form.
        /// </summary>
        public uint CurrentAdressAccessKey => _adressInfo != null ? _adressInfo.AccessKey : uint.MaxValue;

        /// <summary>
        /// Fills the form; null leaves it empty. Mode must be set before.
        /// </summary>
        public void loadPage(AdressInfo adressInfo)
        {
            if (cbLand.ItemsSource == null && App.Countries != null)
            {
                cbLand.ItemsSource = App.Countries.GetCountryList();
            }

            _adressInfo = adressInfo != null ? new AdressInfo(adressInfo) : null;

            tbName1.Text = adressInfo?.Name1 ?? "";
            tbName2.Text = adressInfo?.Name2 ?? "";
            tbName3.Text = adressInfo?.Name3 ?? "";
            tbStrasse.Text = adressInfo?.Strasse ?? "";
            tbPLZ.Text = adressInfo?.PLZ ?? "";
            tbOrt.Text = adressInfo?.Ort ?? "";
            tbEMail.Text = adressInfo?.EMail ?? "";
            tbTelefon.Text = adressInfo?.Telefon ?? "";
            tbWebsite.Text = adressInfo?.Website ?? "";
            tbKundenNr.Text = adressInfo?.KundenNr ?? "";
            // Valid IBANs are shown in blocks of four; any other bank text is shown as stored, so
            // it is saved back unchanged.
            string sBank = adressInfo?.Bankverbindung ?? "";
            tbBankverbindung.Text = sBank.IbansValid() ? IbanHelper.LoadIbans(sBank) : sBank;
            // Land holds the ISO code; a code not in the list leaves the box empty and is kept on
            // saving.
            cbLand.SelectedValue = adressInfo?.Land;

            tbName1.tb.Focus();
        }

        /// <summary>
        /// An address not in the database (from the index form) waits here in AddNew mode until
        /// SaveNewAdressOnDemand stores it with the document; null empties the form.
        /// </summary>
        public void SetAdressInfo(AdressInfo adressInfo)
        {
            if (adressInfo == null)
            {
                clear(true);
                return;
            }
            Mode = adressInfo.IsNew ? enAdressMode.AddNew : (adressInfo.IsOwnAdress ? enAdressMode.EditOwn : enAdressMode.Edit);
            loadPage(adressInfo);
        }

        /// <summary>
        /// Empties the form; bResetMode returns it to Edit mode.
        /// </summary>
        public void clear(bool bResetMode)
        {
            _adressInfo = null;
            tbName1.Text = "";
            tbName2.Text = "";
            tbName3.Text = "";
            tbStrasse.Text = "";
            tbPLZ.Text = "";
            tbOrt.Text = "";
            tbEMail.Text = "";
            tbTelefon.Text = "";
            tbWebsite.Text = "";
            tbKundenNr.Text = "";
            tbBankverbindung.Text = "";
            cbLand.SelectedIndex = -1;
            if (bResetMode)
            {
                Mode = enAdressMode.Edit;
            }
        }

        /// <summary>
        /// Stores the new address waiting in the form when its document is stored. Returns the new
        /// access key, or 0 when there is none or it could not be saved.
        /// </summary>
        public async Task<int> SaveNewAdressOnDemand()
        {
            if (Mode != enAdressMode.AddNew)
            {
                return 0;
            }
            AdressInfo saved = await Save();
            if (saved == null)
            {
                return 0;
            }
            clear(true);
            return (int)saved.AccessKey;
        }

        /// <summary>
        /// The own address is always the row under key 0. In the other modes a form without a
        /// stored address (or in AddNew mode) adds a row, otherwise the row is changed. Returns
        /// the saved address or null.
        /// </summary>
        private async Task<AdressInfo> Save()
        {
            if (string.IsNullOrWhiteSpace(tbName1.Text))
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.App, "Bitte geben Sie einen Namen ein.");
                tbName1.tb.Focus();
                return null;
            }

            string sBank = tbBankverbindung.Text.Trim();
            if (!string.IsNullOrEmpty(sBank) && !sBank.IbansValid())
            {
                if (await AlertHandler.Question("Die angegebene IBAN ist ungültig.\n\nMöchten Sie die Adresse trotzdem speichern?", "Korrigieren", "Speichern") != 1)
                {
                    tbBankverbindung.tb.Focus();
                    return null;
                }
            }
            // Valid IBANs are stored without spaces, separated by semicolons.
            sBank = string.Join(";", sBank.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => App.databaseManager.CheckIban(s.ToUpper()) ? s.RemoveEmptySpaces().ToUpper() : s.Trim()));

            AdressInfo info = new AdressInfo(_adressInfo)
            {
                Name1 = tbName1.Text.Trim(),
                Name2 = tbName2.Text.Trim(),
                Name3 = tbName3.Text.Trim(),
                Strasse = tbStrasse.Text.Trim(),
                PLZ = tbPLZ.Text.Trim(),
                Ort = tbOrt.Text.Trim(),
                Land = cbLand.SelectedValue as string ?? _adressInfo?.Land ?? "",
                EMail = tbEMail.Text.Trim(),
                Telefon = tbTelefon.Text.Trim(),
                Website = tbWebsite.Text.Trim(),
                KundenNr = tbKundenNr.Text.Trim(),
                Bankverbindung = sBank,
                IsEmpty = false
            };

            Mouse.OverrideCursor = Cursors.Wait;
            bool rc;
            if (IsOwnMode)
            {
                info.AccessKey = 0;
                rc = App.databaseManager.AddressUpdate(0, (ushort)info.Type, info.Name1, info.Name2, info.Name3, info.Land, info.PLZ, info.Ort, info.Strasse,
                    info.EMail, info.Telefon, info.KundenNr, info.Bankverbindung, info.Website);
            }
            else if (Mode == enAdressMode.AddNew || _adressInfo == null || _adressInfo.IsNew || _adressInfo.AccessKey == 0)
            {
                info.AccessKey = App.databaseManager.AdressAddRow(info);
                rc = info.AccessKey != 0;
            }
            else
            {
                rc = App.databaseManager.AddressUpdate(info.AccessKey, (ushort)info.Type, info.Name1, info.Name2, info.Name3, info.Land, info.PLZ, info.Ort, info.Strasse,
                    info.EMail, info.Telefon, info.KundenNr, info.Bankverbindung, info.Website);
            }
            Mouse.OverrideCursor = null;

            if (!rc)
            {
                await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Die Adresse konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.", string.Format("AdressDetails Save Mode:{0} LastDBError:{1}", Mode, App.databaseManager.GetLastError()));
                return null;
            }
            AppCenterManager.TrackEvent("PartnerstammPage", "Adress saved " + Mode);
            return info;
        }

        private async void SaveAdressButton_Click(object sender, RoutedEventArgs e)
        {
            AdressInfo saved = await Save();
            if (saved == null)
            {
                return;
            }

            // While the index form is open beside the address page, the saved address becomes the
            // document's address, as a click on a list entry does.
            if (!saved.IsOwnAdress && App.MainWindow.tabPanelLeft.SelectedItem == App.MainWindow.tabIndexinfos)
            {
                App.Indexinfos?.setAdress(saved);
            }

            App.AddressPage.ShowSnackbar("Adresse gespeichert.");
            App.AddressPage.ClearAdressDetailsAndGoToList();
            App.AddressPage.ShowBottomToolbar(true);
            await App.AddressPage.LoadPartner();
        }

        private void CancelAdressButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddressPage.ClearAdressDetailsAndGoToList();
            App.AddressPage.ShowBottomToolbar(true);
        }
    }
}
