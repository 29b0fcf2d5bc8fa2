using Vellaza;
using System;

namespace LibFunctions
{
    /// <summary>
    /// Event für Datenveränderungen in der Datenbank
    /// </summary>
    public class UpdateDataEventArgs : EventArgs
    {
        /// <summary>
        /// Konstruktor für Mode UpdateDB
        /// </summary>
        public UpdateDataEventArgs()
        {
            // AccessKey 0 in this mode means the change is not tied to a single document.
            Mode = enMode.UpdateDB;
            AccessKey = 0;
        }

        /// <summary>
        /// im Mode UpdateDokumente wird diese wert auf den accesskey des Dokuments (in der Datenbank festgelegt)
        /// </summary>
        public UpdateDataEventArgs(uint nAccessKey)
        {
            // The key names the changed document; receivers should check Mode before using
            // AccessKey.
            Mode = enMode.UpdateDokumente;
            AccessKey = nAccessKey;
        }

        /// <summary>
        /// Datenbankzugriffsparameter
        /// </summary>
        public enum enMode
        {
            /// <summary>will UpdateDB</summary>
            UpdateDB,
            /// <summary>will UpdateDokumente</summary>
            UpdateDokumente
        } ;

        /// <summary>
        /// Db Operation
        /// </summary>
        public enMode Mode { get; set; }

        /// <summary>
        /// Accesskey des Datensatzes
        /// </summary>
        public uint AccessKey { get; set; }
    }
}
