/*
 * A dialog for adding or renaming a tag or a document type; the mode and any model passed in
 * decide which. The constructor picks the model, makes it the DataContext, and records its text so
 * a cancel can restore it. The OK button is enabled only while the text is non-blank and at most
 * 40 characters long. ShowPopup opens the dialog through DialogHost and polls finished. OK saves
 * through the database manager and closes only on success, and Cancel closes and restores the
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Input;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using System.Windows.Automation;
using static System.Net.Mime.MediaTypeNames;
using Vellaza;
using System.Windows.Automation.Provider;
using MaterialDesignThemes.Wpf;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for PopupAddElement.xaml
    /// </summary>
    public partial class PopupAddElement : UserControl
    {
        /// <summary>
        /// Captured when the dialog opens; ClosePopup ends it.
        /// </summary>
        private DialogSession dialogSession = null;

        /// <summary>
        /// Chooses which model, title and save routine are used.
        /// </summary>
        public enum enMode
        {
            Tag,
            DokTyp,
        }

        private enum enEditMode
        {
            addNew,
            edit
        }

        /// <summary>
        /// Set to addNew when no model is given and to edit otherwise; it picks the title and the
        /// add or update call.
        /// </summary>
        private enEditMode EditMode;
        public enMode Mode;

        /// <summary>
        /// Null while the dialog is open, true after a successful save and false after cancel.
        /// ShowPopup waits until it has a value.
        /// </summary>
        private bool? finished = null;


        public TagModel _tagModel;
        public DokTypModel _dokTypModel;

        /// <summary>
        /// Cancel writes this back into the model, which undoes any change made to the model's Text
        /// while the dialog was open.
        /// </summary>
        private string previousText;

        /// <summary>
        /// A new model with empty Text is created when none is passed, so the code below can read
        /// its Text without a null check.
        /// </summary>
        public PopupAddElement(enMode Mode, TagModel tagModel = null, DokTypModel dokTypModel = null)
        {
            InitializeComponent();

            this.Mode = Mode;
            finished = null;

            switch (this.Mode)
            {
                case enMode.Tag:
                    _tagModel = tagModel;
                    if (_tagModel == null)
                    {
                        EditMode = enEditMode.addNew;
                        _tagModel = new TagModel();
                        _tagModel.Text = "";
                    }
                    else
                    {
                        EditMode = enEditMode.edit;
                    }
                    previousText= _tagModel.Text;
                    DataContext = _tagModel;
                    break;
                case enMode.DokTyp:
                    _dokTypModel = dokTypModel;
                    if (_dokTypModel == null)
                    {
                        EditMode = enEditMode.addNew;
                        _dokTypModel = new DokTypModel();
                        _dokTypModel.Text = "";
                    }
                    else
                    {
                        EditMode = enEditMode.edit;
                    }
                    previousText = _dokTypModel.Text;
                    DataContext = _dokTypModel;
                    break;
            }

            // Each time the text box becomes visible, the caret moves to the end of the model's
            // current text.
            TextBox.IsVisibleChanged += (a, b) =>
            {
                if (TextBox.IsVisible)
                {
                    switch (Mode)
                    {
                        case enMode.Tag:
                            TextBox.CaretIndex = _tagModel.Text.Length;
                            break;
                        case enMode.DokTyp:
                            TextBox.CaretIndex = _dokTypModel.Text.Length;
                            break;
                    }
                }
            };

            TextBox.TextChanged += (a, b) =>
            {
                // Example: a 41-character name disables OK, and 40 characters re-enable it.
                // Whitespace-only text also disables it.
                if(string.IsNullOrWhiteSpace(TextBox.Text) || TextBox.Text.Length>40)
                    btnOK.IsEnabled = false;
                else
                    btnOK.IsEnabled = true;
            };
            // Must run after EditMode is set, because the title depends on it.
            LoadTitle();
        }

        private void LoadTitle()
        {
            switch (Mode)
            {
                case enMode.Tag:
                    Title.Text=EditMode==enEditMode.addNew? "Schlagwort hinzufügen": "Schlagwort ändern";
                    break;
                case enMode.DokTyp:
                    Title.Text = EditMode == enEditMode.addNew ? "Dokumententyp hinzufügen" : "Dokumententyp ändern";
                    break;

            }
        }

        /// <summary>
        /// DialogHost.Show is awaited, and then the method polls finished every 100 ms. It returns
        /// true only after a successful save and false after cancel.
        /// </summary>
        public async Task<bool> ShowPopup(string host = "tagPopup")
        {
            await DialogHost.Show(this, host, new DialogOpenedEventHandler((object sender, DialogOpenedEventArgs args) => dialogSession = args.Session)); ;
                      
            while (!finished.HasValue)
                await Task.Delay(100);

            return finished.Value;


        }

        public async void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // When saving fails, the dialog stays open and finished stays null, so the user can
            // correct the name.
            if(await Save())
            {
                await ClosePopup();

                finished = true;
            }
        }

        public async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            await ClosePopup();
            // The text is restored after the dialog has closed, so the reverted value is not shown
            // while it closes.
            switch (Mode)
            {
                case enMode.Tag:
                    _tagModel.Text = previousText;
                    break;
                case enMode.DokTyp:
                    _dokTypModel.Text = previousText;
                    break;
            }
            finished = false;
        }

        /// <summary>
        /// Any exception from closing the session, such as one caused by a session that was never
        /// set, is logged and swallowed. The method always returns true.
        /// </summary>
        private async Task<bool> ClosePopup()
        {
            try
            {
                dialogSession.Close(false);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException(nameof(ClosePopup), ex);
            }

            return true;
        }

        /// <summary>
        /// A blank name shows a notice, but the mode-specific save still runs and its result is
        /// what gets returned.
        /// </summary>
        private async Task<bool> Save()
        {
            bool saved = false;

            if(string.IsNullOrWhiteSpace(TextBox.Text))
            {
                await AlertHandler.ShowInfo("Die Bezeichnung darf nicht leer sein.");
                saved = false;
            }

            switch (Mode)
            {
                case enMode.Tag:
                    saved=await SaveTag();
                    break;
                case enMode.DokTyp:
                    saved=await SaveDokTyp();
                    break;
            }
            return saved;
        }

        private async Task<bool> SaveTag()
        {
            // The name is trimmed before saving, so the 40-character limit applies to the
            // untrimmed text.
            string tagName = TextBox.Text.Trim();

            if (EditMode == enEditMode.addNew)
            {
                // AddTag's return value decides the branch: 0 is treated as an error, a negative
                // number as an existing tag, and a positive one as success.
                int tagid = App.databaseManager.AddTag(tagName);
                if (tagid == 0)
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, "Beim Speichern des Schlagwortes ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.");
                    return false;
                }
                else if(tagid<0)
                {
                    AlertHandler.ShowInfo("Schlagwort bereits vorhanden.");
                    return false;
                }
                AppCenterManager.TrackEvent("Tag added");
                App.MainWindow.showSnackbar("Schlagwort erfolgreich gespeichert.");
            }
            else if (EditMode == enEditMode.edit)
            {
                // Rename uses the Id of the model passed in. On failure the database manager's
                // last error text is shown to the user.
                if (!App.databaseManager.UpdateTag(_tagModel.Id, tagName))
                {
                    string sError = App.databaseManager.GetLastError();
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, sError);
                    return false; 
                }
                AppCenterManager.TrackEvent("Tag edited");
                App.MainWindow.showSnackbar("Schlagwort erfolgreich geändert.");
            }
            return true;
        }

        private async Task<bool> SaveDokTyp()
        {
            string dokTypName = TextBox.Text.Trim();

            if (EditMode == enEditMode.addNew)
            {
                // A positive result is stored as the new model's Id, and the model's text and a
                // document count of "0" are filled in. Negative means the name already exists, and
                // 0 means failure.
                int iDokuTypCount = App.DocType.addDocType(dokTypName);
                if (iDokuTypCount > 0)
                {
                    _dokTypModel.Id = iDokuTypCount;
                    _dokTypModel.Text = dokTypName;
                    _dokTypModel.countDocs = "0";
                    AppCenterManager.TrackEvent("DokTyp added");
                }
                else if (iDokuTypCount < 0)
                {
                    AlertHandler.ShowInfo("Dokumententyp bereits vorhanden.");
                    return false; 
                }
                else
                {
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Database, "Es ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.");
                    return false;
                }
            }
            else if (EditMode == enEditMode.edit)
            {
                // Same pattern as renaming a tag: on failure, the database manager's last error is
                // shown and false is returned.
                if (!App.databaseManager.UpdateDokuType(_dokTypModel.Id, dokTypName))
                {
                    string sError = App.databaseManager.GetLastError();
                    await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, sError);
                    return false; 
                }
                AppCenterManager.TrackEvent("DokTyp edited");
            }
            return true;
        }
    }
}
