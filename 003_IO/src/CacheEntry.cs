using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.IO;

public unsafe class CACHEENTRY : IDisposable
{
	/// <summary>
	/// The buffer is pinned so that pBuffer and the unmanaged stream over it stay valid until
	/// Dispose releases gcmem.
	/// </summary>
	public CACHEENTRY(ManagedBufferPool pool, IList<CACHEENTRY> cacheList, int cacheID, int length)
	{
		disposed = false;
		// A new entry counts as written, so it is free to be filled; setting Queued to true clears
		// the flag.
		written = true;
		this.writePos = -1;
		this.archiveIndex = 0;
		this.cacheList = cacheList;
		this.cacheID = cacheID;
		gcmem = pool.GetPinnedBuffer(length);
		byte* p = (byte*)gcmem.BytePtr;
		this.pBuffer = p;
		UnmanagedMemoryStream stream = new UnmanagedMemoryStream(p, 0L, length, FileAccess.ReadWrite);
		this.stream = stream;
		// This delegate sets the stream's private length field directly. It depends on the field
		// name "_length" inside UnmanagedMemoryStream.
		setStreamLength = ArgumentHelper.CreateDelegateToSetInstancePrivateMember<long, UnmanagedMemoryStream>(stream, "_length");
	}

	protected virtual void Dispose(bool disposing)
	{
		// The pinned buffer is released only after the stream over it has been closed, so the
		// stream never points at freed memory.
		if (disposing && !disposed)
		{
			if (stream != null)
			{
				long dum = stream.Capacity;
				stream.Close();
				if (gcmem != null)
					gcmem.Dispose();
			}
			disposed = true;
		}
	}

	public int CacheID
	{
		get { return cacheID; }
	}

	/// <summary>
	/// stream on top of pBuffer/pHead, this allows us to track how much
	/// of the output we have generated below
	/// </summary>
	public UnmanagedMemoryStream Stream
	{
		get { return stream; }
	}

	/// <summary>
	/// the pointer to the output buffer where write can commence, cache
	/// block starts at the this pointer, but the head pointer has the stream on top of it
	/// let us figure out how far past this pointer has been used
	/// NOTE - use with caution as striping operates on actual content of the buffer
	/// but since 'write's occur on the valid range (see below) make sure that you do not
	/// write like you would on an array stream
	/// </summary>
	public byte* Pointer
	{
		get { return pBuffer; }
	}

	/// <summary>
	/// returns allocated buffer as 'potentially unsafe' pointer for internal methods that
	/// need a reference to the memory block.
	/// </summary>
	public IntPtr ManagedPointer
	{
		get
		{
			IntPtr ip = new IntPtr(pBuffer);
			return ip;
		}
	}

	/// <summary>
	/// returns the amount of space left in the output buffer
	/// </summary>
	public long FreeCapacity
	{
		// This is the room left between the current position and the fixed capacity set in the
		// constructor.
		get { return stream.Capacity - stream.Position; }
	}

	public IList<CACHEENTRY> CacheList
	{
		get { return cacheList; }
	}
	/// <summary>
	/// Returns or sets whether page is queued for processing, when the page is queued the written flag is reset
	/// </summary>
	public bool Queued
	{
		get { return queued; }
		set 
		{
			queued = value;
			if (queued)
				written = false;
		}
	}

	/// <summary>
	/// returns vr fixups
	/// </summary>
	public VrContentFixups VrFixups
	{
		get { return vrFixups; }
		set { vrFixups = value; }
	}

	/// <summary>
	/// returns or sets whether the page has been written yet....
	/// </summary>
	public bool Written
	{
		get { return written; }
		set { written = value; }
	}

	/// <summary>
	/// Resets the stream, the fixups and the write position.
	/// </summary>
	public void Clear()
	{
		// Setting the length to 0 also moves the position back to 0, so FreeCapacity returns to
		// the full buffer size.
		stream.SetLength(0);	// reset stream position
		vrFixups = null;
		writePos = -1;
		archiveIndex = 0;
	}

	public long WritePos
	{
		get { return writePos; }
		set { writePos = value; }
	}

	public int ArchiveIndex
	{
		get { return archiveIndex; }
		set { archiveIndex = value; }
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#region Internal variables

	int cacheID;
	byte* pBuffer;
	UnmanagedMemoryStream stream;
	volatile bool disposed;
	IList<CACHEENTRY> cacheList;
	volatile bool queued;
	VrContentFixups vrFixups;
	volatile bool written;
	long writePos;
	int archiveIndex;
	Action<long> setStreamLength;
	MemorySegment gcmem;

	#endregion
}
