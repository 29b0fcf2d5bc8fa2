// Stand-in for Patagames.Pdf.Net.PdfCommon (Pdfium.Net SDK): starts the PDF engine once per process.
// The engine here is the open PDFium build of Docnet.Core, which needs no licence key.
using Docnet.Core;

namespace Patagames.Pdf.Net
{
    public static class PdfCommon
    {
        public static bool IsInitialize { get; private set; }

        /// <summary>Loads the native PDFium library. The key and paths are not needed by it.</summary>
        public static void Initialize(string licenseKey, string specificPath, string iccPath)
        {
            // DocLib.Instance loads pdfium and initialises it (FPDF_InitLibrary).
            var lib = DocLib.Instance;
            IsInitialize = lib != null;
        }
    }
}
