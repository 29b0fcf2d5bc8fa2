/*
 * Pairs a display text with an unsigned value for ListBox entries; static helpers select an entry
 * by value and read the selected value or text, giving 0 or "" when nothing is selected.
 */
using System.Windows.Controls;

namespace CysaTia
{
    /// <summary>
    /// Text und Value für Listbox
    /// Verwendung
    /// 
    ///   lb_DocTyp.Items.Add(new CysaTia.ListBoxItem() { Text = "PDF", Value = (uint)VellazaMBS.eSupportedFileType.eFT_PDF });
    ///   lb_DocTyp.DisplayMemberPath = "Text";
    /// </summary>
    public class ListBoxItem
	{
		public string Text { get; set; }
		public uint Value { get; set; }
		
		public static bool SelectValue(System.Windows.Controls.ListBox cb, uint Value)
		{
			for (int i = 0; i < cb.Items.Count; i++)
			{
				// The cast throws for entries that are not ListBoxItem; the first match wins.
				if (((CysaTia.ListBoxItem)cb.Items[i]).Value == Value)
				{
					cb.SelectedIndex = i;
					return true; //gefunden
				}
			}

			return false;
		}

        public static uint SelectedValue(ListBox cb)
        {
            // 0 means no selection and equals an entry whose Value is 0.
            if (cb.SelectedItem == null)
                return 0;
            return ((CysaTia.ListBoxItem)(cb.SelectedItem)).Value;
        }

        public static string SelectedText(ListBox cb)
        {
            if (cb.SelectedItem == null)
                return "";
            return ((CysaTia.ListBoxItem)(cb.SelectedItem)).Text;
        }
    }
}
