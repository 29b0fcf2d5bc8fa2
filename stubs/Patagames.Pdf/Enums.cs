// Stand-in for the enums of Patagames.Pdf.Enums (Pdfium.Net SDK) that the program uses.
using System;

namespace Patagames.Pdf.Enums
{
    /// <summary>Clockwise turn of a page when it is rendered or shown.</summary>
    public enum PageRotate
    {
        Normal = 0,
        Rotate90 = 1,
        Rotate180 = 2,
        Rotate270 = 3
    }

    /// <summary>Options for rendering a page.</summary>
    [Flags]
    public enum RenderFlags
    {
        /// <summary>Draw annotations together with the page content.</summary>
        FPDF_ANNOT = 0x01
    }
}
