using Melretro.SQLsafe.Shared;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

public unsafe partial class SQLsafeIO : IDisposable
{
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool CloseHandle(IntPtr handle);

	[DllImport("kernel32.dll")]
	static extern void DeleteCriticalSection(IntPtr criticalSection);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern UInt32 WaitForSingleObject(IntPtr handle, UInt32 milliseconds);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetEvent(IntPtr handle);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	static extern void free(void* memory);

	/// <summary>
	/// overlaps is an array of 56-byte native records; each one holds two handles, at offsets 16
	/// and 24, and a critical section at offset 28. All of them must be released before the block
	/// is freed.
	/// </summary>
	void DisposeInternal()
	{
		unsafe
		{
			int i = 0;
			if (0 < numOverlaps)
			{
				int offset = 0;
				do
				{
					byte* entry = (byte*)overlaps + offset;
					// Each handle is read as a 32-bit int, which assumes a 32-bit process layout.
					CloseHandle(new IntPtr(*((int*)(entry + 16)))); // _OVERLAPPED.hEvent
					CloseHandle(new IntPtr(*((int*)(entry + 24))));
					DeleteCriticalSection(new IntPtr(entry + 28));
					++i;
					offset = offset + 56;
				}
				while (i < numOverlaps);
			}
			// release overlaps
			free(overlaps);
		}
	}


	public unsafe UInt32 WaitForStatusKnown(int cacheID, bool wait)
	{
		int waitFor = -1;
		// ~(-1) is 0, so a call with wait false only polls; otherwise 0xFFFFFFFF waits with no
		// time limit.
		if (wait == false)
			waitFor = ~waitFor;
		UInt32 wfso = (UInt32)waitFor;
		// The handle at offset 24 of the entry for this cache id is the event that SetStatusKnown
		// signals.
		UInt32 result = WaitForSingleObject(new IntPtr(*((int*)((byte*)overlaps + (cacheID * 56) + 24))), wfso);
		return result;
	}

	/// <summary>
	/// free up flag for next read, tell status worker to continue processing with next entry in queue
	/// </summary>
	public unsafe void SetStatusKnown(int cacheID)
	{
		// The flag at offset 20 is cleared before the event is set, so a waiter that wakes up
		// always sees it as 0.
		byte* page = (byte*)overlaps + (cacheID * 56);
		*((int*)(page + 20)) = 0;
		SetEvent(new IntPtr(*((int*)(page + 24))));
	}

	/// <summary>
	/// Returns the maximum number of caches located within the IO layer of the backup
	/// </summary>
	public int CacheCount
	{
		get { return numOverlaps; }
	}

	public int OverlapLimit
	{
		get { return overlapLimit; }
	}

	public List<string> RetryMessages
	{
		get { return retryMessages; }
	}

	#region Internal variables

	// Opaque data structures
	unsafe void* overlaps;
	int numOverlaps;
	int overlapLimit;
	private Stopwatch latencyTimer;
	string filename;
	string username;
	string password;
	int retryWaitSeconds;
	int secondsPerRetry;
	int totalRetrySeconds;
	int retryCounter;
	List<string> retryMessages;

	#endregion

	#region IDisposable Members

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
			DisposeInternal();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion
}
