/*
 * A user control for picking tags. Typing in a text box shows a dropdown of known tags whose text
 * starts with the input, and the chosen tags are shown as chips in a wrap panel. On each text
 * change, the shared tag list on App.TagsPage is loaded if it is empty, and then the dropdown is
 * rebuilt. When no tag matches the input exactly, a last entry carrying ValueNeuanlage offers to
 * create it. Return, Tab or a click passes the selected entry to TagEntered, which stores new tags
 * through App.databaseManager and then appends a chip unless one with the same text exists.
 * GetTags and AddMultipleTags read and write the chips as a semicolon-joined string.
 */
using Vellaza;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
	public partial class AutoCompleteTagsBox : UserControl
	{
		public delegate void TagsBoxEventHandler();
		public event TagsBoxEventHandler OnSelectTags;

		/// <summary>
		/// Raises OnSelectTags if anyone subscribed; UserControl_GotFocus calls it each time the
		/// control gains focus.
		/// </summary>
		public void SelectTags()
		{
			if (OnSelectTags != null)
				OnSelectTags();
		}

		public AutoCompleteTagsBox()
		{
			InitializeComponent();
			// The dropdown shows each item's Text and uses its Value as the selected value,
			// matching the properties FillTagsInList sets.
			Liste.DisplayMemberPath = "Text";
			Liste.SelectedValuePath = "Value";
			clearableTextBox.tb.TextChanged += tb_TextChanged;
		}

		/// <summary>
		/// A non-focusable control also switches to floating mode, and a focusable one to normal
		/// mode.
		/// </summary>
		public void SetFocusable(bool focusable)
		{
			this.Focusable = focusable;
			clearableTextBox.SetFocusable(focusable);
			SetFloatingMode(!focusable);
		}
		/// <summary>
		/// Marker value for the create-new entry; TagEntered compares an item's Value against it to
		/// decide whether to create the tag in the database.
		/// </summary>
		readonly uint ValueNeuanlage = 9999999;

		public void EnableWrapAnimation()
		{
			if (TagsWrapPanel == null)
				return;

			this.TagsWrapPanel.bAnimate = true;
		}

		private async void tb_TextChanged(object sender, TextChangedEventArgs e)
		{
			string searchValue = clearableTextBox.Text.Trim();

			// Blank input skips loading, and FillTagsInList then clears and hides the dropdown.
			if (string.IsNullOrWhiteSpace(searchValue) == false)
			{
				await InitTags();
			}

			FillTagsInList(searchValue);
		}

		private async Task<bool> InitTags()
		{
			App.TagsPage.Initialize();

			// Tags are loaded only while the shared list is empty, so later keystrokes reuse the
			// cached tags.
			if (App.TagsPage.listTags.Count == 0)
				await App.TagsPage.LoadTags();

			return true;
		}

		/// <summary>
		/// Example: with tags "Rechnung" and "Rente" and input "re", both are listed by prefix, and
		/// neither matches exactly, so a create-new entry for "re" is added. With input "rente",
		/// only "Rente" is listed and no create entry is added, because the comparison ignores
		/// case.
		/// </summary>
		private void FillTagsInList(string search)
		{
			Liste.Items.Clear();
			if (string.IsNullOrWhiteSpace(search))
			{
				CloseList();
				return;
			}
			bool bFoundIdentic = false;
			foreach (TagModel value in App.TagsPage.listTags)
			{
				if (value.Text.Equals(search, StringComparison.OrdinalIgnoreCase))
				{
					bFoundIdentic = true;
				}
				if (value.Text.StartsWith(search, StringComparison.OrdinalIgnoreCase))
				{
					ListBoxItem item = new ListBoxItem
					{
						Text = value.Text,
						Value = (uint)value.Id
					};
					Liste.Items.Add(item);
				}
			}
			if (!bFoundIdentic)
			{
				ListBoxItem item = new ListBoxItem
				{
					Text = "\"" + search + "\" neu anlegen",
					Value = ValueNeuanlage
				};
				Liste.Items.Add(item);
			}
			// The list always holds at least one item here: either the exact match, which also
			// passes the prefix test, or the create-new entry. Preselecting it lets Return or Tab
			// accept it without the arrow keys.
			Liste.SelectedIndex = 0;
			_border.Visibility = Visibility.Visible;
		}

		private async void OnListSelect(object sender, MouseButtonEventArgs e)
		{
			System.Windows.Controls.ListBoxItem item = sender as System.Windows.Controls.ListBoxItem;
			if (item == null)
			{
				LibFunctions.Tracer.Error("AutoCompleteTagsBox OnListSelect item == null");
			}
			else
			{
				ListBoxItem dItem = item.DataContext as ListBoxItem;

				if (dItem == null)
				{
					LibFunctions.Tracer.Error("AutoCompleteTagsBox OnListSelect dItem == null");
				}
				else
				{
					await this.TagEntered(dItem);
				}
			}
			// The input is cleared even when the clicked item could not be resolved.
			ClearInput();
		}

		/// <summary>
		/// Chips added here are always deletable. The default inserts at the front, and bAppend
		/// adds at the end.
		/// </summary>
		public void AddTag(string tag, bool bAppend = false)
		{
			if (string.IsNullOrWhiteSpace(tag))
				return;

			Chip tagAnzeigen = new Chip()
			{
				Content = tag,
				IsDeletable = true,
				Focusable = false,
				Margin = new Thickness(5),
			};
			tagAnzeigen.DeleteClick += (a, b) => TagsWrapPanel.Children.Remove(tagAnzeigen);

			if (bAppend == true)
				TagsWrapPanel.Children.Add(tagAnzeigen);
			else
				TagsWrapPanel.Children.Insert(0, tagAnzeigen);
		}

		/// <summary>
		/// Replaces all chips. Example: " a; ;b " yields chips "a" and "b", and the blank piece is
		/// dropped.
		/// </summary>
		public void AddMultipleTags(string Tags, bool deletable = false, bool pinnedTags = false)
		{
			TagsWrapPanel.Children.Clear();

			if (string.IsNullOrWhiteSpace(Tags))
				return;

			string[] arrTags = Tags.Split(new char[] { ';' });

			foreach (string smallerTag in arrTags)
			{
				string tag = smallerTag.Trim();
				if (string.IsNullOrWhiteSpace(tag) == false)
				{
					Chip t = new Chip()
					{
						Content = tag,
						IsDeletable = deletable,
						Focusable = false,
						Margin = new Thickness(5),
					};

					TagsWrapPanel.Children.Add(t);

					if (deletable)
						t.DeleteClick += (a, b) => TagsWrapPanel.Children.Remove(t);
				}
			}
		}

		/// <summary>
		/// In floating mode, a single space is put in the text box and the panel is pulled up by 24
		/// so the chips overlay it. Normal mode empties the text and places the panel 4 below.
		/// </summary>
		public void SetFloatingMode(bool enable)
		{
			if (enable == false)
			{
				clearableTextBox.Text = "";
				TagsWrapPanel.Margin = new Thickness(0, 4, 0, 0);
				TagsPanelBorder.Visibility = Visibility.Hidden;
			}
			else
			{
				clearableTextBox.Text = " ";

				clearableTextBox.tb.BorderThickness = new Thickness(0);
				TagsWrapPanel.Margin = new Thickness(0, -24, 0, 0);

				TagsPanelBorder.Visibility = Visibility.Visible;
			}
		}

		public void SetTagsDeleteMode(Indexinfos.enIndexMode Mode)
		{
			for (int i = 0; i < this.TagsWrapPanel.Children.Count; i++)
			{
				Chip tagAnzeigen = this.TagsWrapPanel.Children[i] as Chip;
				if (tagAnzeigen != null)
				{
					// The sucheln mode makes chips read-only; any other mode makes them deletable
					// and wires removal.
					if (Mode == Indexinfos.enIndexMode.sucheln)
						tagAnzeigen.IsDeletable = false;
					else
					{
						tagAnzeigen.IsDeletable = true;
						tagAnzeigen.DeleteClick += (a, b) => TagsWrapPanel.Children.Remove(tagAnzeigen);
					}
				}
			}
		}

		/// <summary>
		/// Renames every chip whose trimmed content equals oldTag exactly. Returns false only for a
		/// blank new tag, and true even when nothing matched.
		/// </summary>
		public bool UpdateTag(string oldTag, string tag)
		{
			if (string.IsNullOrWhiteSpace(tag))
				return false;

			for (int i = 0; i < this.TagsWrapPanel.Children.Count; i++)
			{
				Chip tagAnzeigen = this.TagsWrapPanel.Children[i] as Chip;
				if (tagAnzeigen != null)
				{
					if (((string)tagAnzeigen.Content).Trim() == oldTag)
						tagAnzeigen.Content = tag;
				}
			}

			return true;
		}

		/// <summary>
		/// Example: chips "a" and "b" give "a;b"; with no chips the result is an empty string.
		/// </summary>
		public string GetTags()
		{
			string tags = "";
			for (int i = 0; i < this.TagsWrapPanel.Children.Count; i++)
			{
				Chip tagAnzeigen = this.TagsWrapPanel.Children[i] as Chip;
				if (tagAnzeigen != null)
				{
					if (tags.Length > 0)
						tags += ";";

					tags += (string)tagAnzeigen.Content;
				}
			}

			return tags;
		}

		private void CloseList()
		{
			_border.Visibility = Visibility.Collapsed;
		}

		private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				// Return marks the key handled, while Tab does not, so Tab still moves focus after
				// accepting.
				case Key.Return:
					await TagEntered(Liste.SelectedItem as ListBoxItem);
					ClearInput();
					CloseList();
					e.Handled = true;
					break;

				case Key.Up:
					// Up and Down keep the selection within the list bounds.
					if (Liste.SelectedIndex > 0)
						Liste.SelectedIndex--;
					break;

				case Key.Down:
					if (Liste.SelectedIndex < Liste.Items.Count - 1)
						Liste.SelectedIndex++;
					break;

				case Key.Tab:
					await TagEntered(Liste.SelectedItem as ListBoxItem);
					ClearInput();
					CloseList();
					break;
			}
		}

		private void ClearInput()
		{
			if (clearableTextBox != null)
				clearableTextBox.Text = "";
		}

		/// <summary>
		/// AddTag results: 0 shows the database error and returns the alert's result, a negative
		/// value means the tag already exists, and a positive value means it was stored. On success
		/// the shared list is reloaded so later searches include the new tag.
		/// </summary>
		private async Task<bool> TagEntered(ListBoxItem item)
		{
			if (item == null)
				return false;

			string strNew = item.Text.Trim();
			if (item.Value == ValueNeuanlage)
			{
				// The create-new entry's Text is the quoted label, so the raw input is read
				// instead. This works because callers clear the input only after this method
				// completes.
				strNew = clearableTextBox.Text.Trim();
				int Result = App.databaseManager.AddTag(strNew);
				if (Result == 0)
				{
					string strError = App.databaseManager.GetLastError();
					return await AlertHandler.ShowError(AlertHandler.enQuelle.Scanner, strError, "", "", "");
				}
				else if (Result < 0)
				{
					bool bCancel = await AlertHandler.ShowInfo("Schlagwort bereits vorhanden.", true);
					return false;
				}
				
				AppCenterManager.TrackEvent("Tag added via TagsBox");
				App.MainWindow.showSnackbar("Schlagwort erfolgreich gespeichert.", "OK");
				App.TagsPage.Initialize();
				App.TagsPage.LoadTags();
			}

			// The duplicate test is exact and case-sensitive on the trimmed chip text.
			if (CheckIfTagAlreadyAdded(strNew) == true)
				return false;

			this.AddTag(strNew, true);
			return true;
		}

		public bool CheckIfTagAlreadyAdded(string tag)
		{
			for (int i = 0; i < this.TagsWrapPanel.Children.Count; i++)
			{
				Chip tagAnzeigen = this.TagsWrapPanel.Children[i] as Chip;
				if (tagAnzeigen != null)
				{
					if (((string)tagAnzeigen.Content).Trim() == tag)
					{
						App.MainWindow.showSnackbar("Schlagwort bereits ausgewählt.", "OK");
						return true;
					}
				}
			}
			return false;
		}



		public void Clear()
		{
			if (TagsWrapPanel == null)
				return;

			TagsWrapPanel.Children.Clear();
		}

		private void UserControl_GotFocus(object sender, RoutedEventArgs e)
		{
			this.SelectTags();
		}

		/// <summary>
		/// Losing focus discards partial input and hides the dropdown.
		/// </summary>
		private void UserControl_LostFocus(object sender, RoutedEventArgs e)
		{
			ClearInput();
			CloseList();
		}

		public bool IsPinned
		{
			get
			{
				return clearableTextBox.IsPinned;
			}
		}

		public void EnablePinMode(bool enable)
		{
			clearableTextBox.EnablePinMode(enable);
		}
	}
}
