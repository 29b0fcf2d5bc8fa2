/*
 * Keeps the OCR word boxes of document pages, finds the word under a pointer position and grows or
 * shrinks that selection one word at a time to the right. TextManager owns the page list, the
 * current page and the current selection box (AktWord), which each TextPage edits in place through
 * ref parameters. Scale entries from CachedBitmap must be added before OpenNewPage for a page's
 * words to be scaled, and AddWord only has an effect once OpenNewPage or GotoPage has set a
 * current page. Page numbers in both lists are shifted by RemovePage and MovePage. The lock only
 * guards the scale list in CachedBitmap and OpenNewPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LibFunctions
{
    /// <summary>
    /// One page's words, plus the chain of words that forms the current selection.
    /// </summary>
    class TextPage
    {
        public uint nPage;
        /// <summary>
        /// All words of the page, each stored as baseline, left, right and its height held in
        /// FontSize.
        /// </summary>
        List<OCRWord> listWord = new List<OCRWord>();
        /// <summary>
        /// Selection chain: the first entry is the hit word and later entries were appended by
        /// AddRightWord.
        /// </summary>
        List<OCRWord> listAktWord = new List<OCRWord>();

        public TextPage(uint Page)
        {
            nPage = Page;
        }

        public void AddWord(string sText, ushort Left, ushort Top, ushort Right, ushort Bottom)
        {
            OCRWord ocrWord = new OCRWord();
            ocrWord.sText = sText;
            ocrWord.Baseline = Bottom;
            ocrWord.Left = Left;
            ocrWord.Right = Right;
            // The box height is kept in a byte, e.g. Top 10 and Bottom 40 give FontSize 30.
            ocrWord.FontSize = (byte)(Bottom - Top);
            listWord.Add(ocrWord);
        }

        public bool Load(UInt32 nPage, double xdFaktor, double ydFaktor)
        {
            // Fills listWord through the ref parameter, and the result tells the caller whether to
            // keep this page.
            return CysaTia.App.imageManager.LoadPageTextData(nPage, ref listWord, xdFaktor, ydFaktor);
        }

        /// <summary>
        /// A word is hit when y lies in (Baseline - FontSize, Baseline] and x in [Left, Right];
        /// e.g. Baseline 100 and FontSize 20 accept y 81 to 100, and y 80 gives diff 20, which
        /// fails the strict &lt; test.
        /// </summary>
        public bool IsText(int x, int y, ref OCRWord foundWord, ref bool bNewText)
        {
            bNewText = false;
            try
            {
                foreach (OCRWord word in listWord)
                {
                    int diff1 = word.Baseline - y;
                    if (diff1 >= 0 && diff1 < word.FontSize)
                    {
                        if (x >= word.Left && x <= word.Right)
                        {
                            Rect r1 = new Rect(word.Left, word.Baseline - word.FontSize, (word.Right - word.Left), (word.FontSize));
                            // r2 is the current selection box, which may already span several
                            // words added by AddRightWord.
                            Rect r2 = new Rect(foundWord.Left, foundWord.Baseline - foundWord.FontSize, (foundWord.Right - foundWord.Left), (foundWord.FontSize));
                            // A hit inside the current selection keeps the extended selection and
                            // leaves bNewText false, so the caller does not redraw; a hit
                            // elsewhere restarts the chain with the hit word alone.
                            if (listAktWord.Count == 0 || !(r1.IntersectsWith(r2)))
                            {
                                foundWord.SetValue(word);
                                listAktWord.Clear();
                                listAktWord.Add(word);
                                bNewText = true;
                            }
                            // True for any hit, even when the selection was left as it was.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("TextManager IsText", ex);
            }
            return false;
        }

        /// <summary>
        /// Looks for the nearest word to the right on the same line: the baseline must be within a
        /// third of the selection height, and the gap from the selection's Right to the word's Left
        /// must be non-negative and the smallest seen below 1000.
        /// </summary>
        public bool AddRightWord(ref OCRWord AktWord)
        {
            try
            {
                int nMaxDiff = 1000;
                OCRWord foundWord = null;
                // E.g. FontSize 30 gives a tolerance of 10, so a baseline 9 away is accepted and
                // one 10 away is not; below FontSize 3 the tolerance is 0 and no word can match.
                int nDifference = AktWord.FontSize / 3;
                foreach (OCRWord word in listWord)
                {
                    if (Math.Abs(word.Baseline - AktWord.Baseline) < nDifference)
                    {
                        int nDiffX = word.Left - AktWord.Right;
                        // Words that overlap or lie left of the selection give a negative gap and
                        // are skipped; on equal gaps the first word in list order wins because the
                        // test is strict.
                        if (nDiffX >= 0 && nDiffX < nMaxDiff)
                        {
                            nMaxDiff = nDiffX;
                            foundWord = word;
                        }
                    }
                }
                if (foundWord != null)
                {
                    listAktWord.Add(foundWord);
                    // Only Right and the text grow; Left and Baseline stay those of the first
                    // word.
                    AktWord.Right = foundWord.Right;
                    AktWord.sText += " ";
                    AktWord.sText += foundWord.sText;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("TextManager AddRightWord", ex);
            }
            return false;
        }

        /// <summary>
        /// Drops the last appended word and rebuilds text and Right from the words left in the
        /// chain; the first word is never removed, so false means nothing was left to remove.
        /// </summary>
        public bool RemoveRightWord(ref OCRWord AktWord)
        {
            if (listAktWord.Count > 1)
            {
                listAktWord.RemoveAt(listAktWord.Count - 1);
            }
            else
            {
                return false;
            }
            AktWord.sText = "";
            AktWord.Right = AktWord.Left;
            // Rebuilt with single spaces between words, which matches what AddRightWord appends.
            for (int i = 0; i < listAktWord.Count; i++)
            {
                if (i > 0)
                {
                    AktWord.sText += " ";
                }
                AktWord.sText += listAktWord[i].sText;
                AktWord.Right = listAktWord[i].Right;
            }
            return true;
        }
    }


    public class TextManager
    {

        /// <summary>
        /// Per-page factors are logical size divided by pixel size, e.g. Width 500 over PixelWidth
        /// 1000 gives x = 0.5.
        /// </summary>
        class CachedBitmapSkalierung
        {
            public UInt32 _nPage;
            public double x, y;
            public CachedBitmapSkalierung(UInt32 nPage, int PixelWidth, double Width, int PixelHeight, double Height)
            {
                _nPage = nPage;
                x = Width / PixelWidth;
                y = Height / PixelHeight;
            }
        }
        List<CachedBitmapSkalierung> listCachedBitmap = new List<CachedBitmapSkalierung>();
        bool _bCachendBitmap = false;
        /// <summary>
        /// The factors apply only while _bCachendBitmap is true, and OpenNewPage resets all three
        /// before each page.
        /// </summary>
        double _xFaktor = 1, _yFaktor = 1;

        object lockObject = new object();
        
        public void AddWord(string sText, ushort Left, ushort Top, ushort Right, ushort Bottom)
        {
            // Words that arrive while no page is open are dropped.
            if (AktPage != null)
            {
                if (_bCachendBitmap)
                {
                    // Coordinates are scaled and then truncated to ushort, e.g. Left 1001 times
                    // 0.5 becomes 500.
                    AktPage.AddWord(sText, (ushort)(Left * _xFaktor), (ushort)(Top * _yFaktor), (ushort)(Right * _xFaktor), (ushort)(Bottom * _yFaktor));
                }
                else
                {
                    AktPage.AddWord(sText, Left, Top, Right, Bottom);
                }
            }
        }

        public void CachedBitmap(UInt32 nPage, int PixelWidth, double Width, int PixelHeight, double Height)
        {
            lock (lockObject)
            {
                listCachedBitmap.Add(new CachedBitmapSkalierung(nPage, PixelWidth, Width, PixelHeight, Height));
            }

        }
        public void OpenNewPage(uint nPage)
        {
            _xFaktor = 1;
            _yFaktor = 1;
            _bCachendBitmap = false;
            lock (lockObject)
            {
                // A matching entry is found by page number; when none matches the page is opened
                // unscaled.
                if (listCachedBitmap.Count > 0)
                {
                    try
                    {
                        // If several entries exist for one page, the first one added is used.
                        var list = listCachedBitmap.Where(x => x._nPage == nPage).FirstOrDefault();
                        if (list != null)
                        {
                            _xFaktor = list.x;
                            _yFaktor = list.y;
                            _bCachendBitmap = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LibFunctions.Tracer.LogException(string.Format("TextManager OpenNewPage listCachedBitmap.Count:{0}, nPage:{1}", listCachedBitmap.Count, nPage), ex);
                        // If the lookup fails, no page is opened and AktPage stays what it was,
                        // while the factors are already back to 1.
                        return;
                    }
                }
            }
            // A new TextPage is appended on every call, even when one with the same number is
            // already in the list.
            AktPage = new TextPage(nPage);
            textPages.Add(AktPage);
        }

        public void GotoPage(UInt32 nPage, Double xdFaktor, Double ydFaktor)
        {
            // Returns at once when the requested page is already current.
            if(AktPage != null)
            {
                if (AktPage.nPage == nPage)
                {
                    return;
                }
            }
            try
            {
                // Drops all loaded pages and the current page; the scale entries in
                // listCachedBitmap are kept.
                ClearInternal();
                this.AktPage = textPages.FirstOrDefault(x => x.nPage == nPage);
                if (this.AktPage == null)
                {
                    this.AktPage = new TextPage(nPage);
                    // The page stays current even if Load fails, but it is stored in textPages
                    // only when Load succeeds.
                    if (this.AktPage.Load(nPage, xdFaktor, ydFaktor))
                    {
                        textPages.Add(this.AktPage);
                    }
                }
            }
            catch(Exception ex)
            {
                LibFunctions.Tracer.LogException("TextManager GotoPage: " + nPage.ToString(), ex);
            }
        }

        /// <summary>
        /// Deletes the scale entries of nPage and shifts higher page numbers down by one, e.g.
        /// removing page 3 turns pages 4 and 5 into 3 and 4.
        /// </summary>
        public bool RemovePage(UInt32 nPage)
        {
            ClearInternal();

            for (int i = 0; i < listCachedBitmap.Count; i++)
            {
                if (listCachedBitmap[i]._nPage > nPage)
                {
                    listCachedBitmap[i]._nPage--;
                }
                else
                    if (listCachedBitmap[i]._nPage == nPage)
                {
                    listCachedBitmap.RemoveAt(i);
                    // Steps back so that the entry moved into index i by RemoveAt is checked too.
                    i--;
                }
            }

            for (int i = 0; i < textPages.Count; i++)
            {
                if (textPages[i].nPage > nPage)
                {
                    textPages[i].nPage--;
                }
                else 
                    if (textPages[i].nPage == nPage)
                {
                    textPages.RemoveAt(i);
                    i--;
                }
            }
            return true;
        }

        /// <summary>
        /// Renumbers pages as if nSrcPage were taken out and reinserted at nDestPage. Forward from
        /// 2 to 5, page 2 becomes 5 and pages 3, 4 and 5 become 2, 3 and 4. Backward from 5 to 2,
        /// page 5 becomes 2 and pages 2, 3 and 4 become 3, 4 and 5. Equal numbers change nothing.
        /// </summary>
        public bool MovePage(UInt32 nSrcPage, UInt32 nDestPage)
        {
            for (int i = 0; i < listCachedBitmap.Count; i++)
            {
                uint nCachedPage = listCachedBitmap[i]._nPage;
                if (nSrcPage < nDestPage)
                {
                    if (nCachedPage == nSrcPage)
                    {
                        listCachedBitmap[i]._nPage = nDestPage;
                    }
                    else
                    if (nCachedPage > nSrcPage && nCachedPage <= nDestPage)
                    {
                        listCachedBitmap[i]._nPage--;
                    }
                }
                else // nSrcPage > nDestPage
                {
                    if (nCachedPage == nSrcPage)
                    {
                        listCachedBitmap[i]._nPage = nDestPage;
                    }
                    else
                    if (nCachedPage >= nDestPage && nCachedPage <= nSrcPage)
                    {
                        listCachedBitmap[i]._nPage++;
                    }
                }
            }

            for (int i = 0; i < textPages.Count; i++)
            {
                uint nAktPage = textPages[i].nPage;
                if (nSrcPage < nDestPage)
                {
                    if (nAktPage == nSrcPage)
                    {
                        textPages[i].nPage = nDestPage;
                    }
                    else
                    if (nAktPage > nSrcPage && nAktPage <= nDestPage)
                    {
                        textPages[i].nPage--;
                    }
                }
                else // nSrcPage > nDestPage
                {
                    if (nAktPage == nSrcPage)
                    {
                        textPages[i].nPage = nDestPage;
                    }
                    else
                    if (nAktPage >= nDestPage && nAktPage <= nSrcPage)
                    {
                        textPages[i].nPage++;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Keeps the scale entries, while Clear removes them as well.
        /// </summary>
        protected void ClearInternal()
        {
            this.AktPage = null;
            textPages.Clear();
        }
        public void Clear()
        {
            ClearInternal();
            listCachedBitmap.Clear();
        }

        List<TextPage> textPages = new List<TextPage>();

        TextPage AktPage = null;
        /// <summary>
        /// The selection box and its text, edited in place by TextPage through ref.
        /// </summary>
        OCRWord AktWord = new OCRWord();

        /// <summary>
        /// Set when IsText first hits text and cleared when the pointer leaves text or on
        /// ResetTextCopyCapture.
        /// </summary>
        public bool isTextCopyCaptured { get; private set; } = false;

        public string Text
        {
            get
            {
                return AktWord.sText;
            }
        }
        public uint nAktPage
        {
            get
            {
                if (AktPage == null)
                {
                    return 0;
                }
                return this.AktPage.nPage;
            }
        }

        public System.Windows.Point TopLeft
        {
            get
            {
                // The top edge is derived as the baseline minus the stored height.
                return new Point(AktWord.Left, AktWord.Baseline - AktWord.FontSize);
            }
        }
        public System.Windows.Point BottomRight
        {
            get
            {
                return new Point(AktWord.Right, AktWord.Baseline);
            }
        }
        public void ResetTextCopyCapture()
        {
            isTextCopyCaptured = false;
        }
        /// <summary>
        /// bRemove chooses between shrinking and extending; without an earlier capture only a
        /// context-menu call may proceed.
        /// </summary>
        public bool AddRightWord(bool bRemove, bool fromContextMenu)
        {
            if (!isTextCopyCaptured && !fromContextMenu)
            {
                return false; // RightMouseButton ohne Saveklick zuvor
            }
            // After Clear, or before any page is open, there is no page to extend or shrink on.
            if (AktPage == null)
            {
                return false;
            }
            if (bRemove)
            {
                return AktPage.RemoveRightWord(ref AktWord);
            }
            return AktPage.AddRightWord(ref AktWord);
        }

        /// <summary>
        /// bNeedDraw is only ever set to true here, on entering text, on a new word or on leaving
        /// text, so the caller must initialise it to false.
        /// </summary>
        public bool IsText(int x, int y, ref bool bNeedDraw)
        {
            if (AktPage == null)
            {
                return false;
            }
            bool bNewText = false;
            if (AktPage.IsText(x, y, ref AktWord, ref bNewText))
            {
                if (!isTextCopyCaptured)
                {
                    bNeedDraw = true;
                    isTextCopyCaptured = true;
                }
                else if (bNewText)
                {
                    bNeedDraw = true;
                }
                return true;
            }
            // Leaving text ends the capture, so AddRightWord refuses again until the next hit
            // unless it is called from the context menu.
            if (isTextCopyCaptured)
            {
                bNeedDraw = true;
                isTextCopyCaptured = false;
            }
            return false;
        }
    }
}
