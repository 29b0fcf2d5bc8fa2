/*
 * Holds position, size, confidence and flags for one OCR word, and copies them from another
 * OCRWord or from the _OCRWord interop value, either unchanged or scaled by x and y factors.
 */
using System;

namespace LibFunctions
{
    /// <summary>
    /// Alle OCR-Daten, die für 1 Wort innerhalb eines Textfeldes gebraucht werden.
    /// </summary>
    public class OCRWord
    {
        /// <summary>
        /// Scaled by the y factor in the scaling constructor.
        /// </summary>
        public ushort Baseline;
        /// <summary>
        /// Left and Right are scaled by the x factor.
        /// </summary>
        public ushort Left;
        public ushort Right;
        /// <summary>
        /// Copied without scaling.
        /// </summary>
        public byte Genauigkeit;
        public byte FontSize;
        public byte Flags;
        /// <summary>
        /// Only SetValue fills it; both _OCRWord constructors leave it null.
        /// </summary>
        public string sText;

        /// <summary>
        /// Copies every field, the text included, so this word takes all of other's values.
        /// </summary>
        public void SetValue(OCRWord other)
        {
            Baseline = other.Baseline;
            Left = other.Left;
            Right = other.Right;
            Genauigkeit = other.Genauigkeit;
            FontSize = other.FontSize;
            Flags = other.Flags;
            sText = other.sText;
        }

        /// <summary>
        /// All numbers start at zero and sText at null.
        /// </summary>
        public OCRWord()
        {
            Baseline = 0;
            Left = 0;
            Right = 0;
            Genauigkeit = 0;
            FontSize = 0;
            Flags = 0;
        }

        /// <summary>
        /// Konstruktor Übernahme aus PInvoke Schnittstelle
        /// </summary>
        /// <param name="other">Quelle</param>
        public OCRWord(_OCRWord other)
        {
            Baseline = other.m_Baseline;
            Left = other.m_Left;
            Right = other.m_Right;
            Genauigkeit = other.m_Genauigkeit;
            FontSize = other.m_FontSize;
            Flags = other.m_Flags;
        }

        /// <summary>
        /// Umwandlung in DWORD-Schnittstelle
        /// </summary>
        /// <param name="xdFaktor"></param>
        /// <param name="ydFaktor"></param>
        /// <returns></returns>
        public OCRWord(_OCRWord other, double xdFaktor, double ydFaktor)
        {
            // The casts drop the fraction: with ydFaktor 0.75, a baseline of 101 gives 75.75 and
            // is stored as 75. Values above 65535 do not fit in ushort.
            Baseline = (ushort)(other.m_Baseline * ydFaktor);
            Left = (ushort)(other.m_Left * xdFaktor);
            Right = (ushort)(other.m_Right * xdFaktor);
            Genauigkeit = other.m_Genauigkeit;
            // The font size follows the y factor and must stay within 255 to fit in byte.
            FontSize = (byte)(other.m_FontSize * ydFaktor);
            Flags = other.m_Flags;
        }
    }
}
