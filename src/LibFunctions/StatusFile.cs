// Written from its callers (the type was missing): the bits of the value
// ImageManager.ExistsFileLocalDocument returns for a document.
using System;

namespace LibFunctions
{
    [Flags]
    public enum StatusFile : uint
    {
        /// <summary>Dokumentdatei liegt lokal vor</summary>
        local = 1,
        /// <summary>Vorschaubild (Stamp) liegt vor</summary>
        stamp = 2,
        /// <summary>Datei liegt im cloudUploadCache und wartet auf das Hochladen</summary>
        upload = 4
    }
}
