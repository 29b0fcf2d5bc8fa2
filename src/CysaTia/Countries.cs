/*
 * Builds a list of countries from the platform's specific cultures, with one entry per two-letter
 * region code and a name localized to the current UI culture. The constructor fills the list once.
 * It is sorted by name, and then the "DE" entry is moved to the front. GetCountry and
 * GetCountryList both read that sorted list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CysaTia
{
    public class Countries
    {
        public class CountryCell
        {
            public string isoCode { get; set; }
            public string countryName { get; set; }
        }

        private List<CountryCell> _countryList;
        private List<CountryCell> SortedtCountryList;

        public Countries()
        {
            _countryList = new List<CountryCell>();
            SortedtCountryList = new List<CountryCell>();
            loadCountries();
        }

        private void loadCountries()
        {
            try
            {
                foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    RegionInfo r = new RegionInfo(c.Name);

                    // Several cultures share one region (for example de-CH and fr-CH both give
                    // CH), so only the first culture seen adds that code.
                    if (!_countryList.Any(a => a.isoCode == r.TwoLetterISORegionName))
                    {
                        string country = "";
                        try
                        {
                            country = IsoNames.CountryNames.GetName(CultureInfo.CurrentUICulture, r.TwoLetterISORegionName);
                        }
                        catch (Exception)
                        {
                            // If the localized lookup throws, the region's English name is used
                            // instead. Entries whose name ends up blank are skipped.
                            country = r.EnglishName;
                        }

                        if (!string.IsNullOrWhiteSpace(country))
                            _countryList.Add(new CountryCell { isoCode = r.TwoLetterISORegionName, countryName = country });
                    }
                }
                SortedtCountryList = (from CountryCell c in _countryList
                         orderby c.countryName
                         select c).ToList();

                // Single throws when there is no "DE" entry. The catch then logs the exception,
                // and the list stays sorted without that entry moved to the front.
                CountryCell x = (from c in SortedtCountryList
                                 where c.isoCode == "DE"
                                 select c).Single();
                SortedtCountryList.Remove(x);
                SortedtCountryList.Insert(0, x);

            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("AdressDetails loadCountries()", ex);
            }
        }

        public CountryCell GetCountry(string IsoCode)
        {
            // Returns null when no entry has that code. Codes are de-duplicated while loading, so
            // two matches cannot occur.
            return (from c in SortedtCountryList
                    where c.isoCode == IsoCode
                    select c).SingleOrDefault();
        }

        public List<CountryCell> GetCountryList()
        {
            // Returns the internal list itself, so changes a caller makes to it are seen by
            // GetCountry.
            return SortedtCountryList;
        }
    }
}
