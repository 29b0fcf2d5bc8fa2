using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CysaTia
{
    public class SearchHightlightTextBlock : TextBlock
    {
        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(SearchHightlightTextBlock),
                new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnDataChanged)));

        /// <summary>
        /// This runs only when SearchText changes. A later change to Text does not rebuild the
        /// runs.
        /// </summary>
        static void OnDataChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            TextBlock textBlock = (TextBlock)source;
            // With empty text the existing inlines stay as they are.
            if (textBlock.Text.Length == 0)
                return;

            string fullText = textBlock.Text;
            string textBlockText = fullText.ToUpper();
            string enteredText = ((string)e.NewValue ?? "").ToUpper();

            //index of our searchText in the whole string
            int indexInSearchText = textBlockText.IndexOf(enteredText);
            int offset = 0;
            string processedRunText = "", unprocessedRunText = "";
            Run run;

            //Clear the text block before processing the text
            textBlock.Inlines.Clear();

            // otherwise the highlight-RUN has a different height 
            textBlock.FontSize = 16;

            // An empty search skips the loop, so the whole text becomes one plain run. Indexes are
            // relative to the unsearched rest, and offset maps them back into fullText. Example:
            // text "abcab" and search "ab" give the runs "", "ab", "c", "ab", "". offset goes 2,
            // then 5.
            while (indexInSearchText != -1 && enteredText.Length > 0)
            {
                //Process the text which comes before our Searched text
                processedRunText = fullText.Substring(offset, indexInSearchText);
                // The highlighted run takes the original casing from fullText. The upper-case copy
                // is used only for finding positions.
                unprocessedRunText = fullText.Substring(offset + indexInSearchText, enteredText.Length);

                //run normal runtext
                run = new Run();
                run.Text = processedRunText;
                textBlock.Inlines.Add(run);

                // because we want to highlight until detection below
                run = new Run();
                run.Background = Brushes.Yellow;
                run.Text = unprocessedRunText;
                textBlock.Inlines.Add(run);

                offset += indexInSearchText + enteredText.Length;

                //again find the index of our "entered text" in the rest of the string
                textBlockText = textBlockText.Substring(indexInSearchText + enteredText.Length);

                indexInSearchText = textBlockText.IndexOf(enteredText, System.StringComparison.CurrentCultureIgnoreCase);
            }

            string remaining = fullText.Substring(offset);

            //Rest of the text which will not be highlighted is displayed normally
            run = new Run();
            run.Text = remaining;
            textBlock.Inlines.Add(run);
        }
    }
}
