using System;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
	[Serializable]
	public class Sync<T>
	{
		private readonly object syncRoot;
		/// <summary>
		/// Reads and writes of this field take no lock. Only SyncValue locks.
		/// </summary>
		public T Value;

		/// <summary>
		/// Initializes a new instance of the <see cref="Sync&lt;T&gt;"/> class.
		/// </summary>
		public Sync()
		{
			syncRoot = new object();
			Value = default( T );
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="Sync&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="value">Initial value.</param>
		public Sync( T value )
		{
			syncRoot = new object();
			Value = value;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="Sync&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="value">Initial value.</param>
		/// <param name="syncRoot">Synchronization root to use.</param>
		public Sync( T value, object syncRoot )
		{
			// Passing one root to several cells makes them share a single lock and a single
			// signal.
			this.syncRoot = syncRoot;
			Value = value;
		}

		/// <summary>
		/// Gets or sets the synchronized value.
		/// </summary>
		/// <value>The value kept by this cell.</value>
		public T SyncValue
		{
			get
			{
				lock ( SyncRoot )
				{
					return Value;
				}
			}
			set
			{
				lock ( SyncRoot )
				{
					Value = value;
				}
			}
		}
		/// <summary>
		/// Gets the syncronization root for this cell.
		/// </summary>
		/// <value>The synchronization root for this cell.</value>
		public object SyncRoot
		{
			get
			{
				return syncRoot;
			}
		}
		/// <summary>
		/// Waits until a signal is sent to this instance.
		/// </summary>
		public void Wait()
		{
			lock ( syncRoot )
			{
				// Monitor.Wait releases the lock while waiting and takes it back before returning.
				// A Pulse sent while nobody waits is not remembered.
				Monitor.Wait( syncRoot );
			}
		}
		/// <summary>
		/// Waits for the specified time to elapse or a signal to be sent to this instance.
		/// </summary>
		/// <param name="millisecondsTimeout">Time to wait in ms.</param>
		public void Wait( int millisecondsTimeout )
		{
			lock ( syncRoot )
			{
				// Returns on timeout as well as on a signal. The result is discarded, so callers
				// cannot tell which happened.
				Monitor.Wait( syncRoot, millisecondsTimeout );
			}
		}
		/// <summary>
		/// Sends a signal to single waiting on this cell.
		/// </summary>
		public void Pulse()
		{
			lock ( syncRoot )
			{
				Monitor.Pulse( syncRoot );
			}
		}
		/// <summary>
		/// Sends a signal to all waiting on this cell.
		/// </summary>
		public void PulseAll()
		{
			lock ( syncRoot )
			{
				Monitor.PulseAll( syncRoot );
			}
		}
		/// <summary>
		/// Try to obtain exclusive lock over this instance without waiting and blocking.
		/// </summary>
		/// <returns>
		/// Whether the lock was acqured.
		/// </returns>
		public bool TryEnter()
		{
			// On success the lock stays held. The caller must call Monitor.Exit(SyncRoot) on the
			// same thread.
			return Monitor.TryEnter( syncRoot );
		}
		/// <summary>
		/// Obtains exclusive lock over this instance until the returned object is disposed.
		/// </summary>
		/// <returns>The object that releases the lock when disposed.</returns>
		public IDisposable Lock()
		{
			Monitor.Enter( syncRoot );
			return new Locker( syncRoot );
		}

		private sealed class Locker : IDisposable
		{
			private object syncRoot;

			public Locker( object syncRoot )
			{
				this.syncRoot = syncRoot;
			}

			public void Dispose()
			{
				object root = Interlocked.Exchange( ref syncRoot, null );
				if ( root != null )
					Monitor.Exit( root );
			}
		}

		public override string ToString()
		{
			T v = SyncValue;
			if ( v == null )
				return string.Empty;

			return v.ToString();
		}

		/// <summary>
		/// Implements the implicit operator <typeparamref name="T"/> to <see cref="Sync&lt;T&gt;"/>.
		/// </summary>
		/// <param name="value"><typeparamref name="T"/> value instance.</param>
		/// <returns>User convertion of <paramref name="value"/> into <see cref="Sync&lt;T&gt;"/> object.</returns>
		public static implicit operator Sync<T>( T value )
		{
			// Each conversion creates a new cell with its own lock. Assigning a T to a Sync<T>
			// variable replaces the cell instead of updating it, and threads waiting on the old
			// cell are not signalled.
			return new Sync<T>( value );
		}
		/// <summary>
		/// Implements the implicit operator <see cref="Sync&lt;T&gt;"/> to <typeparamref name="T"/>.
		/// </summary>
		/// <param name="value"><see cref="Sync&lt;T&gt;"/> object instance.</param>
		/// <returns>User convertion of <paramref name="value"/> into <typeparamref name="T"/> value.</returns>
		public static implicit operator T( Sync<T> value )
		{
			// A null cell throws NullReferenceException here.
			return value.SyncValue;
		}
	}
}
