using System.Windows.Controls;

namespace CysaTia
{
	/// <summary>
	/// Wraps a ComboBox holding CysaTia.ComboBoxItem entries, bound to them by Text and Value.
	/// </summary>
	public class VellazaComboBox
	{
		ComboBox cb = null;

        public VellazaComboBox(ComboBox comboBox)
		{
			cb = comboBox;
			cb.DisplayMemberPath = "Text";
			cb.SelectedValuePath = "Value";
		}

		public void AddValue(int id, string sText)
		{
			cb.Items.Add(new CysaTia.ComboBoxItem() { Text = sText, Value = id });
		}

		public int SelectedValueId()
		{
			// Throws if nothing is selected or the item is not a CysaTia.ComboBoxItem.
			return ((CysaTia.ComboBoxItem)cb.SelectedItem).Value;
		}

		public void SetText(string sText)
		{
			cb.Text = (sText);
        }

		/// <summary>
		/// Selects the first item with this Value; returns false and keeps the selection when none
		/// matches.
		/// </summary>
		public bool SetSelectValue(int Value)
		{
			for (int i = 0; i < cb.Items.Count; i++)
			{
				if (((CysaTia.ComboBoxItem)cb.Items[i]).Value == Value)
				{
					cb.SelectedIndex = i;
					return true; //gefunden
				}
			}

			return false;
		}
	}
}
