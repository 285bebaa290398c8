using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

public unsafe class SQLsafeIO : IDisposable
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

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	static extern void* malloc(UIntPtr size);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool ResetEvent(IntPtr handle);

	[DllImport("kernel32.dll")]
	static extern void InitializeCriticalSection(IntPtr criticalSection);

	[DllImport("kernel32.dll")]
	static extern void EnterCriticalSection(IntPtr criticalSection);

	[DllImport("kernel32.dll")]
	static extern void LeaveCriticalSection(IntPtr criticalSection);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool WriteFile(IntPtr file, byte* buffer, uint count, uint* written, void* overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool ReadFile(IntPtr file, byte* buffer, uint count, uint* read, void* overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool GetOverlappedResult(IntPtr file, void* overlapped, out uint transferred, bool wait);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetFilePointerEx(IntPtr file, long distance, IntPtr newPosition, uint moveMethod);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetEndOfFile(IntPtr file);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetFileValidData(IntPtr file, long validDataLength);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

	const int ERROR_IO_PENDING = 997;
	const int ERROR_INVALID_HANDLE = 6;

	/// <summary>
	/// Allocates one 56-byte record per cache (see DisposeInternal): the OVERLAPPED with its event
	/// at offset 16, the pending flag at 20, the status-known event at 24 (signaled: no write is
	/// being issued) and a critical section at 28. filename is given for network files only, which
	/// are reopened under the given account when a write fails with a network error.
	/// </summary>
	public SQLsafeIO(int cacheCount, int overlapLimit, string filename, string username, string password, IoErrorRetrySettings retrySettings)
	{
		this.numOverlaps = cacheCount;
		this.overlapLimit = overlapLimit;
		this.filename = filename;
		this.username = username;
		this.password = password;
		this.retryWaitSeconds = (int)retrySettings.RetryInterval;
		this.secondsPerRetry = (int)retrySettings.RetrySeconds;
		this.totalRetrySeconds = (int)retrySettings.TotalRetrySeconds;
		this.retryMessages = new List<string>();
		this.latencyTimer = new Stopwatch();
		this.overlaps = malloc(new UIntPtr((uint)(cacheCount * 56)));
		for (int i = 0; i < cacheCount; ++i)
		{
			byte* entry = (byte*)overlaps + (i * 56);
			for (int b = 0; b < 56; ++b)
				entry[b] = 0;
			*((int*)(entry + 16)) = (int)CreateEvent(IntPtr.Zero, true, false, null).ToInt64();
			*((int*)(entry + 24)) = (int)CreateEvent(IntPtr.Zero, true, true, null).ToInt64();
			InitializeCriticalSection(new IntPtr(entry + 28));
		}
	}

	/// <summary>
	/// Grows the file to fileGrowSize + *grow bytes and marks them valid, which needs the volume
	/// maintenance privilege. Returns false if any step fails.
	/// </summary>
	public static bool SizeFile(IntPtr handle, long* grow, long fileGrowSize)
	{
		long size = fileGrowSize + *grow;
		return SetFilePointerEx(handle, size, IntPtr.Zero, 0u) && SetEndOfFile(handle) && SetFileValidData(handle, size);
	}

	/// <summary>
	/// Cuts the file at length.
	/// </summary>
	public bool TrimFile(void* handle, long length)
	{
		IntPtr file = new IntPtr(handle);
		return SetFilePointerEx(file, length, IntPtr.Zero, 0u) && SetEndOfFile(file);
	}

	/// <summary>
	/// Starts the write of the cache's stream at *position (advanced by its length). Returns 0, or
	/// the Win32 error once the retries are spent; *handle may be replaced by a reopened file.
	/// </summary>
	public int WriteCacheToFile(void** handle, CACHEENTRY cache, ref long position, bool releaseCache)
	{
		byte* entry = (byte*)overlaps + (cache.CacheID * 56);
		uint length = (uint)cache.Stream.Length;
		int error = 0;
		EnterCriticalSection(new IntPtr(entry + 28));
		try
		{
			ResetEvent(new IntPtr(*((int*)(entry + 24))));
			latencyTimer.Reset();
			latencyTimer.Start();
			do
			{
				*((long*)entry) = 0L;
				*((int*)(entry + 8)) = (int)position;
				*((int*)(entry + 12)) = (int)(position >> 32);
				ResetEvent(new IntPtr(*((int*)(entry + 16))));
				error = WriteFile(new IntPtr(*handle), cache.Pointer, length, null, entry) ? 0 : Marshal.GetLastWin32Error();
				if (error == ERROR_IO_PENDING)
					error = 0;
			}
			while (error != 0 && Retry(handle, error));
			if (error == 0)
			{
				*((int*)(entry + 20)) = 1;
				position += length;
			}
		}
		finally
		{
			SetEvent(new IntPtr(*((int*)(entry + 24))));
			LeaveCriticalSection(new IntPtr(entry + 28));
		}
		return error;
	}

	/// <summary>
	/// Waits for the cache's write to finish. Returns 0, -1 when the handle was closed (the caller
	/// waits for a new one), or the Win32 error; the cache is then written, and released if asked.
	/// </summary>
	public int GetWriteStatus(void** handle, CACHEENTRY cache, bool compressionThread, bool releaseCache)
	{
		byte* entry = (byte*)overlaps + (cache.CacheID * 56);
		int error = 0;
		uint transferred;
		if (*((int*)(entry + 20)) != 0)
		{
			if (!GetOverlappedResult(new IntPtr(*handle), entry, out transferred, true))
			{
				error = Marshal.GetLastWin32Error();
				if (error == ERROR_INVALID_HANDLE)
					return -1;
			}
			*((int*)(entry + 20)) = 0;
		}
		cache.Written = true;
		if (releaseCache)
			cache.Queued = false;
		return error;
	}

	/// <summary>
	/// Reads the cache's stream length from offset into the cache buffer. Returns 0 or the Win32 error.
	/// </summary>
	public int ReadCacheFromFile(void** handle, CACHEENTRY cache, long offset)
	{
		byte* entry = (byte*)overlaps + (cache.CacheID * 56);
		uint length = (uint)cache.Stream.Length;
		uint transferred;
		int error;
		EnterCriticalSection(new IntPtr(entry + 28));
		try
		{
			latencyTimer.Reset();
			latencyTimer.Start();
			do
			{
				*((long*)entry) = 0L;
				*((int*)(entry + 8)) = (int)offset;
				*((int*)(entry + 12)) = (int)(offset >> 32);
				ResetEvent(new IntPtr(*((int*)(entry + 16))));
				error = 0;
				if (!ReadFile(new IntPtr(*handle), cache.Pointer, length, null, entry))
					error = Marshal.GetLastWin32Error();
				if ((error == 0 || error == ERROR_IO_PENDING) && !GetOverlappedResult(new IntPtr(*handle), entry, out transferred, true))
					error = Marshal.GetLastWin32Error();
				else if (error == ERROR_IO_PENDING)
					error = 0;
			}
			while (error != 0 && Retry(handle, error));
		}
		finally
		{
			LeaveCriticalSection(new IntPtr(entry + 28));
		}
		return error;
	}

	/// <summary>
	/// After a network error on a network file, with retries on and their total time not spent:
	/// records a message, waits the retry interval, reconnects the share and reopens the file.
	/// Returns whether to try again.
	/// </summary>
	bool Retry(void** handle, int error)
	{
		if (filename == null || totalRetrySeconds <= 0 || latencyTimer.Elapsed.TotalSeconds >= totalRetrySeconds)
			return false;
		if (error != 64 && error != 1236 && error != 59 && error != 121 && error != 53)
			return false;
		++retryCounter;
		retryMessages.Add(string.Format("Retry {0} after network error {1} on {2}.", retryCounter, error, filename));
		System.Threading.Thread.Sleep(retryWaitSeconds * 1000);
		AuthenticationHelper.InitWNet(filename, username, password);
		// GENERIC_READ | GENERIC_WRITE, shared read/write, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
		IntPtr reopened = CreateFile(filename, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0x40000000u, IntPtr.Zero);
		if (reopened != new IntPtr(-1))
			*handle = reopened.ToPointer();
		return true;
	}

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
			overlaps = null;
			numOverlaps = 0;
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
