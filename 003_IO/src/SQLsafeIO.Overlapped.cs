using Melretro.SQLsafe.Shared.Service.Backup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The overlapped-write half of SQLsafeIO: the backup archive stream writes its caches through
/// it when the archive file is opened for asynchronous IO. Each cache has one 56-byte native
/// record in overlaps: the OVERLAPPED (event at offset 16), a write-pending flag at 20, the
/// status-known event at 24 and a critical section at 28.
/// </summary>
public unsafe partial class SQLsafeIO
{
	const int OverlapRecordSize = 56;
	const int ERROR_IO_PENDING = 997;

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
	static extern bool ReadFile(IntPtr file, byte* buffer, uint count, out uint done, byte* overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool WriteFile(IntPtr file, byte* buffer, uint count, out uint done, byte* overlapped);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool GetOverlappedResult(IntPtr file, byte* overlapped, out uint done, bool wait);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetFilePointerEx(IntPtr file, long distance, out long newPosition, uint moveMethod);

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetEndOfFile(IntPtr file);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	static extern void* calloc(UIntPtr count, UIntPtr size);

	/// <summary>
	/// Allocates one overlapped record per cache. The file name, user and password name the
	/// network file the archive writes to (null for a local file); the retry settings say how
	/// long a failed write is retried.
	/// </summary>
	public SQLsafeIO(int cacheCount, int overlapCount, string filename, string username, string password, IoErrorRetrySettings retrySettings)
	{
		numOverlaps = cacheCount;
		overlapLimit = overlapCount;
		this.filename = filename;
		this.username = username;
		this.password = password;
		retryWaitSeconds = (int)retrySettings.RetryInterval;
		secondsPerRetry = (int)retrySettings.RetrySeconds;
		totalRetrySeconds = (int)retrySettings.TotalRetrySeconds;
		retryMessages = new List<string>();
		latencyTimer = new Stopwatch();
		overlaps = calloc((UIntPtr)numOverlaps, (UIntPtr)OverlapRecordSize);
		for (int i = 0; i < numOverlaps; i++)
		{
			byte* entry = Record(i);
			*((int*)(entry + 16)) = CreateEvent(IntPtr.Zero, true, false, null).ToInt32();
			// Signalled while no write is pending, so WaitForStatusKnown returns at once.
			*((int*)(entry + 24)) = CreateEvent(IntPtr.Zero, true, true, null).ToInt32();
			InitializeCriticalSection(new IntPtr(entry + 28));
		}
	}

	byte* Record(int cacheID)
	{
		return (byte*)overlaps + (cacheID * OverlapRecordSize);
	}

	static void SetOffset(byte* entry, long position)
	{
		*((uint*)(entry + 8)) = (uint)(position & 0xFFFFFFFF);
		*((uint*)(entry + 12)) = (uint)(position >> 32);
	}

	/// <summary>
	/// Reads the cache's length from the file at offset, waiting for the read to finish.
	/// Returns 0 or the Win32 error.
	/// </summary>
	public int ReadCacheFromFile(void** handle, CACHEENTRY cache, long offset)
	{
		byte* entry = Record(cache.CacheID);
		SetOffset(entry, offset);
		uint done;
		if (!ReadFile(new IntPtr(*handle), cache.Pointer, (uint)cache.Stream.Length, out done, entry))
		{
			int error = Marshal.GetLastWin32Error();
			if (error != ERROR_IO_PENDING)
				return error;
			if (!GetOverlappedResult(new IntPtr(*handle), entry, out done, true))
				return Marshal.GetLastWin32Error();
		}
		return 0;
	}

	/// <summary>
	/// Starts writing the cache at position and moves position past it. The write completes in
	/// the background; GetWriteStatus collects its result. Returns 0 or the Win32 error.
	/// </summary>
	public int WriteCacheToFile(void** handle, CACHEENTRY cache, ref long position, [MarshalAs(UnmanagedType.U1)] bool releaseCache)
	{
		byte* entry = Record(cache.CacheID);
		IntPtr critical = new IntPtr(entry + 28);
		EnterCriticalSection(critical);
		try
		{
			SetOffset(entry, position);
			ResetEvent(new IntPtr(*((int*)(entry + 24))));
			*((int*)(entry + 20)) = 1;
			latencyTimer.Start();
			uint done;
			if (!WriteFile(new IntPtr(*handle), cache.Pointer, (uint)cache.Stream.Length, out done, entry))
			{
				int error = Marshal.GetLastWin32Error();
				if (error != ERROR_IO_PENDING)
				{
					*((int*)(entry + 20)) = 0;
					SetStatusKnown(cache.CacheID);
					return error;
				}
			}
			position += cache.Stream.Length;
			return 0;
		}
		finally
		{
			LeaveCriticalSection(critical);
		}
	}

	/// <summary>
	/// Waits for the cache's pending write and returns 0, the Win32 error, or -1 when the file
	/// handle is gone and the caller must wait for a new one. A failed write is written again
	/// while the retry settings allow it, each retry noted in RetryMessages.
	/// </summary>
	public int GetWriteStatus(void** handle, CACHEENTRY cache, [MarshalAs(UnmanagedType.U1)] bool compressionThread, [MarshalAs(UnmanagedType.U1)] bool releaseCache)
	{
		if (*handle == null)
			return -1;
		byte* entry = Record(cache.CacheID);
		if (*((int*)(entry + 20)) == 0)
			return 0;
		uint done;
		int error = 0;
		int waited = 0;
		while (!GetOverlappedResult(new IntPtr(*handle), entry, out done, true))
		{
			error = Marshal.GetLastWin32Error();
			if (totalRetrySeconds <= 0 || waited >= totalRetrySeconds)
				break;
			retryCounter++;
			retryMessages.Add(string.Format("Write to {0} failed with error {1}; retry {2} in {3} seconds.", filename, error, retryCounter, retryWaitSeconds));
			Thread.Sleep(retryWaitSeconds * 1000);
			waited += retryWaitSeconds;
			if (!WriteFile(new IntPtr(*handle), cache.Pointer, (uint)cache.Stream.Length, out done, entry) && Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
				continue;
			error = 0;
		}
		latencyTimer.Stop();
		if (releaseCache)
			cache.Queued = false;
		SetStatusKnown(cache.CacheID);
		return error;
	}

	/// <summary>
	/// Sets the end of the file at length. Returns false if that failed.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool TrimFile(void* handle, long length)
	{
		long newPosition;
		return SetFilePointerEx(new IntPtr(handle), length, out newPosition, 0) && SetEndOfFile(new IntPtr(handle));
	}

	/// <summary>
	/// Extends the file by *grow bytes past size, ahead of the writes. Returns false if that
	/// failed.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool SizeFile(IntPtr handle, long* grow, long size)
	{
		long newPosition;
		long current;
		if (!SetFilePointerEx(handle, 0, out current, 1))
			return false;
		bool sized = SetFilePointerEx(handle, size + *grow, out newPosition, 0) && SetEndOfFile(handle);
		SetFilePointerEx(handle, current, out newPosition, 0);
		return sized;
	}
}
