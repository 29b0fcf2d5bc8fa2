// Written from its caller (the type was missing): the tabs of the main toolbar, enumerated by
// ViewMainTabs with the header text from each value's Description.
using System.ComponentModel;

namespace CysaTia
{
    public enum MainTabs
    {
        [Description("Letzte Dokumente")]
        LetzteDokumente,
        [Description("Eingang")]
        Eingang,
        [Description("Scannen")]
        Scannen,
        [Description("Import")]
        Import,
        [Description("Suchen")]
        Suchen,
        [Description("Schlagwörter")]
        Schlagwoerter,
        [Description("Dokumententypen")]
        Dokumententypen,
        [Description("Adressen")]
        Adressen,
        [Description("Einstellungen")]
        Einstellungen,
        [Description("Mehr")]
        Mehr
    }
}
