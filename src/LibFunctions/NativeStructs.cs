using System;
using System.Runtime.InteropServices;

// The fixed rows exchanged with the native library TestSharedLibrary.Win32.dll. Each one is
// blittable and sequential and must stay field by field equal to its typedef in
// stubs/TestSharedLibrary/vellaza_lib.h. They are nested where DatabaseMapper.cs finds
// them through its "using static" lines; _CaptureTemplate sits in the namespace for Scanner and
// CaptureTemplate.
namespace LibFunctions
{
    public partial class DeviceConfig
    {
        /// <summary>Device settings as the library stores them; booleans are bytes (0 or 255).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _DeviceConfig
        {
            public byte bAppDataSD;
            public ushort DokumenteLocalApp;
            public ushort DokumenteLocalPublic;
            public ushort StartMode;
            public ushort SyncMode;
            public uint SyncTimeIntervall;
            public byte bUploadNurBeiWLAN;
            public byte bOCRAktiv;
            public ushort BlitzMode;
            public byte bAutomatischAusloesen;
            public ushort JPG_Quality;
            public ushort StampHeight;
            public ushort StampWidth;
            public ushort MaxResultSet;
            public byte CameraAPI;
            public byte EinfuegenModus;
            public ushort MaxLetzeDokumente;
            public byte bDesktopVersionAvailible;
            public byte Analytics;
            public byte PasswordStore;
            public ushort LockTimeout;
            /// <summary>Version stored before an update, 0 when none.</summary>
            public int AppVersion;
            public byte LockMode;
            public uint PDFFormatTeilen;
            public uint PDFFormatStorePublic;
            public uint ExchangeFormat;
            public int BelegLeser;
        }

        /// <summary>Times are seconds since 1970 UTC; m_nToLoad 0xFFFF means unknown.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _StatusData
        {
            public uint m_tLastSync;
            public uint m_tLastSyncUpdate;
            public uint m_nkBImage;
            public uint m_nkBStamps;
            public uint m_nkBVolltexteDB;
            public uint m_nkBDB;
            public uint m_tLastStore;
            public uint m_nDocs;
            public ushort m_nDocsLocal;
            public ushort m_nStamps;
            public ushort m_nToLoad;
            public ushort m_nToUpload;
        }
    }

    public partial struct HistoryRow
    {
        /// <summary>m_AnlageDateTime 0 ends the history. Text: user, device, rest = data.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnHistoryRow
        {
            public uint m_AccessKey;
            public uint m_Sequenz;
            public uint m_AnlageDateTime;
            public ushort m_objectType;
            public ushort m_changeType;
            public ushort m_nLenUser;
            public ushort m_nLenDevice;
        }

        /// <summary>Text: user name (nLenUser), rest = device name.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnInQueueRow
        {
            public uint AccessKey;
            public uint AblageDateTime;
            public uint OpenDateTime;
            public uint RetryDateTime;
            public int nLenUser;
        }

        /// <summary>m_AccessKey uint.MaxValue means none. Text: title, rest = message.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnNotificationRow
        {
            public uint m_AccessKey;
            public uint m_DateTime;
            public ushort m_nLenTitle;
        }

        /// <summary>ID 0 means none. Text: URL (nLenURL), rest = text.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnDynContentItem
        {
            public uint ID;
            public ushort Type;
            public ushort nLenURL;
        }
    }

    public partial class SearchFlags
    {
        /// <summary>
        /// One document row. AccessKey uint.MaxValue ends a result set. Text: partner name, partner
        /// city, title, tags, each cut by its length in UTF-16 units.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnDataRow
        {
            public uint AccessKey;
            public uint AccessKeyPartner;
            public uint Date;
            public uint AblageDateTime;
            public long Betrag;
            public ushort DocType;
            public ushort Flags;
            public ushort nRows;
            public ushort nLenPartnerName;
            public ushort nLenPartnerOrt;
            public ushort nLenBez;
            public ushort nLenTags;
        }

        /// <summary>Text: name (nLenName), rest = city.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnAdressAutoFillRow
        {
            public uint AccessKey;
            public ushort nLenName;
        }

        /// <summary>nStatus bit 0 complete, bit 1 no more data, bit 3 address edited.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _ReturnAnalyzeData
        {
            public int nPage;
            public int nPages;
            public int nAdressDetails;
            public int nRechnNrDetails;
            public int nDatumDetails;
            public int nBetragDetails;
            public int nTemplateDetails;
            public int nStatus;
            public ushort nLenRechnNr;
            public ushort nLenVerwendungsZweck;
            public ushort nLenEmpfaenger;
            public ushort nLenTemplateDetails;
        }
    }

    /// <summary>Scan settings handed to the scanner functions of the library.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _CaptureTemplate
    {
        public ushort width;
        public ushort height;
        public ushort mAspectRatioWidth;
        public ushort mAspectRatioHeight;
        public short ColorMode;
        public ushort AufloesungDPI;
        public ushort Quelle;
        public short Helligkeit;
        public short Kontrast;
        public ushort DocType;
        public ushort JPG_Quality;
        public byte BlitzMode;
        public byte EmptyPageDetection;
    }
}
