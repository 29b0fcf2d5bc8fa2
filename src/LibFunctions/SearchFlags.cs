namespace LibFunctions
{
    /// <summary>
    /// Data Class für SearchFlags
    /// 0 = reserviert
    /// 1 = bSteuerelevant
    /// 2 = bBezahlt
    /// </summary>
    public partial class SearchFlags
    {
        /// <summary>
        /// Bit values line up with the Flags bits stored in the database. Flags holds the
        /// document's values and SearchValid marks which of them the search filter applies.
        /// </summary>
        private static uint MaskFlagsSteuerRelevant = 0x0001;
        private static uint MaskFlagsBezahlt = 0x0002;

        /// <summary>
        /// Flags des Dokuments
        /// </summary>
        public uint Flags;

        /// <summary>
        /// Tells all Flags valid in filter for search
        /// </summary>
        public uint SearchValid;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public SearchFlags()
        {
            // Zero means no flags set and no flag used in a filter.
            Flags = 0;
            SearchValid = 0;
        }

        /// <summary>
        /// Indentor für das Bit in der Datenbank
        /// bSteuerRelevant
        /// </summary>
        public bool IsSteuerRelevant
        {
            get
            {
                return (Flags & MaskFlagsSteuerRelevant) != 0;
            }

            set
            {
                // Clearing the mask first keeps the addition from carrying into another bit.
                // Example: Flags 3 with value false gives 2.
                Flags = (Flags & ~MaskFlagsSteuerRelevant) + (value ? MaskFlagsSteuerRelevant : 0);
            }
        }

        /// <summary>
        /// Bit in suche gültig
        /// </summary>
        public bool SearchSteuerRelevant
        {
            get
            {
                return (SearchValid & MaskFlagsSteuerRelevant) != 0;
            }

            set
            {
                // A set bit in SearchValid tells the search to compare this flag; a clear bit
                // means the flag is ignored.
                SearchValid = (SearchValid & ~MaskFlagsSteuerRelevant) + (value ? MaskFlagsSteuerRelevant : 0);
            }
        }

        /// <summary>
        /// Indentor für das Bit in der Datenbank
        /// bBezahlt
        /// </summary>
        public bool IsBezahlt
        {
            get
            {
                return (Flags & MaskFlagsBezahlt) != 0;
            }

            set
            {
                // Same clear-then-add update as IsSteuerRelevant, applied to bit 1.
                Flags = (Flags & ~MaskFlagsBezahlt) + (value ? MaskFlagsBezahlt : 0);
            }
        }

        /// <summary>
        /// Bit in suche gültig
        /// </summary>
        public bool SearchBezahlt
        {
            get
            {
                return (SearchValid & MaskFlagsBezahlt) != 0;
            }

            set
            {
                // Independent of IsBezahlt, so a filter can ask for unpaid documents by setting
                // this while IsBezahlt stays false.
                SearchValid = (SearchValid & ~MaskFlagsBezahlt) + (value ? MaskFlagsBezahlt : 0);
            }
        }
    }
}
