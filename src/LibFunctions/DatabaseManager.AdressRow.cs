/*
 * The header of an address row from the database layer: an access key, a type, a timestamp and the
 * lengths of twelve strings stored after it.
 */
using System;

namespace LibFunctions
{
    public unsafe partial class DatabaseManager
        {
        public struct _ReturnAdressRow
        {
            /// <summary>
            /// uint.MaxValue here marks an empty row, which IsEmpty checks; field order and types
            /// define the header layout that the trailing string data follows.
            /// </summary>
            public uint AccessKey;
            public ushort Type;
            public UInt32 AnlageDateTime;
            public ushort nLenName1;
            public ushort nLenName2;
            public ushort nLenName3;
            public ushort nLenLand;
            public ushort nLenPLZ;
            public ushort nLenOrt;
            public ushort nLenStrasse;
            public ushort nLenEmail;
            public ushort nLenTelefon;
            public ushort nLenKundenNr;
            public ushort nLenBankverbindung;
            public ushort nLenWebSite;
            // dann ganz normal: char arStrings[]
            // folgt dahinter ein bool (1 byte) für den status
            public bool IsEmpty => AccessKey == uint.MaxValue;
        };
    }
}
