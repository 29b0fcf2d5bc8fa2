using LibFunctions;
using System;
using CysaTia;

namespace LibFunctions
{
    /// <summary>
    /// Statusdata
    /// </summary>
    public class StatusData
    {
        /// <summary>
        /// Zeitpunkt des letzten Sync
        /// </summary>
        public DateTime m_tLastSync;

        /// <summary>
        /// Zeitpunkt des letzten Sync-Updates
        /// </summary>
        public DateTime m_tLastSyncUpdate;

        /// <summary>
        ///
        /// Disk used kB Image
        /// </summary>
        public uint m_nkBImage;

        /// <summary>
        /// Disk used kB Stamps
        /// </summary>
        public uint m_nkBStamps;

        /// <summary>
        /// Disk used kB Volltext DB
        /// </summary>
        public uint m_nkBVolltexteDB;

        /// <summary>
        /// Disk used kB DB
        /// </summary>
        public uint m_nkBDB;

        /// <summary>
        /// Zeitpunkt der letzten Ablage
        /// </summary>
        public DateTime m_tLastStore;

        /// <summary>
        /// Documets in App
        /// </summary>
        public uint m_nDocs;

        /// <summary>
        /// Documets local
        /// </summary>
        public ushort m_nDocsLocal;

        /// <summary>
        /// Stempel online
        /// </summary>
        public ushort m_nStamps;

        /// <summary>
        /// Daten zum Empfangen
        /// </summary>
        public ushort m_nToLoad;

        /// <summary>
        /// Daten zum Senden
        /// </summary>
        public ushort m_nToUpload;
    }
}
