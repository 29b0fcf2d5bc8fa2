// Stand-in for Patagames.Pdf.Net.PdfDocument, PdfPageCollection and PdfPage (Pdfium.Net SDK).
// The document keeps the file's bytes; opening, page sizes, text and rendering go to Docnet.Core (PDFium).
// These types use no WPF, so plain net10.0 code can use them too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Docnet.Core;
using Docnet.Core.Exceptions;
using PageDimensions = Docnet.Core.Models.PageDimensions;
using Docnet.Core.Readers;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net.Exceptions;

namespace Patagames.Pdf.Net
{
    public class PdfDocument : IDisposable
    {
        // PDFium's FPDF_ERR_PASSWORD
        private const uint PasswordErrorCode = 4;
        // Page sizes are measured at 100 pixels per point, so they keep two decimals of a point.
        private const double MeasureScale = 100.0;

        private readonly byte[] data;
        private readonly string password;
        private readonly Stream ownedStream;
        private IDocReader measureReader;

        public PdfPageCollection Pages { get; private set; }

        private PdfDocument(byte[] data, string password, Stream ownedStream)
        {
            this.data = data;
            this.password = password;
            this.ownedStream = ownedStream;
            measureReader = OpenReader(MeasureScale);
            Pages = new PdfPageCollection(this, measureReader.GetPageCount());
        }

        public static PdfDocument Load(string path, object forms, string password)
        {
            return new PdfDocument(File.ReadAllBytes(path), password, null);
        }

        public static PdfDocument Load(byte[] data, object forms, string password)
        {
            return new PdfDocument(data, password, null);
        }

        /// <summary>
        /// Reads the whole stream (from its start when it can seek, as PDF is read at absolute offsets).
        /// With disposeStream the document takes the stream over and disposes it with itself.
        /// </summary>
        public static PdfDocument Load(Stream stream, object forms, string password, bool disposeStream)
        {
            if (stream.CanSeek)
                stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return new PdfDocument(copy.ToArray(), password, disposeStream ? stream : null);
        }

        /// <summary>Opens the document in PDFium with pages scaled to the given pixels per point.</summary>
        internal IDocReader OpenReader(double scale)
        {
            try
            {
                var dimensions = new PageDimensions(scale);
                if (password == null)
                    return DocLib.Instance.GetDocReader(data, dimensions);
                return DocLib.Instance.GetDocReader(data, password, dimensions);
            }
            catch (DocnetLoadDocumentException e)
            {
                throw new PdfiumException(e.Message, e.ErrorCode == PasswordErrorCode, e);
            }
        }

        internal void MeasurePage(int index, out float width, out float height)
        {
            if (measureReader == null)
                throw new ObjectDisposedException(nameof(PdfDocument));
            using (var page = measureReader.GetPageReader(index))
            {
                width = (float)(page.GetPageWidth() / MeasureScale);
                height = (float)(page.GetPageHeight() / MeasureScale);
            }
        }

        public void Dispose()
        {
            measureReader?.Dispose();
            measureReader = null;
            ownedStream?.Dispose();
        }
    }

    public class PdfPageCollection : IEnumerable<PdfPage>
    {
        private readonly PdfPage[] pages;

        internal PdfPageCollection(PdfDocument document, int count)
        {
            pages = new PdfPage[count];
            for (int i = 0; i < count; i++)
                pages[i] = new PdfPage(document, i);
        }

        public int Count
        {
            get { return pages.Length; }
        }

        public PdfPage this[int index]
        {
            get { return pages[index]; }
        }

        public IEnumerator<PdfPage> GetEnumerator()
        {
            return ((IEnumerable<PdfPage>)pages).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One page. It holds no PDFium handle between calls (each render opens the document at the needed
    /// scale), so disposing it only drops its cached text and the page stays usable.
    /// </summary>
    public class PdfPage : IDisposable
    {
        // Text boxes are read at 4 pixels per point and given back in points.
        private const double TextScale = 4.0;

        private readonly PdfDocument document;
        private bool measured;
        private float width;
        private float height;
        private List<PageCharacter> characters;

        internal PdfPage(PdfDocument document, int index)
        {
            this.document = document;
            PageIndex = index;
        }

        public int PageIndex { get; private set; }

        /// <summary>True once the page has been rendered.</summary>
        public bool IsLoaded { get; private set; }

        /// <summary>Width in points (1/72 inch).</summary>
        public float Width
        {
            get { Measure(); return width; }
        }

        /// <summary>Height in points (1/72 inch).</summary>
        public float Height
        {
            get { Measure(); return height; }
        }

        private void Measure()
        {
            if (measured)
                return;
            document.MeasurePage(PageIndex, out width, out height);
            measured = true;
        }

        /// <summary>
        /// Draws the page, turned by rotate, scaled into the rectangle (x, y, width, height) of the bitmap,
        /// over what the bitmap already holds.
        /// </summary>
        public void Render(PdfBitmap bitmap, int x, int y, int width, int height, PageRotate rotate, RenderFlags flags)
        {
            if (width <= 0 || height <= 0)
                return;
            bool turned = rotate == PageRotate.Rotate90 || rotate == PageRotate.Rotate270;
            int pageWidthPixels = turned ? height : width;
            double scale = pageWidthPixels / (double)Width;
            var docnetFlags = (flags & RenderFlags.FPDF_ANNOT) != 0 ? Docnet.Core.Models.RenderFlags.RenderAnnotations : 0;

            byte[] pixels;
            int sourceWidth;
            int sourceHeight;
            using (var reader = document.OpenReader(scale))
            using (var page = reader.GetPageReader(PageIndex))
            {
                sourceWidth = page.GetPageWidth();
                sourceHeight = page.GetPageHeight();
                pixels = new byte[sourceWidth * sourceHeight * 4];
                page.WriteImageToBuffer(docnetFlags, pixels);
            }
            bitmap.DrawOver(pixels, sourceWidth, sourceHeight, rotate, x, y, width, height);
            IsLoaded = true;
        }

        /// <summary>The characters of the page with their boxes in points, origin top left, y down.</summary>
        internal List<PageCharacter> GetCharacters()
        {
            if (characters != null)
                return characters;
            var list = new List<PageCharacter>();
            using (var reader = document.OpenReader(TextScale))
            using (var page = reader.GetPageReader(PageIndex))
            {
                foreach (var c in page.GetCharacters())
                {
                    list.Add(new PageCharacter(c.Char, c.Box.Left / TextScale, c.Box.Top / TextScale,
                                               c.Box.Right / TextScale, c.Box.Bottom / TextScale));
                }
            }
            characters = list;
            return list;
        }

        public void Dispose()
        {
            characters = null;
        }
    }

    internal struct PageCharacter
    {
        public readonly char Char;
        public readonly double Left;
        public readonly double Top;
        public readonly double Right;
        public readonly double Bottom;

        public PageCharacter(char c, double left, double top, double right, double bottom)
        {
            Char = c;
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public bool IsEmpty
        {
            get { return Right <= Left || Bottom <= Top; }
        }
    }
}
