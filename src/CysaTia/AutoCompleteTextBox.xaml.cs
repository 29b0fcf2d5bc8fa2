/*
 * Provides a text box with a popup list that completes addresses, document types or entries from a
 * loaded suggestion list. tb_KeyUp refills the list through FillListe on every key that is not
 * used for navigation. Arrow keys, Return and Tab in OnKeyDown, or OnListSelect for mouse picks,
 * choose a row, store its key in _aktValue, raise OnItemSelected and close the list. A shared
 * create row with the key 9999999 lets the typed text become a new address or document type.
 * Leaving the field or tabbing away discards free text that has no matching pick, and a
 * lock-guarded asynchronous SetError shows validation marks on the inner TextBox.
 */
#region Imports

using Vellaza;
using LibFunctions;
using Patagames.Pdf.Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

#endregion

namespace CysaTia
{
    /// <summary>
    /// Interaktionslogik für AutoCompleteTextBox.xaml
    /// </summary>
    public partial class AutoCompleteTextBox : UserControl
    {
        #region Properties

        /// <summary>
        /// Falls back to App.DocType.DefaultID when nothing is picked (Value 0, which includes
        /// empty text) or when the create row was picked (key 9999999). Example: a picked type with
        /// key 5 yields 5, narrowed to ushort.
        /// </summary>
        public ushort SelectedDokTyp
        {
            get
            {
                if (Value != 0 && Value != ValueNeuanlage)
                    return ((ushort)Value);
                else
                    return ((ushort)App.DocType.DefaultID);
            }
        }

        /// <summary>
        /// Ist das Textfeld nur gefûüllt, aber kein Wert aus der Combo gewûÊhlt worden, dann 
        /// wird eine neue Adresse angelegt, wenn isNewAdress = true
        /// </summary>
        public bool IsNewAdress
        {
            // True for the create row's key 9999999 and for uint.MaxValue; an empty text box gives
            // Value 0 and therefore false.
            get
            {
                if (Value == uint.MaxValue || (Value == ValueNeuanlage))
                    return (true);
                else
                    return (false);
            }
        }

        #endregion

        #region Eventhandler

        /// <summary>
        /// Ein neuer Adresse/Dokumenttyp wurde ausgewûÊhlt
        /// </summary>
        public EventHandler OnItemSelected;

        /// <summary>
        /// Elementgewûählt ausfû¥hren
        /// </summary>
        public void ItemSelected(uint value)
        {
            // Nothing is raised without a subscriber; the argument carries the picked key, which
            // is 9999999 when the create row was chosen.
            if (OnItemSelected != null)
            {
                var param = new AutoCompleteItemSelectedEventArgs()
                {
                    Value = value,
                };
                OnItemSelected(this, param);
            }
        }

        #endregion

        #region enContentTyp

        public enum enContentTyp
        {
            Adresse = 0,
            DokuTyp = 1,
            BezSuggestion = 2
        }

        #endregion

        #region Tracer

        void TRACER(string sTrace)
        {
        }

        #endregion

        #region NotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion

        #region private Datenelemente

        private enContentTyp _contentTyp;
        /// <summary>
        /// When true, losing focus without a picked key marks the box invalid instead of only
        /// closing the list.
        /// </summary>
        public bool _EmptyNotValid;

        /// <summary>
        /// Neuanlage Key setzen  --> 9999999
        /// </summary>
        private uint ValueNeuanlage = 9999999;

        /// <summary>
        /// When true, dropped text replaces the current text instead of being appended after a
        /// space; choosing the DokuTyp content type turns it on.
        /// </summary>
        private bool _clearOnDrop;

        /// <summary>
        /// Set by showClearButton(false); tb_TextChanged then keeps the clear button hidden even
        /// when text is present.
        /// </summary>
        bool hideClearButton;

        /// <summary>
        /// Row count set by FillListe, counting the appended create row for document types;
        /// OnLostFocus and tb_PreviewDrop act specially when it is 0 or 1.
        /// </summary>
        private int _rowsInList;

        /// <summary>
        /// One-based position of the highlighted row; SelectAktRow selects index _aktRow - 1, so it
        /// has to move in step with Liste.SelectedIndex.
        /// </summary>
        private int _aktRow;

        /// <summary>
        /// Key of the picked row: 0 when nothing is picked, 9999999 for the create row. Read
        /// through Value, which reports 0 while the text is empty.
        /// </summary>
        private uint _aktValue;

        /// <summary>
        /// Decides whether arrow, Return and Tab keys act on the list in OnKeyDown; FillListe sets
        /// it whenever it shows rows.
        /// </summary>
        private bool IsListSelected;

        /// <summary>
        /// Single reused row for creating a new entry; ContentTyp and FillListe rewrite its label,
        /// and every assignment gives it the key 9999999.
        /// </summary>
        private ListBoxItem emptyItem;

        /// <summary>
        /// Set while a creation started from the create row is running, so picking that row again
        /// cannot start a second one; reset at the end of OnListSelect and when a document-type
        /// creation fails.
        /// </summary>
        private bool AnlageAktiv;

        #endregion

        #region public Datenelemente

        /// <summary>
        /// Gibt den AcceskKey an, oder null wenn nichts gewûÊhlt ist
        /// </summary>
        public uint Value
        {
            // Example: after a pick with key 42, emptying the text makes Value read 0 while
            // _aktValue still holds 42.
            get
            {
                //
                // Wenn das Textfeld nicht gefûÊllt ist, dann kann Value auch kein gû¥ltiger Wert sein
                // Es kann vorkommen, dass nach einem LostFocus die Liste immer noch einen Wert hat
                // weil das EventHandling (temv.weise) langsamer ist
                //
                if (string.IsNullOrEmpty(tb.Text))
                    return (0);
                else
                    return (_aktValue);
            }
        }

        public string Text
        {
            get { return (tb.Text); }
            set
            {
                tb.Text = value;

                // The empty check goes through the asynchronous SetError overload, so an error
                // mark appears only after App.AnimationDuration, while a clear applies as soon as
                // the lock is free.
                if (ValidateEmpty)
                {
                    if (string.IsNullOrWhiteSpace(tb.Text))
                    {
                        SetError(true, false);
                    }
                    else
                    {
                        SetError(false, false);
                    }
                }
            }
        }

        public bool _ValidateEmpty;

        /// <summary>
        /// Wird das UserControl als Pflichteingabe markiert
        /// </summary>
        public bool ValidateEmpty
        {
            set { _ValidateEmpty = value; }
            get { return (_ValidateEmpty); }
        }

        public enContentTyp ContentTyp
        {
            set
            {
                _contentTyp = value;
                // Only DokuTyp turns drop replacement on; BezSuggestion starts loading the
                // suggestion list in the background without waiting for it.
                switch (_contentTyp)
                {
                    case enContentTyp.DokuTyp:
                        {
                            emptyItem.Text = "Dokumententyp anlegen";
                            emptyItem.Value = ValueNeuanlage;
                            _clearOnDrop = true;
                            break;
                        }
                    case enContentTyp.Adresse:
                        {
                            emptyItem.Text = "Adresse anlegen";
                            emptyItem.Value = ValueNeuanlage;
                            break;
                        }
                    case enContentTyp.BezSuggestion:
                        {
                            emptyItem.Text = "";
                            emptyItem.Value = ValueNeuanlage;
                            UpdateBezSuggestions();
                            break;
                        }
                }
            }
        }

        public bool EmptyNotValid
        {
            set { _EmptyNotValid = value; }
        }

        public bool ClearOnDrop
        {
            set { _clearOnDrop = value; }
        }

        /// <summary>
        /// Also makes the inner TextBox read-only; FillListe returns early when Focusable is false,
        /// so no list opens either.
        /// </summary>
        public void SetFocusable(bool focusable)
        {
            this.Focusable = focusable;
            if (tb != null)
                tb.IsReadOnly = !focusable;
        }

        #endregion

        #region BezSuggestions

        private List<string> BezSuggestions;

        /// <summary>
        /// async void, so callers cannot wait for it; BezSuggestions stays unchanged until the load
        /// finishes, and a failed load is only logged.
        /// </summary>
        public async void UpdateBezSuggestions()
        {
            try
            {
                BezSuggestions = await SuggestionsHelper.GetBezSuggestionsAsync();
            }
            catch (Exception ex)
            {
                Tracer.LogException("AutoCompleteTextBox UpdateBezSuggestions async", ex);
            }
        }

        #endregion

        #region ErrorHandling

        /// <summary>
        /// Lets only one SetError(bool, bool) call run at a time, so a delayed error mark and a
        /// later clear cannot interleave.
        /// </summary>
        private SemaphoreSlim ErrorLock = new SemaphoreSlim(1);

        /// <summary>
        /// Synchronous variant used by focus, visibility and list handlers; it marks the Text
        /// binding invalid with a document-type message only when tb has a Text binding, and leaves
        /// ButtonsPanel where it is.
        /// </summary>
        void SetError(bool hasError)
        {
            if (tb == null)
                return;
            BindingExpression be = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
            BindingExpressionBase beb = BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty);
            if (hasError)
            {
                ValidationError error = null;
                if (be != null)
                {
                    error = new ValidationError(new NotEmptyValidationRule(), be);
                }
                if (error != null)
                {
                    error.ErrorContent = "Ungültiger Dokumententyp";
                    if (beb != null)
                    {
                        Validation.MarkInvalid(beb, error);
                    }
                }

            }
            else
            {
                Validation.ClearInvalid(be);
            }
        }

        #endregion

        #region SetValue

        public enum SetFocusMode
        {
            FocusNotSet,
            FocusSet,
            FocusSetNext
        }

        /// <summary>
        /// Wert setzen 
        /// </summary>
        public void SetValue(uint nValue, string sValue, SetFocusMode FocusMode = SetFocusMode.FocusSet)
        {
            // The pending rows are dropped, so a later LostFocus or Tab check sees an empty list
            // and keeps this key as long as it is not 0.
            _aktValue = nValue;
            tb.Text = sValue;
            Liste.Items.Clear();

            if (FocusMode != SetFocusMode.FocusNotSet)
            {
                // Keyboard focus goes to tb while the logical focus of its focus scope is reset to
                // null; tb is then the element FocusSetNext moves away from.
                System.Windows.Input.Keyboard.Focus(tb);
                System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(tb), null);
            }

            CloseList();

            // Moves on from whatever holds keyboard focus, normally tb after the step above.
            if (FocusMode == SetFocusMode.FocusSetNext)
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);

                UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                if (keyboardFocus != null)
                {
                    // An Element
                    keyboardFocus.MoveFocus(tRequest);
                    // A Text-box or Button Also have focus 
                }
            }
        }

        #endregion

        #region Konstruktor, Destruktor

        /// <summary>
        /// Constructor
        /// </summary>
        public AutoCompleteTextBox()
        {
            InitializeComponent();

            hideClearButton = false;
            this._contentTyp = enContentTyp.Adresse;
            _clearOnDrop = false;

            // PreviewKeyDown on the whole control lets the list keys be handled before the inner
            // TextBox processes them.
            this.PreviewKeyDown += OnKeyDown;
            tb.LostFocus += LostFocus;
            tb.GotFocus += GotFocus;
            // Rows show their Text member and report their Value member as the selected value.
            Liste.DisplayMemberPath = "Text";
            Liste.SelectedValuePath = "Value";

            // Starts in address mode, matching the default _contentTyp; setting ContentTyp later
            // rewrites this row.
            emptyItem = new ListBoxItem()
            {
                Text = "Adresse anlegen",
                Value = ValueNeuanlage
            };

            this.DataContext = this;
            // Hiding the control closes the popup and clears any error mark, so neither is left
            // over when it is shown again.
            this.IsVisibleChanged += (a, b) =>
            {
                if (!this.IsVisible)
                {
                    CloseList();
                    SetError(false);
                }
            };
        }

        #endregion

        #region AdresseRecord

        private void SelectAktRow(bool selectAndClose = false)
        {
            // Converts the one-based _aktRow to a list index, then copies the selected row's text
            // into the box.
            Liste.SelectedIndex = _aktRow - 1;
            tb.Text = ListBoxItem.SelectedText(Liste);
            if (selectAndClose)
            {
                // The event receives the row's own key; callers set _aktValue before calling.
                // Clearing the rows afterwards lets later LostFocus and Tab checks keep the key.
                ItemSelected((Liste.SelectedItem as ListBoxItem).Value);

                if (_contentTyp == enContentTyp.BezSuggestion)
                    AppCenterManager.TrackEvent("BezSuggestions", "item selected");

                Liste.Items.Clear();
            }
        }

        /// <summary>
        /// Applies a row picked with the mouse or, when OnKeyDown calls it with null, the selected
        /// create row. For the create row it creates a new address or document type from the typed
        /// text instead of copying the row's label into the box.
        /// </summary>
        private async void OnListSelect(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string text = "";

                // The clicked element's data context identifies the row directly, which can differ
                // from the list's current selection.
                if (e?.OriginalSource is FrameworkElement src &&
                    src.DataContext is ListBoxItem item)
                {
                    _aktValue = item.Value;
                    text = item.Text;
                }

                // Falls back to the list selection when no row was under the click, as in keyboard
                // calls, or the row has no text.
                if (string.IsNullOrEmpty(text))
                {
                    _aktValue = ListBoxItem.SelectedValue(Liste);
                    text = ListBoxItem.SelectedText(Liste);
                }

                ItemSelected(_aktValue);

                // Example: typing "Rech" with no matching type lists only the create row; picking
                // it keeps "Rech" in the box and stores it as a new document type, while _aktValue
                // stays 9999999.
                if (_aktValue == ValueNeuanlage && !AnlageAktiv)
                {
                    AnlageAktiv = true;
                    switch (_contentTyp)
                    {
                        case enContentTyp.Adresse:
                            {
                                // The new address gets the typed text as Name1 and is handed to
                                // the address page; the info line is cleared.
                                AdressInfo recAdresse = new AdressInfo
                                {
                                    Name1 = tb.Text,
                                    IsEmpty = false
                                };
                                App.AddressPage.AddAddress(recAdresse);
                                ClearInfoText();
                                break;
                            }
                        case enContentTyp.DokuTyp:
                            {
                                // On failure the flag is reset and the method returns early,
                                // leaving the list open and the text unchanged.
                                if (!await App.DokTypePage.AddDokTypNoDialog(tb.Text))
                                {
                                    AnlageAktiv = false;
                                    return;
                                }
                                App.MainWindow.showSnackbar("Dokumententyp erfolgreich gespeichert.", "OK");
                                break;
                            }
                        default:
                            {
                                // For BezSuggestion the create key only leads to the synchronous
                                // error mark.
                                SetError(true);
                                break;
                            }
                    }
                }
                else
                {
                    // Ordinary picks copy the row's text into the box.
                    tb.Text = text;
                }

                CloseList();

                Liste.Items.Clear();

                // Only mouse picks without a creation move focus on from here. Keyboard callers
                // pass null. Suggestion picks move focus on once, below.
                if (e != null && !AnlageAktiv && _contentTyp != enContentTyp.BezSuggestion)
                {
                    FocusNext();
                }

                // After an address is created, keyboard focus returns to tb instead of moving on,
                // and the logical focus of its scope is reset.
                if (AnlageAktiv && _contentTyp == enContentTyp.Adresse)
                {
                    System.Windows.Input.Keyboard.Focus(tb);
                    System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(tb), null);
                }

                AnlageAktiv = false;

                if (_contentTyp == enContentTyp.BezSuggestion)
                {
                    FocusNext();
                    AppCenterManager.TrackEvent("BezSuggestions", "item selected");
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("AutoCompleteTextBox OnListSelect", ex);
            }
        }

        private void GotFocus(object sender, EventArgs e)
        {
            if (tb == null)
                return;

            // Selecting all text is queued on the dispatcher so it runs after the current focus
            // event has been handled.
            tb.Dispatcher.BeginInvoke((Action) delegate
  {
                    if (tb != null)
                        tb.SelectAll();
                },null);

            // Entering the field removes any error mark at once.
            SetError(false);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
    {
            base.OnLostFocus(e);

            // With exactly one row, that row is selected first so the check below compares against
            // it. Example: one match with key 42 keeps the text when _aktValue is 42 and clears it
            // when _aktValue is 0.
            if (_rowsInList == 1)
            {
                Liste.SelectedIndex = 0;
            }

            // Free text without a matching pick is discarded. It is cleared when the key differs
            // from the list selection, and always when no key is set. For Adresse, Clear also
            // empties the address details. Suggestions carry no key, so their text is kept.
            if (_contentTyp != enContentTyp.BezSuggestion && ((Liste.Items.Count > 0 && _aktValue != ListBoxItem.SelectedValue(Liste)) || _aktValue == 0))
            {
                // Clear(false) leaves the info line as it is.
                Clear(false);
            }

            SetError(false);
            CloseList();
        }

        private void LostFocus(object sender, EventArgs e)
        {
            // A required field without a key is marked invalid and the list closed, leaving the
            // typed text in place.
            if (_EmptyNotValid)
            {
                if (_aktValue == 0)
                {
                    // Wenn eine gû¥ltige Eingabe notwendig ist

                    SetError(true);
                    CloseList();
                    return;
                }
            }
            if (Liste.Items.Count > 0)
            {
                // While the create row is still listed, the typed text is emptied; _aktValue is
                // not touched, but Value then reads 0.
                if (Liste.Items.Contains(emptyItem))
                {
                    // "Anlegen" ist der aktuelle Eintrag es soll aber eine existierende Adresse sein

                    CloseList();
                    tb.Text = "";
                    return;
                }
            }
            CloseList();
        }

        #endregion

        #region OnKeyDown

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key;

            // Keys act on the list only while it holds rows; otherwise only the Tab check at the
            // end applies.
            if (Liste.Items.Count > 0)
            {
                if (IsListSelected)
                {

                    switch (key)
                    {
                        case Key.Down:
                            {
                                // The bounds keep the selection inside the list, and _aktRow moves
                                // with it so SelectAktRow picks the same row.
                                if (Liste.SelectedIndex < Liste.Items.Count - 1)
                                {
                                    Liste.SelectedIndex++;
                                    _aktRow++;
                                }
                                break;
                            }
                        case Key.Up:
                            {
                                if (Liste.SelectedIndex > 0)
                                {
                                    Liste.SelectedIndex--;
                                    _aktRow--;
                                }
                                break;
                            }
                        case Key.Return:
                            {
                                // The create row goes to OnListSelect with null arguments, which
                                // skips its mouse-only focus move; marking the key handled stops
                                // the TextBox from processing it as well.
                                if (Liste.SelectedItem == emptyItem)
                                {
                                    OnListSelect(null, null);

                                    e.Handled = true;
                                    break;
                                }

                                // The key is taken first; SelectAktRow then copies the text,
                                // raises OnItemSelected and clears the rows before focus moves on.
                                _aktValue = ListBoxItem.SelectedValue(Liste);
                                SelectAktRow(true);

                                CloseList();
                                FocusNext();
                                e.Handled = true;
                                break;
                            }
                        case Key.Tab:
                            {
                                // Suggestions ignore Tab here, so the typed text stays and focus
                                // moves as usual.
                                if (_contentTyp == enContentTyp.BezSuggestion)
                                    break;

                                // Picking the create row with Tab marks the key handled, so focus
                                // does not tab on.
                                if (Liste.SelectedItem == emptyItem)
                                {
                                    OnListSelect(null, null);

                                    e.Handled = true;
                                    break;
                                }

                                _aktValue = ListBoxItem.SelectedValue(Liste);
                                SelectAktRow(true);

                                // Tab is not marked handled, so it still moves focus after the
                                // pick.
                                CloseList();

                                break;
                            }
                    }

                }
                else if (IsListSelected = (e.Key == Key.Down || e.Key == Key.Up))
                {
                    // Reached only while the list is not yet engaged: the first Up or Down,
                    // whichever is pressed, engages it and highlights the first row without
                    // picking it.
                    _aktRow = 1;
                    SelectAktRow(false);
                }
            }

            // Runs after any pick above; a pick has cleared the rows and set a key, so only free
            // text without a pick is discarded. Example: text typed with rows listed and _aktValue
            // 0 is cleared before focus leaves.
            if (e.Key == Key.Tab && _contentTyp != enContentTyp.BezSuggestion)
            {
                if ((Liste.Items.Count > 0 && _aktValue != ListBoxItem.SelectedValue(Liste)) || _aktValue == 0)
                {
                    Clear(false);
                }
            }
        }

        #endregion

        #region Fokus und Liste

        private void FocusNext()
        {
            // Starts from whatever element holds keyboard focus, which is tb after picks made in
            // the box.
            TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);

            if (Keyboard.FocusedElement is UIElement keyboardFocus)
            {
                // An Element
                keyboardFocus.MoveFocus(tRequest);
                // A Text-box or Button Also have focus 
            }
        }

        private void CloseList()
        {
            ListPopup.IsOpen = false;
        }

        #endregion

        #region Clear

        /// <summary>
        /// Sowohl die Anzeige im Textfeld als auch die Werte werden gelûÑscht
        /// </summary>
        public void Clear(bool clearInfoText = false)
        {
            // Resets key and text and closes the popup, leaving the rows in the list; in address
            // mode the address page's details are cleared too.
            _aktValue = 0;
            tb.Text = "";
            ListPopup.IsOpen = false;
            if (clearInfoText)
            {
                ClearInfoText();
            }
            if (_contentTyp == enContentTyp.Adresse)
            {
                App.AddressPage?.adressDetails?.clear(true);
            }
        }

        #endregion

        #region ClearButton

        private void clearButton_Click(object sender, RoutedEventArgs e)
        {
            Clear();
        }

        /// <summary>
        /// blendet den Clear Button ein/aus
        /// </summary>
        public void showClearButton(bool show)
        {
            // The button appears only when text is present; the right padding of 15 keeps text
            // clear of it. Hiding sets hideClearButton so that typing does not bring the button
            // back.
            if (show)
            {
                if (!string.IsNullOrWhiteSpace(tb.Text))
                {
                    clearButton.Visibility = Visibility.Visible;
                }
                hideClearButton = false;
                tb.Padding = new Thickness(0, 0, 15, 0);
            }
            else
            {
                clearButton.Visibility = Visibility.Hidden;
                hideClearButton = true;
                tb.Padding = new Thickness(0);
            }
        }

        #endregion

        #region Textbox

        private void tb_PreviewDrop(object sender, DragEventArgs e)
        {
            // Only the Text format of the dropped data is used.
            Object drop = e.Data.GetData(DataFormats.Text);

            var tb = sender as TextBox;

            if (tb != null)
            {
                // Example: with "Haus" in the box and _clearOnDrop off, dropping "Bau" searches
                // for "Haus Bau"; with it on, only "Bau" is searched.
                if (!string.IsNullOrEmpty(tb.Text) && !_clearOnDrop)
                    tb.Text += " ";
                else
                    tb.Text = "";
                FillListe(tb.Text + drop);
                // Focus and caret placement are queued so they run after the drop has been
                // handled; the caret goes to the end of the text.
                this.Dispatcher.BeginInvoke((Action)delegate
                {
                    if (tb != null)
                    {
                        tb.Focus();
                        System.Windows.Input.Keyboard.Focus(tb);
                        tb.CaretIndex = tb.Text.Length;

                    }
                },null);



            }
            else
            {
                FillListe(drop.ToString());
            }

            // No matching rows (though the create row may be listed): the dropped text is appended
            // by hand and the drop is marked handled, giving "Haus Bau" in the example above.
            if (_rowsInList == 0)
            {
                tb.Text += drop;
                SetError(false);

                e.Handled = true;

                return;
            }

            // A single match is taken at once: its text replaces the box content and its key
            // becomes _aktValue, without raising OnItemSelected.
            if (_rowsInList == 1)
            {
                _aktRow = 1;
                SelectAktRow(false);
                _aktValue = ListBoxItem.SelectedValue(Liste);
                CloseList();
                e.Handled = true;
            }
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The clear button follows the text unless showClearButton(false) was called.
            if (tb.Text.Length > 0 && !hideClearButton)
            {
                clearButton.Visibility = Visibility.Visible;
            }
            else
            {
                clearButton.Visibility = Visibility.Hidden;
            }

            // Same delayed empty check as in the Text setter.
            if (ValidateEmpty)
            {
                if (Text.Length == 0)
                {
                    SetError(true, false);
                }
                else
                {
                    SetError(false, false);
                }
            }
        }

        #endregion

        #region Listbox

        private void tb_KeyUp(object sender, KeyEventArgs e)
        {
            // These keys are handled in OnKeyDown; refilling on them would reset the highlighted
            // row to the first one.
            if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Return || e.Key == Key.Tab)
            {
                return;
            }
            FillListe(tb.Text);
        }

        #region Bezeichnungsvorschlaege

        private List<string> MatchBezSuggestions(string text)
        {
            var result = new List<string>();

            try
            {
                // Case-insensitive substring match on the trimmed text. Example: " ord " matches
                // "Ordner" and "Word".
                if (BezSuggestions.Count > 0 && !string.IsNullOrWhiteSpace(text))
                {
                    result.AddRange(BezSuggestions.Where(x => x.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)));
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("AutoCompleteTextBox MatchBezSuggestions", ex);
            }

            return result;
        }

        #endregion

        private void FillListe(string sText)
        {
            // A box that cannot take focus never shows a list.
            if (!this.Focusable)
                return;

            sText = sText.Trim();

            // Old rows are dropped before every search, so an empty search leaves an empty, closed
            // list.
            Liste.Items.Clear();

            if (sText.Length == 0)
            {
                ListPopup.IsOpen = false;
                return;
            }

            if (_contentTyp == enContentTyp.BezSuggestion)
            {
                var bezSuggestions = MatchBezSuggestions(sText);
                // Suggestion rows are created without a key, which is why OnLostFocus and Tab keep
                // suggestion text.
                _rowsInList = bezSuggestions.Count;

                if (_rowsInList == 0)
                {
                    ListPopup.IsOpen = false;
                    return;
                }

                foreach (string bezSuggestion in bezSuggestions)
                    Liste.Items.Add(new ListBoxItem() { Text = bezSuggestion });
                ListPopup.IsOpen = true;
                Liste.IsHitTestVisible = true;
                Liste.SelectedIndex = 0;
                _aktRow = 1;
                IsListSelected = true;
                return;
            }


            // AdressAutofill returns the match count; the rows are then read one at a time through
            // AdressFetchNextAutoFill, so this count decides how many are fetched.
            if (_contentTyp == enContentTyp.Adresse)
                _rowsInList = App.databaseManager.AdressAutofill(sText);

            List<DokTypModel> DokTypeList = null;
            if (_contentTyp == enContentTyp.DokuTyp)
            {
                DokTypeList = App.DocType.getDokTypList(sText);
                _rowsInList = DokTypeList.Count;
            }

            // The popup opens for addresses and document types even without matches, since the
            // create row is shown then.
            ListPopup.IsOpen = true;
            Liste.IsHitTestVisible = true;

            if (_rowsInList == 0)
            {
                // erste Zeile ist Eintrag "Adresse anlegen"
                if (_contentTyp == enContentTyp.DokuTyp)
                {
                    // Only document types put the search text into the create row's label.
                    // _rowsInList stays 0 although one row is listed, so the drop handler still
                    // treats this as no match.
                    emptyItem.Text = "\"" + sText + "\" neu anlegen";
                }

                Liste.Items.Add(emptyItem);
                Liste.SelectedIndex = 0;
                _aktRow = 1;

                IsListSelected = true;
                return;
            }

            if (_contentTyp == enContentTyp.Adresse)
            {
                for (int i = 0; i < _rowsInList; i++)
                {
                    // Example: Name "Alpha" with Ort "Nord" is listed as "Alpha, Nord"; an empty
                    // Ort leaves just the name. The row's key is the address AccessKey.
                    AdressInfoAutoFill info = App.databaseManager.AdressFetchNextAutoFill();
                    string text = info.Name;
                    if (!string.IsNullOrEmpty(info.Ort))
                    {
                        text += ", " + info.Ort;
                    }
                    Liste.Items.Add(new ListBoxItem() { Text = text, Value = info.AccessKey });
                }

                Liste.SelectedIndex = 0;
                _aktRow = 1;
                IsListSelected = true;

                return;
            }

            if (_contentTyp == enContentTyp.DokuTyp)
            {
                foreach (var item in DokTypeList)
                {
                    // Document type ids become uint keys.
                    Liste.Items.Add(new ListBoxItem() { Text = item.Text, Value = (uint)item.Id });
                }

                // Wurde keine passende Liste gefunden wird ein Eintrag angeboten, sein eigenen Typ anzulegen
                if (App.DocType.getDocTypeIndex(sText) == -1)
                {
                    emptyItem.Text = "\"" + sText + "\" neu anlegen";
                    Liste.Items.Add(emptyItem);
                    // The create row is appended only when getDocTypeIndex returns -1 for the
                    // search text. Counting it means one match plus the create row gives 2, so
                    // that match is not taken on focus loss or drop.
                    _rowsInList++;
                }

                Liste.SelectedIndex = 0;
                _aktRow = 1;

                IsListSelected = true;
                return;
            }
        }

        #endregion

        #region PinnedButton
        private bool _bPinned = false;
        public bool IsPinned
        {
            get
            {
                return _bPinned;
            }
            set
            {
                // The setter refreshes the icon; pinButton_Click toggles the field directly and
                // refreshes it as well.
                _bPinned = value;
                SetPinnedIcon();
            }
        }

        public void EnablePinMode(bool enable)
        {
            if (enable)
            {
                pinButton.Visibility = Visibility.Visible;
                // The right padding of 48 makes room for the pin button; disabling hides the
                // button but leaves the padding as it was.
                tb.Padding = new Thickness(0, 0, 48, 0);
            }
            else
            {
                pinButton.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region InfoText

        public void SetInfoText(string text)
        {
            this.Infolabel.Content = text;
            InfoStack.Visibility = Visibility.Visible;
        }

        public void ClearInfoText()
        {
            this.Infolabel.Content = "";
            // Hidden rather than Collapsed keeps the info line's layout space.
            InfoStack.Visibility = Visibility.Hidden;
        }

        #endregion

        #region Events

        private void SetPinnedIcon()
        {
            // Expects the pin button's content to be a PackIcon: a filled pin in the accent colour
            // when pinned, a grey outline otherwise.
            var icon = pinButton.Content as MaterialDesignThemes.Wpf.PackIcon;
            if (_bPinned)
            {
                icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pin;
                icon.Foreground = UIStyles.AccentColor;
            }
            else
            {
                icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.PinOutline;
                icon.Foreground = Brushes.Gray;
            }
        }

        private void pinButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            _bPinned = !_bPinned;
            SetPinnedIcon();
        }

        private async void SetError(bool hasError, bool validateBetrag)
        {
            try
            {
                // Each call waits until the previous one, including its delay, has finished.
                await ErrorLock.WaitAsync();

                // Only error marks wait App.AnimationDuration before appearing; a clear queued
                // behind a pending mark is applied after it.
                if (hasError)
                    await Task.Delay(App.AnimationDuration);

                if (tb == null)
                    return;
                BindingExpression be = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
                BindingExpressionBase beb = BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty);
                if (hasError)
                {
                    ValidationError error = null;
                    if (be != null)
                    {
                        error = new ValidationError(new ExceptionValidationRule(), be);
                    }
                    if (error != null)
                    {
                        // Every call in this class passes false, giving the not-empty message.
                        if (validateBetrag)
                        {
                            error.ErrorContent = "Kein gültiger Betrag.";
                        }
                        else
                        {
                            error.ErrorContent = "Darf nicht leer sein.";
                        }
                        if (beb != null)
                        {
                            Validation.MarkInvalid(beb, error);
                        }
                    }

                    // ButtonsPanel is centred while an error is shown and moved back to the bottom
                    // when it is cleared.
                    ButtonsPanel.VerticalAlignment = VerticalAlignment.Center;
                }
                else
                {
                    Validation.ClearInvalid(be);
                    ButtonsPanel.VerticalAlignment = VerticalAlignment.Bottom;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("AutocompleteTextBox SetError", ex);
            }
            finally
            {
                // Released on every path, including the early return when tb is missing.
                ErrorLock?.Release();
            }
        }

        private void InfoStack_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the info line moves focus to the control.
            this.Focus();
        }

        #endregion
    }
}
