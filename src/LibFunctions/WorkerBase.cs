/*
 * Shared base for background workers that are controlled through flags. Other threads request a
 * state through RequestStop, RequestPause and Continue. The subclass's loop polls _shouldState and
 * keeps _isRunning up to date. RunningState reports only Running or Stopped from that flag. Stop
 * asks for a stop and then polls until the loop reports it has ended.
 */
using System.Threading;

namespace LibFunctions
{
    public class WorkerBase
    {
        public enum ThreadRunningState { Waiting, Running, Stopped, Pause }
        public enum ThreadShouldState { shouldWaiting, shouldRunning, shouldStop, shouldPause }

        /// <summary>
        /// volatile, so a worker loop on another thread sees these writes on its next check without
        /// any locking.
        /// </summary>
        protected volatile ThreadShouldState _shouldState;
        protected volatile bool _isRunning;
        protected string sLastError;

        public WorkerBase()
        {
            _shouldState = ThreadShouldState.shouldWaiting;
            _isRunning = false;
            sLastError = "";
        }

        public void RequestStop()
        {
            _shouldState = ThreadShouldState.shouldStop;
        }

        public void RequestPause()
        {
            _shouldState = ThreadShouldState.shouldPause;
        }

        public void Continue()
        {
            _shouldState = ThreadShouldState.shouldRunning;
        }

        public ThreadRunningState RunningState()
        {
            return _isRunning == false ? ThreadRunningState.Stopped : ThreadRunningState.Running;
        }

        /// <summary>
        /// True for stop or pause. The cloud upload loops check it between files so they can leave
        /// a round early.
        /// </summary>
        public bool shouldAbortAkt()
        {
            return (_shouldState == ThreadShouldState.shouldStop || _shouldState == ThreadShouldState.shouldPause);
        }


        /// <summary>
        /// With the default of 20, the pre-decrement allows at most 19 sleeps of 100 ms, about 1.9
        /// s; a value of 1 or less does not wait at all. On success the request is reset to
        /// shouldWaiting.
        /// </summary>
        public bool Stop(int nMaxRetries = 20)
        {
            _shouldState = ThreadShouldState.shouldStop;
            int nCount = nMaxRetries;

            while (_isRunning && --nCount > 0)
                Thread.Sleep(100);

            if (_isRunning)
            {
                Tracer.Info("WorkerBase Stop Thread failed");
                return false;
            }

            Tracer.Info("WorkerBase Thread stopped");
            _shouldState = ThreadShouldState.shouldWaiting;
            return !_isRunning;
        }

        public string getLastError()
        {
            return sLastError;
        }
    }
}
