/*
 * Background OCR worker. DoWork waits up to about 11 s for App.imageManager to appear. It then
 * calls ReadOCR every 20 ms whenever OCR is enabled in the device configuration, until a stop is
 * requested.
 */
using System.Security.Cryptography;
using System.Threading;
using CysaTia;

namespace LibFunctions
{
    public class WorkerOCR : WorkerBase
    {
        private string sOCRPath;

        public WorkerOCR(string sAppPath)
        {
            sOCRPath = sAppPath + "/OCRQueue";
            Tracer.Info("WorkerOCR Constructor");
        }


        /// <summary>
        /// _isRunning is set before waiting, so Stop sees the worker as running even during
        /// start-up, and a second call is refused.
        /// </summary>
        public void DoWork()
        {
            if (_isRunning)
            {
                Tracer.Error("FATAL ERROR WorkerOCR läuft bereits");
                return;
            }

            Tracer.Info("WorkerOCR DoWork");
            _isRunning = true;
            int nTimeout = 10;
            // nTimeout is checked after each 1 s sleep and fails once the post-decrement reads 0.
            // That happens after the eleventh sleep.
            while (App.imageManager == null)
            {
                Thread.Sleep(1000);
                if (nTimeout-- <= 0)
                {
                    Tracer.Error("FATAL ERROR  App.imageManager == null WorkerOCR kann nicht gestartet werden");
                    _isRunning = false;
                    return;
                }
            }


            // Only a stop request ends this loop. When OCR is disabled, the loop keeps polling
            // every 20 ms.
            while (_shouldState != ThreadShouldState.shouldStop)
            {
                if (App.databaseManager.deviceConfig.bOCRAktiv)
                {
                    App.imageManager.ReadOCR();
                }

                Thread.Sleep(20);
            }

            _isRunning = false;
            Tracer.Info("WorkerOCR DoWork Exit");
        }
    }
}
