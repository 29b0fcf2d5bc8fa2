/*
 * Settings holds two enums whose members carry German captions in Description attributes, with
 * explicit numeric values starting at 0.
 */
using System.Windows;

namespace CysaTia.Classes
{
    public class Settings
    {
        public Settings()
        {
        }

        /// <summary>
        /// Color modes, from automatic through gray and black/white to original; the explicit
        /// values keep stored numbers stable if members are reordered.
        /// </summary>
        public enum enDefaultColorMode
        {
            [System.ComponentModel.Description("Automatisch")]
            automatisch = 0,

            [System.ComponentModel.Description("Grau")]
            grau = 1,

            [System.ComponentModel.Description("Schwarz/Weiß")]
            schwarzweiß = 2,

            [System.ComponentModel.Description("Original")]
            original = 3
        }

        public enum enQuality
        {
            [System.ComponentModel.Description("Sehr hoch")]
            sehrHoch = 0,

            [System.ComponentModel.Description("Hoch")]
            hoch = 1,

            [System.ComponentModel.Description("Mittel")]
            mittel = 2,

            [System.ComponentModel.Description("Niedrig")]
            niedrig = 3,
        }

    }
}
