/*
 * Holds the index data collected for one document as plain settable properties: text values, a
 * partner access key, a document type and ID, a document date, status flags, page counters and two
 * LibFunctions info objects. No logic runs here.
 */
using LibFunctions;
using System;

namespace CysaTia
{
    public class DetectedIndexInfos
    {
        public string Bez { get; set; }
        public string Betrag { get; set; }
        public string Partner { get; set; }
        public UInt32 AccessKeyPartner { get; set; }
        public string DokTyp { get; set; }
        public Int32 DokTypID { get; set; }
        public string Tags { get; set; }
        public DateTime DokDat { get; set; }
        public bool IsValid { get; set; }
        public bool bSteuerRelevant { get; set; }
        public bool UserHasSelectedItems { get; set; }
        public bool AdressChanged { get; set; }
        public bool IsComplete { get; set; }
        public bool NoMoreData { get; set; }
        public string sTemplateDetails { get; set; }
        /// <summary>
        /// These two are public fields, not properties, and start as their type's default value.
        /// </summary>
        public LibFunctions.AdressInfo ReadAdressInfo;
        public LibFunctions.AnalyzerAditionalInfo AnalyzerAditionalInfo;
        public bool AdressCleared { get; set; }
        public int CurrentPage { get; set; }
        public int CountPagesAnalyzed { get; set; }
    }

}
