/*
 * Runs a caller-supplied action on one lazily started background thread, collapsing requests that
 * arrive while it is busy into a single run with the newest state. DoWork stores the state, bumps
 * a request counter and pulses a shared monitor. The worker thread holds that monitor except while
 * running the action or waiting, and takes the latest state each time it wakes. When requests pile
 * up during a run, one extra run follows at once, then the thread sleeps for the separation;
 * Dispose sets a flag and keeps waking the thread until it exits.
 */
using System;
using System.Threading;


namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// This class handles schedule the operation until the next separation is conducted.</summary>
    ///
    /// <typeparam name="TState">The type which contains the data required to perform the action.</typeparam>
    public sealed partial class ReentrantWorker<TState> : IDisposable
    {
        #region Nested Types

        /// <summary>
        /// Requests counts DoWork calls since the worker last took the state, and State keeps only
        /// the newest value; both change under SyncRoot.
        /// </summary>
        private sealed class ReentrantState<T>
        {
            public volatile uint Requests;
            public readonly object SyncRoot = new object();
            public T State = default(T);
        }

        #endregion

        #region Fields

        private readonly string name;
        private readonly Action<TState> workerAction;
        private readonly TimeSpan seperation;
        /// <summary>
        /// Its SyncRoot keeps Initialize and Dispose from starting and tearing down the thread at
        /// the same time.
        /// </summary>
        private readonly Sync<Thread> worker = new Sync<Thread>();
        private readonly ReentrantState<TState> workerState = new ReentrantState<TState>();
        private volatile bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of the ReentrantWorker.</summary>
        ///
        /// <param name="name">The name of the worker.</param>
        /// <param name="seperation">The time between worker operations.</param>
        /// <param name="action">The operation that will be conducted by the worker.</param>
        public ReentrantWorker(string name, TimeSpan seperation, Action<TState> action)
        {
            this.name = name;
            this.seperation = seperation;
            this.workerAction = action;
        }

        #endregion  // Constructor

        #region Private Methods

        /// <summary>
        /// Intialize the thread.</summary>
        private void Initialize()
        {
            lock (this.worker.SyncRoot)
            {
                if (worker.Value != null)
                    return;
                // Initialize holds startSync while the thread starts and releases it only inside
                // Monitor.Wait, so the thread's Pulse cannot come before the Wait. On return the
                // worker already owns workerState.SyncRoot, so a following DoWork blocks until the
                // worker waits and its Pulse is not lost.
                object startSync = new object();
                lock (startSync)
                {
                    worker.Value = ThreadSpawner.StartBackground(this.name, () =>
                                                                    {
                                                                        Monitor.Enter(this.workerState.SyncRoot);
                                                                        // Pulsed before the disposed check, so Initialize is
                                                                        // released even when Dispose came first.
                                                                        lock (startSync)
                                                                            Monitor.Pulse(startSync);
                                                                        while (!disposed)
                                                                        {
                                                                            while (this.workerState.Requests > 0)
                                                                            {
                                                                                // State is taken and the counter reset under the
                                                                                // lock, which is then dropped so DoWork callers are
                                                                                // not blocked during the action.
                                                                                TState state = this.workerState.State;
                                                                                this.workerState.Requests = 0;
                                                                                Monitor.Exit(this.workerState.SyncRoot);
                                                                                try
                                                                                {
                                                                                    this.workerAction(state);

                                                                                    // Requests that came in during the run collapse into
                                                                                    // one more run with the latest state. Example:
                                                                                    // DoWork(a) starts a run; DoWork(b) and DoWork(c)
                                                                                    // arrive meanwhile; after a finishes, c runs once, b
                                                                                    // never runs, and the thread then sleeps.
                                                                                    bool moreRequests;
                                                                                    lock (this.workerState.SyncRoot)
                                                                                    {
                                                                                        moreRequests = this.workerState.Requests != 0;
                                                                                        this.workerState.Requests = 0;
                                                                                        state = this.workerState.State;
                                                                                    }
                                                                                    if (moreRequests)
                                                                                    {
                                                                                        this.workerAction(state);
                                                                                        Logger.DebugFormat("Not doing again for {0} seconds...", this.seperation.TotalSeconds);
                                                                                        // The sleep follows only a back-to-back second run;
                                                                                        // a single run goes straight back to checking
                                                                                        // Requests, and calls made during the sleep are
                                                                                        // served after it.
                                                                                        Thread.Sleep(this.seperation);
                                                                                    }
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    // An exception from either run is logged and
                                                                                    // swallowed; the outer loop re-checks Requests, so
                                                                                    // pending work still runs.
                                                                                    Logger.DebugFormat("Exception caught while executing {0}.  Message: {1}",
                                                                                                                               this.workerAction.Method.Name,
                                                                                                                               ArgumentHelper.GetAllExceptionMessages(ex));
                                                                                }
                                                                                // Re-entering the lock before the loop test makes
                                                                                // the check of Requests and the following Wait
                                                                                // atomic against DoWork's increment and Pulse.
                                                                                Monitor.Enter(this.workerState.SyncRoot);
                                                                            }

                                                                            // Wait releases the lock until DoWork or Dispose
                                                                            // pulses; disposed is checked again on each wake.
                                                                            Monitor.Wait(this.workerState.SyncRoot);
                                                                        }
                                                                        Monitor.Exit(this.workerState.SyncRoot);
                                                                        return;
                                                                    });
                    Monitor.Wait(startSync);
                }
            }
        }

        #endregion  // Private Methods

        #region Methods
        /// <summary>
        /// Start a do work thread.</summary>
        ///
        /// <param name="state">The state parameters needed to conduct the action.</param>
        public void DoWork(TState state)
        {
            if (this.disposed)
                throw new ObjectDisposedException("ReentrantWorker");
            // The first call after construction starts the thread; later calls find it running and
            // return at once.
            this.Initialize();
            lock (this.workerState.SyncRoot)
            {
                this.workerState.State = state;
                // The increment happens under the lock, so the worker's read-and-reset cannot lose
                // a call, while State replaces any state not yet taken.
                this.workerState.Requests++;
                Monitor.Pulse(this.workerState.SyncRoot);
            }
        }

        /// <summary>
        /// Dispose the worker.</summary>
        public void Dispose()
        {
            // The flag is set first so the worker leaves its loop at its next wake.
            this.disposed = true;
            lock (this.worker.SyncRoot)
            {
                if (this.worker.Value != null)
                {
                    // Each 500 ms timeout clears pending requests and pulses the worker out of
                    // Wait; a thread still inside the action or its sleep is waited for until that
                    // ends.
                    while (!this.worker.Value.Join(500))
                    {
                        lock (this.workerState.SyncRoot)
                        {
                            this.workerState.Requests = 0;
                            Monitor.Pulse(this.workerState.SyncRoot);
                        }
                    }

                    Logger.DebugFormat(DebugFlag.ServiceLevel2, "Exited worker thread \"{0}.\"", this.worker.Value.Name);
                    this.worker.Value = null;
                }
            }
        }
        #endregion
    }
}
