/*
 * A manual-reset event built on Monitor: Set raises a flag under the lock and wakes all waiters,
 * and the flag stays raised until Reset. Passing a syncRoot makes waits share that lock with other
 * code.
 */
using System;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
	public sealed class ManualResetEventSlim
	{
		object sync;
		bool signaled;

		public ManualResetEventSlim()
			: this(false, new object()) { }

		public ManualResetEventSlim(bool initialState)
			: this(initialState, new object()) { }

		public ManualResetEventSlim(bool initialState, object syncRoot)
		{
			this.sync = syncRoot;
			signaled = initialState;
		}

		public void WaitOne()
		{
			lock (sync)
			{
				while (!signaled)
				{
					// Rechecks the flag at least every 10 ms and returns only once it is set.
					Monitor.Wait(sync, 10);
				}
			}
		}

		public bool WaitOne(int millisecondTimeout)
		{
			lock (sync)
			{
				if (!signaled)
				{
					// Waits at most once, so it can return false if Reset ran before this waiter
					// got the lock back.
					Monitor.Wait(sync, millisecondTimeout);
				}
				return signaled;
			}
		}

		public bool WaitOne(TimeSpan timeout)
		{
			lock (sync)
			{
				if (!signaled)
				{
					Monitor.Wait(sync, timeout);
				}
				return signaled;
			}
		}

		public void Set()
		{
			lock (sync)
			{
				signaled = true;
				Monitor.PulseAll(sync);
			}
		}

		public void Reset()
		{
			lock (sync)
			{
				signaled = false;
			}
		}

		public void Close()
		{
		}
	}
}
