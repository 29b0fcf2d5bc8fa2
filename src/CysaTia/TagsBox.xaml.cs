/*
 * Shows tags as Material Design chips in a wrap panel and converts between those chips and a
 * semicolon-separated string. AddMultipleTags rebuilds the chips from such a string, AddTag and
 * UpdateTag add or rename single chips, and GetTags joins their contents back into one string.
 * Deletable chips remove themselves when their delete button is clicked, and the text box is
 * blanked once the panel is empty. Clicking the grid or the text box focuses the text box and
 * raises OnSelectTags. Hiding the control clears the text and drops its focus.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;


namespace CysaTia
{
    public partial class TagsBox : UserControl
    {
        public delegate void TagsBoxEventHandler();
        /// <summary>
        /// Raised through SelectTags with no arguments; if no handler is attached, nothing happens.
        /// </summary>
        public event TagsBoxEventHandler OnSelectTags;
        
        public void SelectTags()
        {
            if (OnSelectTags != null)
            {
                OnSelectTags();
            }
        }

        public TagsBox()
        {
            InitializeComponent();
            TagsTextBox.LostFocus += TagsTextBoxLostFocus;
            IsVisibleChanged += VisibleChanged;
        }

        public void EnableWrapAnimation()
        {
            if (TagsWrapPanel == null)
                return;

            TagsWrapPanel.bAnimate = true;
        }

        /// <summary>
        /// Adds one deletable chip holding the string exactly as given, with no trimming and no
        /// duplicate check.
        /// </summary>
        public void AddTag(string tag, bool bAppend = false)
        {
            Chip tagchip = new Chip();
            tagchip.Content = tag;
            tagchip.IsDeletable = true;
            tagchip.Focusable = false;
            tagchip.Margin = new Thickness(5);
            tagchip.DeleteClick += (a, b) =>
            {
                TagsWrapPanel.Children.Remove(tagchip);
                if (TagsWrapPanel.Children.Count == 0)
                    TagsTextBox.Text = "";
            };
            // With bAppend the chip goes to the end; otherwise it is inserted first.
            if (bAppend)
                TagsWrapPanel.Children.Add(tagchip);
            else
                TagsWrapPanel.Children.Insert(0, tagchip);
            // The text box holds a single space while chips are present; the delete handlers reset
            // it to empty when the last chip goes.
            TagsTextBox.Text = " ";
        }

        /// <summary>
        /// Replaces all existing chips. For example, " a; ;b " splits into " a", " " and "b ",
        /// which gives the chips "a" and "b". Null or blank input leaves the panel empty and the
        /// text empty.
        /// </summary>
        public void AddMultipleTags(string Tags, bool deletable=false)
        {
            TagsWrapPanel.Children.Clear();
            TagsTextBox.Text = "";

            if (string.IsNullOrWhiteSpace(Tags))
                return;

            TagsTextBox.Text = " ";
            string[] substrings = Tags.Split(';');
            foreach (var s in substrings)
            {
                string cs = s.Trim();
                if (string.IsNullOrWhiteSpace(cs))
                    continue;

                Chip tagchip = new Chip();
                tagchip.Content = cs;
                tagchip.IsDeletable = deletable;
                tagchip.Focusable = false;
                tagchip.Margin = new Thickness(5);
                TagsWrapPanel.Children.Add(tagchip);
                if( deletable )
                {
                    tagchip.DeleteClick += (a, b) =>
                    {
                        TagsWrapPanel.Children.Remove(tagchip);
                        if (TagsWrapPanel.Children.Count == 0)
                            TagsTextBox.Text = "";
                    };
                }
            }
        }

        /// <summary>
        /// In Search mode each chip loses its delete button. In any other mode each chip becomes
        /// deletable and gets a handler that removes it.
        /// </summary>
        public void SetTagsDeleteMode(Indexinfos.enIndexMode Mode)
        {
            for (int child = 0; child < TagsWrapPanel.Children.Count; child++)
            {
                Chip tag = TagsWrapPanel.Children[child] as Chip;
                if (tag == null)
                    continue;
                if( Mode == Indexinfos.enIndexMode.Search )
                {
                    tag.IsDeletable = false;
                    continue;
                }

                tag.IsDeletable = true;
                tag.DeleteClick += (a, b) =>
                {
                    TagsWrapPanel.Children.Remove(tag);
                    if (TagsWrapPanel.Children.Count == 0)
                        TagsTextBox.Text = "";
                };
            }
        }

        /// <summary>
        /// Returns false without changes only when the new tag is blank. Otherwise it renames every
        /// chip whose trimmed content equals oldTag exactly, and returns true even if no chip
        /// matched.
        /// </summary>
        public bool UpdateTag(string oldTag, string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return false;

            for (int child = 0; child < TagsWrapPanel.Children.Count; child++)
            {
                Chip c = TagsWrapPanel.Children[child] as Chip;
                if (c == null)
                    continue;
                string ctag = ((string)c.Content).Trim();
                if (ctag == oldTag)
                    c.Content = tag;
            }

            return true;
        }

        /// <summary>
        /// Joins chip contents with ";" in panel order, untrimmed: chips "a" and "b" give "a;b",
        /// and no chips give "". The result can be passed back to AddMultipleTags.
        /// </summary>
        public string GetTags()
        {
            string retval = "";
            for (int child = 0; child < TagsWrapPanel.Children.Count;  child++)
            {
                Chip tag = TagsWrapPanel.Children[child] as Chip;
                if (tag == null)
                    continue;
                if (retval.Length > 0)
                    retval += ";";
                retval += ((string)tag.Content);
            }

            return retval;
        }

        /// <summary>
        /// Compares each chip's trimmed text with tag as given. On the first match it waits on the
        /// alert's Result and returns that value; if no chip matches, it returns false.
        /// </summary>
        public bool CheckIfTagAlreadyAdded(string tag)
        {
            for (int child = 0; child < TagsWrapPanel.Children.Count; child++)
            {
                Chip c = TagsWrapPanel.Children[child] as Chip;
                if (c == null)
                    continue;
                string ctag = ((string)c.Content).Trim();
                if (ctag == tag)
                    return Vellaza.AlertHandler.ShowInfo("Schlagwort bereits ausgewählt.", true).Result;
            }
            return false;
        }


        /// <summary>
        /// Unlike AddMultipleTags, this leaves TagsTextBox.Text unchanged.
        /// </summary>
        public void Clear()
        {
            if (TagsWrapPanel == null)
                return;
            TagsWrapPanel.Children.Clear();
        }


        private void TagsTextBoxLostFocus(object sender, EventArgs args)
        {
        }

        private void Grid_GotFocus(object sender, MouseButtonEventArgs e)
        {
            // A non-focusable control ignores the click and does not raise OnSelectTags.
            if (Focusable == false)
                return;
            TagsTextBox.Text = " ";
            TagsTextBox.Focus();
            SelectTags();
        }

        private void Tb_GotFocus(object sender, EventArgs e)
        {
            if (Focusable == false)
                return;
            TagsTextBox.Text = " ";
            TagsTextBox.Focus();
            SelectTags();
        }
        
        private void VisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (TagsWrapPanel == null)
                return;

            // Acts only when the control becomes hidden: it clears the text and sets the focused
            // element of the text box's focus scope to null.
            if (IsVisible)
                return;

            TagsTextBox.Text = "";
            System.Windows.Input.FocusManager.SetFocusedElement(FocusManager.GetFocusScope(TagsTextBox), null);
        }

    }
}
