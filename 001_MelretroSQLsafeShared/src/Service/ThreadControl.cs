namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// Running state of a thread.
    /// </summary>
    public abstract class ThreadControl
    {
        /// <summary>
        /// Lock for stopping flag.
        /// </summary>
        protected readonly object stopLock = new object();

        /// <summary>
        /// Running state of thread.
        /// </summary>
        private bool stopped = true;

        /// <summary>
        /// Shutting down state of thread.
        /// </summary>
        protected bool stopping = false;

        /// <summary>
        /// Get whether the thread is stopped.
        /// </summary>
        public bool Stopped
        {
            // Reads take the same lock as the writers, so a caller never sees a stale value that
            // was cached on another thread.
            get
            {
                // This is the same lock that SetRunning and SetStopped hold, so the flag cannot be
                // read halfway through one of their two-field updates.
                lock (stopLock)
                {
                    return stopped;
                }
            }
        }

        /// <summary>
        /// Get whether the thread is stopping.
        /// </summary>
        public bool Stopping
        {
            // Stopping is true only between a Stop request and the next SetRunning or SetStopped
            // call, because both of those clear it.
            get
            {
                lock (stopLock)
                {
                    return stopping;
                }
            }
        }

        /// <summary>
        /// Set stop indicator.
        /// </summary>
        public virtual void Stop()
        {
            // This only asks the thread to stop; Stopped stays false until the worker itself calls
            // SetStopped. Subclasses that override this should keep setting the flag under
            // stopLock.
            lock (stopLock)
            {
                // The worker is expected to poll Stopping and exit on its own; nothing here
                // interrupts or aborts the thread.
                stopping = true;
            }
        }

        /// <summary>
        /// Set that thread is running.
        /// </summary>
        protected void SetRunning()
        {
            // Both flags change under one lock, so readers never see the thread as running while a
            // stop request is still pending.
            lock (stopLock)
            {
                stopped = false;
                // Clearing stopping here drops any Stop request made before the thread started, so
                // a restarted worker does not exit at once.
                stopping = false;
            }
        }

        /// <summary>
        /// Set that thread is stopped, e.g. killed.
        /// </summary>
        protected void SetStopped()
        {
            // Call this when the worker finishes or is killed. After it runs, Stopped is true and
            // Stopping is false, which matches the initial field values.
            lock (stopLock)
            {
                stopped = true;
                // A finished thread is no longer "stopping", so Stopping reports true only while a
                // shutdown is actually in progress.
                stopping = false;
            }
        }
    }
}
