// Stand-in for IsoNames.CountryNames (package IsoNames, not served here): country names in a
// given language, taken from .NET's region and culture data.
using System;
using System.Globalization;

namespace IsoNames
{
    public static class CountryNames
    {
        /// <summary>
        /// Name of the country with the two-letter ISO code <paramref name="countryCode"/> in the
        /// language of <paramref name="culture"/>. An unknown code throws ArgumentException; a
        /// language for which .NET has no name of that country gives the English name.
        /// </summary>
        public static string GetName(CultureInfo culture, string countryCode)
        {
            if (culture == null)
                throw new ArgumentNullException(nameof(culture));
            if (string.IsNullOrWhiteSpace(countryCode))
                throw new ArgumentNullException(nameof(countryCode));

            RegionInfo region = new RegionInfo(countryCode);
            string language = culture.TwoLetterISOLanguageName;
            if (culture.Equals(CultureInfo.InvariantCulture) || string.Equals(language, "en", StringComparison.OrdinalIgnoreCase))
                return region.EnglishName;

            // The culture "<language>-<country>" names its own country in <language>, e.g.
            // de-FR gives "Frankreich".
            try
            {
                RegionInfo localized = new RegionInfo(language + "-" + region.TwoLetterISORegionName);
                if (!string.IsNullOrWhiteSpace(localized.NativeName))
                    return localized.NativeName;
            }
            catch (ArgumentException)
            {
                // No such culture in .NET's data: fall through.
            }

            // DisplayName is in the UI language of the process.
            if (string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase))
                return region.DisplayName;
            return region.EnglishName;
        }
    }
}
