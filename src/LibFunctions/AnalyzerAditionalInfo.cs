namespace LibFunctions
{
    /// <summary>
    /// AnalyzerAditionalInfo
    /// </summary>
    public class AnalyzerAditionalInfo
    {
        /// <summary>
        /// Rechnungsnummer aus der Analyse
        /// </summary>
        public string sRechnNr;

        /// <summary>
        /// Verwendungszweck aus der Analyse
        /// </summary>
        public string sVerwendungsZweck;

        /// <summary>
        /// Empfäger aus der Analyse
        /// </summary>
        public string sEmpfaenger;

        /// <summary>
        /// Template Detail 
        /// </summary>
        public string sTemplateDetails;
    }
}
