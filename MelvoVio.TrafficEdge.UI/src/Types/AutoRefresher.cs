using System;
using System.Threading;
using System.Windows.Forms;

namespace MelvoVio.TrafficEdge.UI.Types
{
    /// <summary>
    /// Wrapper to setup AutoRefresh functionality
    /// </summary>
    /// <remarks>
    /// <para>When a page is not in scope, switching pages will not automatically call Pause.
    /// You must call Pause, on the old object, and Resume, on the new instance.</para>
    /// </remarks>
    public class AutoRefresher : IDisposable
    {
        private System.Threading.Timer timerAutoRefresh;
        private bool isInCallback;
        private bool isInProgress;
        private bool isPaused;
        object sharedLock = new object();
        /// <summary>
        /// -1 means disabled. Passed to Timer.Change as the due time it means infinite, so Resume
        /// leaves the timer stopped.
        /// </summary>
        int autoRefreshInterval = -1;

        /// <summary>
        /// Raised every inteval ms
        /// </summary>
        public event EventHandler Tick;

        /// <summary>
        /// Causes this class to ignore the tick event when it is in progress.
        /// <para>User must set this property.</para>
        /// </summary>
        public bool IsInProgress
        {
            get { return isInProgress; }
            set { isInProgress = value; }
        }

        /// <summary>
        /// Causes this class to ignore the tick event when it is paused.
        /// </summary>
        public bool IsPaused
        {
            get { return isPaused; }
            set { isPaused = value; }
        }

        /// <summary>
        /// Determines if the stimer is running.
        /// </summary>
        public bool IsRunning { get { return timerAutoRefresh != null; } }

        /// <summary>
        /// AutoRefresh interval to the specified milliseconds. -1 prevents the AutoRefresher from running.
        /// </summary>
        public int AutoRefreshInterval
        {
            get { return autoRefreshInterval; }
            set {
                // Zero or negative is stored as -1. The timer is stopped at once unless a tick is
                // running or the refresher is paused; in those cases the next Resume uses -1 and
                // never fires. A positive value only applies at the next Start or Resume.
                if (value <= 0)
                {
                    autoRefreshInterval = -1;
                    if (timerAutoRefresh != null && !isInCallback && !IsPaused)
                        lock (sharedLock)
                        {
                            timerAutoRefresh.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                }
                else
                    autoRefreshInterval = value;
            }
        }
        
        /// <summary>
        /// Callback for the AutoRefreer timer
        /// </summary>
        /// <param name="state">System passed</param>
        void TimerAutoRefresh_TimerCallBack(Object state)
        {
            // Tells the AutoRefreshInterval setter not to touch the timer while Tick runs.
            isInCallback = true;

            if (Tick != null)
                Tick(this, null);

            isInCallback = false;

            // The next tick is armed only after the handler returns, so ticks never overlap.
            // Calling Pause, Stop or Dispose inside Tick, or on another thread while it runs, ends
            // the cycle: Stop and Dispose drop the timer.
            lock (sharedLock)
            {
                if (!IsPaused && timerAutoRefresh != null)
                    Resume();
            }
        }

        #region Start and Stop

        public void Start(int dueTime)
        {
            // Disposing any previous timer first keeps at most one timer alive. It also clears
            // IsPaused.
            Stop();
            lock (sharedLock)
            {
                // A period of Timeout.Infinite makes the timer single-shot, and Resume re-arms it
                // after each tick. A dueTime of 0 fires immediately, and -1 never fires.
                timerAutoRefresh = new System.Threading.Timer(new TimerCallback(TimerAutoRefresh_TimerCallBack),
                                                            null, dueTime, Timeout.Infinite);
            }
        }

        public void Start()
        {
            Start(AutoRefreshInterval);
        }

        public void Stop()
        {
            // Clearing the pause lets a later Start or Resume re-arm the timer.
            IsPaused = false;
            lock (sharedLock)
            {
                if (timerAutoRefresh != null)
                {
                    timerAutoRefresh.Change(Timeout.Infinite, Timeout.Infinite);
                    timerAutoRefresh.Dispose();
                    timerAutoRefresh = null;
                }
            }
        }
        #endregion

        public void Pause()
        {
            IsPaused = true;
            lock (sharedLock)
            {
                if (timerAutoRefresh != null)
                    timerAutoRefresh.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void Resume()
        {
            IsPaused = false;
            lock (sharedLock)
            {
                // After Stop there is no timer, so Start creates one. Start's nested lock on
                // sharedLock is reentrant on the same thread.
                if (timerAutoRefresh != null)
                    timerAutoRefresh.Change(autoRefreshInterval, Timeout.Infinite);
                else
                    Start();
            }
        }
        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (sharedLock)
                {
                    if (timerAutoRefresh != null)
                        timerAutoRefresh.Dispose();
                    // Cleared, so that a tick still running does not re-arm the disposed timer.
                    timerAutoRefresh = null;
                }
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
       
    }
}
