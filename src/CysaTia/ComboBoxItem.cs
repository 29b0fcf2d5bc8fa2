/*
 * Pairs a display text with an integer value for ComboBox entries and provides static helpers that
 * select an entry by exact value, select the nearest value, or read the selected value.
 * SelectValue skips entries that are not ComboBoxItem and logs them, while SelectValueBest and
 * SelectedValue cast directly and throw on such entries.
 */
using System;
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// Text und Value für Combobox
    /// Verwendung
    /// 
    ///   cb_EncodingPDFA.Items.Add(new CysaTia.ComboBoxItem() { Text = "Prozess", Value = (int)VellazaMBS.PDFAEncoding.eWithProcess });
    ///   cb_EncodingPDFA.DisplayMemberPath = "Text";
    /// </summary>
    public class ComboBoxItem
    {
        public string Text { get; set; }
        public int Value { get; set; }

        public static bool SelectValue(System.Windows.Controls.ComboBox cb, int Value)
        {
            // A null box or item list returns whatever Tracer.Error returns, so the error is
            // logged and passed back as the result.
            if (cb == null) { return LibFunctions.Tracer.Error("ComboboxItem SelectValue cb == null"); }
            if (cb.Items == null) { return LibFunctions.Tracer.Error("ComboboxItem SelectValue cb.Items == null"); }

            for (int i = 0; i < cb.Items.Count; i++)
            {
                ComboBoxItem item = cb.Items[i] as ComboBoxItem;
                if (item == null) { LibFunctions.Tracer.Error("ComboboxItem SelectValue item == null"); }
                else if (item.Value == Value)
                {
                    // The first matching entry wins; later duplicates of the same value are never
                    // selected.
                    cb.SelectedIndex = i;
                    return true; //gefunden
                }                
            }

            return false;
        }

        /// <summary>
        /// Wählt den Eintrag mit der besten Übereinstimmung
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static int SelectValueBest(ComboBox cb, int Value)
        {
            // 999999 is a starting distance that any real distance below it replaces. Example:
            // items 10, 20, 40 with a request of 27 give distances 17, 7, 13, so index 1 is chosen
            // and 20 is returned. Because the comparison is strict, a tie keeps the earlier item.
            int nBestAbstand = 999999;
            int nBestAbstandIndex = -1;
            for (int i = 0; i < cb.Items.Count; i++)
            {
                int nAbstand = Math.Abs(((ComboBoxItem)(cb.Items[i])).Value - Value);
                if (nAbstand == 0)
                {
                    cb.SelectedIndex = i;
                    return Value;
                }
                else if (nAbstand < nBestAbstand)
                {
                    nBestAbstand = nAbstand;
                    nBestAbstandIndex = i;
                }
            }

            //Es ist nur beste Übereinstimmung verfügbar
            cb.SelectedIndex = nBestAbstandIndex;
            // Only an empty list leaves the index at -1; the selection is then cleared and -1 is
            // returned.
            if(nBestAbstandIndex == -1) { LibFunctions.Tracer.Error("SelectValueBest nBestAbstandIndex == -1"); return -1; }

            return ((ComboBoxItem)(cb.Items[nBestAbstandIndex])).Value;
        }

        /// <summary>
        /// Liefert den aktuell ausgewählten Wert
        /// </summary>
        /// <param name="cb"></param>
        /// <returns></returns>
        public static int SelectedValue(ComboBox cb)
        {
            // -1 stands for no selection and cannot be told apart from an entry whose Value is -1.
            if (cb.SelectedItem == null)
                return -1;
            return ((ComboBoxItem)(cb.SelectedItem)).Value;
        }
    }
}
