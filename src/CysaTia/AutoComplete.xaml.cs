/*
 * A WPF search box that pairs a text box with a popup list of suggestions supplied by the host.
 * Typed text flows from the text box into Text, re-highlights the current items, toggles the clear
 * button and raises TextChanged, which the host can answer by calling FillData with new entries.
 * Arrow keys move the list selection, and Return or a click on the list copies the chosen item
 * into the box, hides the popup and raises ItemSelected without raising TextChanged. Hint, padding
 * and decoration visibility are forwarded to the inner text box whenever they change.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit.Core.Utilities;

namespace CysaTia
{
    public partial class AutoComplete  : UserControl
    {
        /// <summary>
        /// Registered without metadata, so changes reach the inner text box only through the
        /// OnPropertyChanged override below.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.Register(nameof(Hint), typeof(string), typeof(AutoComplete));
        public string Hint
        {
            get
            {
                return (string)GetValue(HintProperty);
            }
            set
            {
                SetValue(HintProperty, value);
            }
        }

        public static readonly DependencyProperty TextboxPaddingProperty = DependencyProperty.Register(nameof(TextboxPadding), typeof(Thickness), typeof(AutoComplete));
        public Thickness TextboxPadding
        {
            get
            {
                return (Thickness)GetValue(TextboxPaddingProperty);
            }
            set
            {
                SetValue(TextboxPaddingProperty, value);
            }
        }

        public static readonly DependencyProperty DecorationVisibilityProperty = DependencyProperty.Register(nameof(DecorationVisibility), typeof(Visibility), typeof(AutoComplete));
        public Visibility DecorationVisibility
        {
            get
            {
                return (Visibility)GetValue(DecorationVisibilityProperty);
            }
            set
            {
                SetValue(DecorationVisibilityProperty, value);
            }
        }

        /// <summary>
        /// Filled from the text box by tb_TextChanged; OnPropertyChanged does not forward changes
        /// to this property back to the text box.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(AutoComplete));
        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        #region Events

        public event EventHandler<AutoCompleteTextChangedEventArgs> TextChanged;
        public class AutoCompleteTextChangedEventArgs : EventArgs
        {
            public string Text { get; set; }
        }
        /// <summary>
        /// Sends the current value of Text, not a value captured when typing happened.
        /// </summary>
        public void OnTextChanged()
        {
            if (TextChanged != null)
                TextChanged(this, new AutoCompleteTextChangedEventArgs { Text = Text });
        }

        public event EventHandler<AutoCompleteItemSelectedEventArgs> ItemSelected;
        public class AutoCompleteItemSelectedEventArgs : EventArgs
        {
            public string Text { get; set; }
        }
        public void OnItemSelected()
        {
            if (ItemSelected != null)
                ItemSelected(this, new AutoCompleteItemSelectedEventArgs { Text = Text });
        }

        #endregion

        readonly object AutoFillLock = new object();
        /// <summary>
        /// Listed in pairs with and without a trailing space, and passed in this order to CutStart
        /// on the typed text before it becomes each new item's highlight text.
        /// </summary>
        private readonly string[] Kommandos = new string[]
        {
            "Bezeichnung:",
            "Bezeichnung: ",
            "Adresse:",
            "Adresse: ",
            "Schlagwort:",
            "Schlagwort: ",
            "Ort:",
            "Ort: ",
        };

        public AutoComplete()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hint goes through the MaterialDesign HintAssist and decoration through TextFieldAssist,
        /// since both are attached properties on the inner box rather than plain properties.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == HintProperty)
                HintAssist.SetHint(tb, Hint);

            else if (e.Property == TextboxPaddingProperty)
                tb.Padding = TextboxPadding;

            else if (e.Property == DecorationVisibilityProperty)
                TextFieldAssist.SetDecorationVisibility(tb, DecorationVisibility);
        }

        /// <summary>
        /// The list is checked on its own because it sits inside the popup rather than directly
        /// under this control.
        /// </summary>
        public void HideOnClickOutside()
        {
            if (!IsMouseOver && !Liste.IsMouseOver)
                HideList();
        }

        public void FillData(string[] data, bool showList = false)
        {
            // Serializes concurrent FillData calls; Clear does not take this lock.
            lock (AutoFillLock)
            {
                try
                {
                    Liste.Items.Clear();

                    foreach (string text_item in data)
                    {
                        string helper_text = "";
                        // Only entries starting with one of these digit prefixes get helper text;
                        // every entry, prefixed or not, loses its first two characters at the Add
                        // below.
                        if (text_item.StartsWith("0;") || text_item.StartsWith("1;") || text_item.StartsWith("2;") || text_item.StartsWith("3;"))
                        {
                            int pos = text_item.IndexOf(":");
                            if (pos > 0)
                            { 
                                // Takes everything from index 2 through the first colon inclusive:
                                // for "1;Ort:Berlin", pos is 5 and Substring(2, 4) gives "Ort:",
                                // while the item text becomes "Ort:Berlin".
                                helper_text = text_item.Substring(2, pos - 1);
                            }
                        }

                        string highlight_text = Text.TrimStart(Array.Empty<char>());
                        foreach (string kommando in Kommandos)
                        {
                            highlight_text = highlight_text.CutStart(kommando, true);
                        }

                        // An entry shorter than two characters throws here, and the outer catch
                        // logs it, leaving only the items added before it.
                        Liste.Items.Add(new AutoCompleteItem() { Text = text_item.Substring(2, text_item.Length - 2), HighlightText = highlight_text, HelperText = helper_text });
                    }

                    if (ScrollViewer == null)
                        ScrollViewer = VisualTreeHelperEx.FindDescendantByType<ScrollViewer>(Liste); // Never use FindDescendantByType<ScrollViewer>(this) here. This will ignore the ObjectTemplate of the ItemsControl. Use Liste instead

                    if (ScrollViewer == null)
                        LibFunctions.Tracer.Error($"AutoComplete FillData ScrollViewer == null");
                    else
                    {
                        // Fix for ScrollViewer always remembering the ScrollPosition. The time this takes depends on the number of entries
                        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                        {
                            // The callback runs after FillData has returned, so the outer try
                            // cannot catch its exceptions.
                            try
                            { 
                                ScrollViewer.ScrollToTop();
                            }
                            catch (Exception e)
                            {
                                LibFunctions.Tracer.LogException("AutoComplete ScrollViewer.ScrollToTop()", e);
                            }
                        }));
                    }

                    if (showList)
                        ShowList();
                }
                catch (Exception ex)
                {
                    LibFunctions.Tracer.LogException("AutoComplete FillData", ex);
                }
            }
        }

        public void Clear(bool hideList = false)
        {
            Liste.Items.Clear();
            if (hideList)
                HideList();
        }

        #region ListPopup

        public void ShowList()
        {
            ListPopup.IsOpen = true;
        }

        public void HideList()
        {
            ListPopup.IsOpen = false;
        }
        #endregion

        private void SetSelectedItem()
        {
            // Null when nothing is selected or the selection is not an AutoCompleteItem.
            string? selected_text = (Liste.SelectedItem as AutoCompleteItem)?.Text;

            if (selected_text != null)
            {
                // Fillbox füllen
                BlockTextChangedEvent = true;
                tb.Text = selected_text;
                BlockTextChangedEvent = false;

                HideList();
                // Runs after the assignment, so the event carries the selected item's text.
                OnItemSelected();
            }
            else
                LibFunctions.Tracer.Error($"AutoComplete SetSelectedItem selectedText == null");
        }

        #region Controls

        private void clearButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through tb_TextChanged, which collapses the clear button and raises TextChanged
            // as normal.
            tb.Text = "";
        }

        /// <summary>
        /// Uses the whole Text, without the command prefixes that FillData strips.
        /// </summary>
        private void HighlightItems()
        {
            foreach (var item in Liste.Items)
            {
                ((AutoCompleteItem)item).HighlightText = Text;
            }
        }
        private bool BlockTextChangedEvent = false;

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            Text = tb.Text;
            HighlightItems();

            if (Text.Length > 0)
                clearButton.Visibility = Visibility.Visible;
            else
                clearButton.Visibility = Visibility.Collapsed;

            if (!BlockTextChangedEvent)
                OnTextChanged();
        }

        private void tb_KeyUp(object sender, KeyEventArgs e)
        {
            // With no selection (index -1), Up does nothing while Down selects the first item;
            // with an empty list, Count - 1 is -1, so Down does nothing either.
            if (e.Key == Key.Up && Liste.SelectedIndex > 0)
                Liste.SelectedIndex--;
            if (e.Key == Key.Down && Liste.SelectedIndex < (Liste.Items.Count - 1))
                Liste.SelectedIndex++;
            // Return with nothing selected only logs an error.
            if (e.Key == Key.Return)
                SetSelectedItem();
        }

        private void Liste_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SetSelectedItem();
        }

        /// <summary>
        /// Cached by FillData on the first successful lookup and null until then.
        /// </summary>
        ScrollViewer? ScrollViewer;
        private void tb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Reopens the popup on a click only when there are suggestions and the text is not
            // blank.
            if (Liste.Items.Count > 0 && !string.IsNullOrWhiteSpace(Text))
            {
                ShowList();
            }
        }
        #endregion
    }

    /// <summary>
    /// A top-level type separate from the nested class of the same name; ItemSelected uses the
    /// nested one, which carries Text.
    /// </summary>
    internal class AutoCompleteItemSelectedEventArgs : EventArgs
    {
        public uint Value { get; set; }
    }
}
