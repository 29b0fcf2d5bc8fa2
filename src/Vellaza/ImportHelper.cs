// Written from its callers (the type was missing): the pixel size at which a PDF page is rendered
// for import.
using System;
using System.Windows;

namespace Vellaza
{
    public static class ImportHelper
    {
        /// <summary>
        /// Import resolution; the same 200 dpi as the Windows 10 PDF import renders at.
        /// </summary>
        private const int importDPI = 200;

        /// <summary>
        /// Longest side of an imported page in pixels, as for the pages of the Windows 10 import.
        /// </summary>
        private const int maxImportSize = 4000;

        /// <summary>
        /// Turns a page size in PDF points (1/72 inch) into pixels at the import resolution. A
        /// longer side beyond the maximum is scaled down to it, keeping the aspect ratio; A4
        /// (595 x 842 pt) gives 1652 x 2338.
        /// </summary>
        public static Size ScaleSizeToImportSize(int width, int height)
        {
            double newWidth = width * importDPI / 72.0;
            double newHeight = height * importDPI / 72.0;
            double scale = Math.Min(1.0, maxImportSize / Math.Max(newWidth, newHeight));
            return new Size((int)(newWidth * scale), (int)(newHeight * scale));
        }
    }
}
