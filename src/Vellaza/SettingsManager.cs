// Vellaza.SettingsManager and Vellaza.SettingsDialogData, missing from the first commit: the
// program's settings, kept as values in its registry key (HKCU SOFTWARE\PRINOFEN\Vellaza) through
// CysaTia.WindowsRegistry. Written from their callers.
using CysaTia;

namespace Vellaza
{
    public class SettingsDialogData
    {
        /// <summary>
        /// The settings; each is stored under its own name. For the cache settings -1 means cancel,
        /// 0 discard the cached pages, 1 store the cached pages first and 2 add to them;
        /// SettingsEditReadOnlyPDF -1 refuses editing a read-only PDF.
        /// </summary>
        public enum enTyp
        {
            SettingsEditReadOnlyPDF,
            SettingsImagesInCache,
            SettingsPDFImportPDFinScannedPages,
            SettingsPDFImportPDFinScannedPagesScannen,
            SettingsPDFImportScannedPagesNotEmpty
        }
    }

    public static class SettingsManager
    {
        /// <summary>
        /// The program's registry key; null until Load has opened it.
        /// </summary>
        public static WindowsRegistry registry;

        public static void Load()
        {
            WindowsRegistry settings = new WindowsRegistry();
            if (!settings.Open())
            {
                LibFunctions.Tracer.Error("SettingsManager Load Registry Open failed");
                return;
            }
            registry = settings;
        }

        /// <summary>
        /// A value not stored yet reads as its default: 2 (add to the cached pages) for the cache
        /// settings, 1 (allowed) for SettingsEditReadOnlyPDF.
        /// </summary>
        public static int GetIntValue(SettingsDialogData.enTyp typ)
        {
            int nDefault = typ == SettingsDialogData.enTyp.SettingsEditReadOnlyPDF ? 1 : 2;
            if (registry == null)
                return nDefault;
            return registry.DWValue(typ.ToString(), nDefault);
        }
    }
}
