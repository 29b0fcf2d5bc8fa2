/*
 * Rich text box that colours every case-insensitive occurrence of MatchText red and publishes the
 * number of hits through the read-only MatchCount property. Changing MatchText or making the
 * control visible reruns ApplyHighlights. That method resets all text to the control's Foreground
 * and then scans the document's plain text. GetPointerAtTextIndex turns each hit's string index
 * into a document position so the range can be formatted. A shared canceled flag and a lock let a
 * new pass stop a running one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CysaTia
{
    public class HighlightTextBox : RichTextBox
    {
        /// <summary>
        /// The key stays private, so only this class and its subclasses (through the protected
        /// setter) can write MatchCount, while bindings can still read it.
        /// </summary>
        private static readonly DependencyPropertyKey MatchCountPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(MatchCount), typeof(int), typeof(HighlightTextBox),
                new PropertyMetadata(0));

        public static readonly DependencyProperty MatchCountProperty =
            MatchCountPropertyKey.DependencyProperty;

        public int MatchCount
        {
            get { return (int)GetValue(MatchCountProperty); }
            protected set { SetValue(MatchCountPropertyKey, value); }
        }

        public static readonly DependencyProperty MatchTextProperty =
            DependencyProperty.Register(nameof(MatchText), typeof(string), typeof(HighlightTextBox),
                new FrameworkPropertyMetadata(string.Empty, OnMatchTextChanged));

        /// <summary>
        /// Flags any pass in progress as canceled before starting a new one. Exceptions are logged
        /// rather than escaping the property callback.
        /// </summary>
        private static async void OnMatchTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                HighlightTextBox hltBox=(HighlightTextBox)d;
                hltBox.canceled=true;
                if(hltBox==null)
                    return;
                hltBox.ApplyHighlights();
            }
            catch(Exception ex)
            {
                LibFunctions.Tracer.LogException("HighlightTextBox OnMatchTextChanged", ex);
            }
        }

        public string MatchText
        {
            get { return (string)GetValue(MatchTextProperty); }
            set { SetValue(MatchTextProperty, value); }
        }

        public static readonly DependencyProperty HighlightBackgroundProperty =
            DependencyProperty.Register(nameof(HighlightBackground), typeof(Brush), typeof(HighlightTextBox),
                new PropertyMetadata(UIStyles.AccentColor));

        public Brush HighlightBackground
        {
            get { return (Brush)GetValue(HighlightBackgroundProperty); }
            set { SetValue(HighlightBackgroundProperty, value); }
        }

        /// <summary>
        /// The scan loop in ApplyHighlights checks this after each hit; setting it to true ends
        /// that loop.
        /// </summary>
        public bool canceled = false;
        private object lockObject = new object();

        public HighlightTextBox()
        {
            this.IsVisibleChanged+=VisibleChanged;
        }

        /// <summary>
        /// Highlights are recomputed each time the control becomes visible, and overlays are
        /// removed while it is hidden.
        /// </summary>
        void VisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if(IsVisible)
            {
                ApplyHighlights();
            }
            else
            {
                this.TryRemoveAdorner<HighlightAdorner>();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }

        IEnumerable<TextRange> GetAllWordRanges(FlowDocument document)
        {
            return null;
        }

        private Rect rect;
        private Rect backRect;
        private int lineIndex;

        /// <summary>
        /// Maps an index in the plain text of a range to a position in the document.
        /// </summary>
        private static TextPointer GetPointerAtTextIndex(TextPointer start, int index)
        {
            // Walks context positions forward, adding each text run's length to count. At a
            // paragraph end or before a LineBreak it adds Environment.NewLine.Length, matching how
            // TextRange.Text separates them. Example with paragraphs "ab" and "cd", whose text is
            // "ab\r\ncd": index 4 passes run "ab" (count 2), adds 2 at the paragraph end (count 4)
            // and lands at offset 0 of "cd". Returns null when the index lies beyond the last run.
            TextPointer navigator = start;
            int count = 0;
            while(navigator!=null)
            {
                TextPointerContext context = navigator.GetPointerContext(LogicalDirection.Forward);
                if(context==TextPointerContext.Text)
                {
                    int runLength = navigator.GetTextRunLength(LogicalDirection.Forward);
                    // Uses >=, so an index equal to a run's end resolves to the end of that run
                    // rather than to the start of the next one.
                    if(count+runLength>=index)
                        return navigator.GetPositionAtOffset(index-count);
                    count+=runLength;
                }
                else if((context==TextPointerContext.ElementEnd&&navigator.GetAdjacentElement(LogicalDirection.Forward) is Paragraph)
                    ||(context==TextPointerContext.ElementStart&&navigator.GetAdjacentElement(LogicalDirection.Forward) is LineBreak))
                {
                    count+=Environment.NewLine.Length;
                }
                navigator=navigator.GetNextContextPosition(LogicalDirection.Forward);
            }
            return null;
        }

        public void ApplyHighlights(bool scrollToFirstFind = true)
        {
            // Tells a pass that is already running to stop before this call waits for the lock;
            // the flag is reset once the lock is held.
            if(canceled==false)
            {
                canceled=true;
            }

            lock(lockObject)
            {
                try
                {
                    canceled=false;
                    this.TryRemoveAdorner<HighlightAdorner>();
                    SetValue(MatchCountPropertyKey, 0);
                    lineIndex=-1;
                    TextRange tr = new TextRange(this.Document.ContentStart, this.Document.ContentEnd);
                    // Clears colouring left by an earlier pass by restoring the control's
                    // Foreground across the whole document.
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, Foreground);
                    // A one-character search, or a control that has no size yet, produces no
                    // highlights, and MatchCount stays at zero.
                    if(string.IsNullOrEmpty(MatchText)==false&&string.IsNullOrEmpty(tr.Text)==false&&MatchText.Length>1&&ActualHeight!=0&&ActualWidth!=0)
                    {
                        int startIndex = 0;

                        do
                        {
                            startIndex = tr.Text.IndexOf(MatchText, startIndex, StringComparison.OrdinalIgnoreCase);
                            if(startIndex==-1)
                                break;

                            TextPointer start = GetPointerAtTextIndex(tr.Start, startIndex);
                            TextPointer end = GetPointerAtTextIndex(tr.Start, startIndex+MatchText.Length);

                            TextRange range = new TextRange(start, end);
                            range.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);

                            // Advancing by one instead of by the match length counts overlapping
                            // hits: "aa" in "aaa" matches at 0 and 1, giving a MatchCount of 2.
                            startIndex++;
                            SetValue(MatchCountPropertyKey, MatchCount+1);
                        } while(canceled==false);
                    }
                }
                catch(Exception ex)
                {
                    LibFunctions.Tracer.LogException("HighlightTextBox ApplyHighlights", ex);

                }
            }
        }
    }
}
