/*
 * Tracks the current search phase and lets a running autofill or search be stopped through the
 * database manager.
 */
using System;

namespace CysaTia
{
    class SearchHandler
    {
        public enum enSearchMode { enWait, enAutofill, enSearch, enCanceled };
        public enSearchMode SearchMode = enSearchMode.enWait;

        private bool SearchIsRunning => (SearchMode == enSearchMode.enAutofill || SearchMode == enSearchMode.enSearch);

        // Methods --------------------------

        public void CancelSearch()
        {
            try
            {
                // Only the autofill and search phases can be aborted, so in wait or canceled mode
                // the call does nothing. If the abort throws, the mode is left unchanged.
                if (SearchIsRunning)
                {
                    App.databaseManager.SearchAutofillAbort();
                    SearchMode = enSearchMode.enCanceled;
                    return;
                }
            } 
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("SearchHandler CancelSearch", ex);
            }
        }
    }
}
