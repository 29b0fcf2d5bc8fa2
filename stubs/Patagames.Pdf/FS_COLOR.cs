// Stand-in for Patagames.Pdf.FS_COLOR (Pdfium.Net SDK): an ARGB colour used to fill a PdfBitmap.
namespace Patagames.Pdf
{
    public struct FS_COLOR
    {
        internal readonly int A;
        internal readonly int R;
        internal readonly int G;
        internal readonly int B;

        internal FS_COLOR(int a, int r, int g, int b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public static FS_COLOR White
        {
            get { return new FS_COLOR(255, 255, 255, 255); }
        }
    }
}
