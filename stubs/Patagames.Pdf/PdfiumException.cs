// Stand-in for Patagames.Pdf.Net.Exceptions.PdfiumException (Pdfium.Net SDK): a document could not be
// opened by PDFium. A missing or wrong password keeps Exception's own HResult (0x80131500), which the
// program takes as "ask for the password"; every other failure carries E_FAIL.
using System;

namespace Patagames.Pdf.Net.Exceptions
{
    public class PdfiumException : Exception
    {
        internal PdfiumException(string message, bool passwordError, Exception inner)
            : base(message, inner)
        {
            if (!passwordError)
                HResult = unchecked((int)0x80004005);
        }
    }
}
