/*
 * Collects mapping data while a backup streams: each device's VDI transfers go to a per-device
 * VrDeviceContent, and extent entries go into one memory-mapped temp array per file id.
 * WriteContentMap and WriteExtentMap then serialize these into two binary maps with the headers
 * "ICMF" and "IDMF". A sticky error flag links the phases: a failure in MapVdiTransfer or Add sets
 * it, later mapping calls do nothing, and both writers throw instead of producing a map. Add
 * serializes itself on lockObj, and MapVdiTransfer locks the one device's content object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.IO
{
	public partial class VrContentMapper
	{
		/// <summary>
		/// One entry per device id from 0 to deviceCount - 1, created in the constructor and
		/// indexed directly by MapVdiTransfer and GetDeviceContent.
		/// </summary>
		VrDeviceContent[] contents;
		Guid backupSetId;
		CatalogInfo msci;
		CatalogInfo msls;

		/// <summary>
		/// fileCount is not stored or used here. Each device content receives its index cast to
		/// byte, so device ids above 255 would wrap.
		/// </summary>
		public VrContentMapper(int deviceCount, int fileCount)
		{
			lockObj = new object();
			this.deviceCount = deviceCount;
			// Built with uint.MaxValue, which Add and WriteExtentMap read back as the value for a
			// file id that has no extents yet.
			maxExtentIds = new SmartArray<uint>(uint.MaxValue);
			extentTempFiles = new SmartArray<MemoryMappedArray<ulong>>();
			contents = new VrDeviceContent[deviceCount];
			for (int i = 0; i < deviceCount; ++i)
			{
				VrDeviceContent t = new VrDeviceContent(this, (byte)i);
				contents[i] = t;
			}
			msci = null;
			msls = null;
			// Starts at 1 to count the map file itself.
			requiredFiles = 1;		// self
			dsn = 1;
			pageCleaner = new PageCleaner();
			mappingDisabled = false;
			gotMstl = false;
		}

		public VrDeviceContent GetDeviceContent(int deviceId)
		{
			return contents[deviceId];
		}

		/// <summary>
		/// When the error flag is set, or when this call fails, fixups becomes null so the caller
		/// does not apply partial fixups.
		/// </summary>
		public unsafe void MapVdiTransfer(int deviceId, byte* buffer, int offset, int length, long cacheBlockOffset, ref VrContentFixups fixups)
		{
			if (error)
			{
				fixups = null;
				return;
			}
			try
			{
				if (deviceId < 0 || deviceId >= contents.Length)
				{
					Logger.DebugFormat("MapVdiTransfer called with an invalid device id ({1}).  Valid device id range is between 0 and {0}.", new object[] { contents.Length - 1, deviceId });
				}
				// An out-of-range id is only logged above; indexing it here throws, and the catch
				// then sets the error flag. The lock lets transfers for different devices run in
				// parallel.
				lock(contents[deviceId])
				contents[deviceId].MapVdiTransfer(buffer, offset, length, cacheBlockOffset, ref fixups);
			}
			catch(Exception exc)
			{
				error = true;
				fixups = null;
				LogException("Error mapping VDI transfer", exc);
			}
		}

		/// <summary>
		/// returns true if there is data mapped on the first device
		/// </summary>
		public bool HasContent
		{
			// Returns false once the error flag is set, even if device 0 holds entries.
			get
			{
				if (!error && contents != null && contents.Length > 0 && contents[0] != null)
					return contents[0].Contents != null && contents[0].Contents.Count > 0;
				return false;
			}
		}

		public CatalogInfo MSCI
		{
			// Created on first access, so WriteContentMap writes this catalog only if something
			// read this property or set its content.
			get
			{
				if (msci == null)
					msci = new CatalogInfo();
				return msci;
			}
		}

		public CatalogInfo LogSetIndex
		{
			get
			{
				if (msls == null)
					msls = new CatalogInfo();
				return msls;
			}
		}

		public Guid BackupSetId
		{
			get { return backupSetId; }
			set { backupSetId = value; }
		}
		
		public bool DisableExtentMap
		{
			get { return extentMapDisabled; }
			set { extentMapDisabled = value; }
		}

		public int RequiredFiles
		{
			get { return requiredFiles; }
			set { requiredFiles = value; }
		}

		public int DSN
		{
			get { return dsn; }
			set { dsn = value; }
		}

		/// <summary>
		/// indicates data was seen in a FS page
		/// </summary>
		public bool HasFS
		{
			get { return hasFS; }
			set { hasFS = value; }
		}

		/// <summary>
		/// indicates data was seen in a mstl table
		/// </summary>
		public bool GotMstl
		{
			get { return gotMstl; }
			set { gotMstl = value; }
		}

		public PageCleaner Cleaner
		{
			get { return pageCleaner; }
		}

		public bool MappingDisabled
		{
			get { return mappingDisabled; }
			set { mappingDisabled = value; }
		}

		/// <summary>
		/// Each entry is written into the array for its file id at slot extentId, and the highest
		/// extent id seen per file is tracked. An exception sets the error flag and stops the call,
		/// so entries already stored remain.
		/// </summary>
		public void Add(List<XB_EMap> entries)
		{
			lock (lockObj)
			{
				try
				{
					if (error)
						return;
					if (entries != null)
					{
						UInt16 fileId;
						MemoryMappedArray<ulong> extents = null;
						string fileName;
						UInt16 lastFileId = UInt16.MaxValue;

						foreach (XB_EMap m in entries)
						{
							fileId = m.GetFileId();
							// Entries for the same file usually arrive together, so the array
							// lookup runs only when the file id changes.
							if (fileId != lastFileId)
							{
								lastFileId = fileId;
								extents = extentTempFiles[fileId];
								if (extents == null)	// could be the first time we see it
								{
									// The first new file takes a fresh system temp name; later
									// files reuse that name with the file id appended. For
									// example, with base name X and file 7 seen after another
									// file, the name is X7.
									fileName = tempFileName;
									if (fileName == null)
									{
										fileName = Path.GetTempFileName();
										tempFileName = fileName;
									}
									else
									{
										fileName += fileId.ToString();
									}
									string dir = Path.GetDirectoryName(fileName);
									if (!Directory.Exists(dir))
										Directory.CreateDirectory(dir);
									extents = new MemoryMappedArray<ulong>(MemoryMappedFile.Create(fileName, MapSize, true), 0);
									extentTempFiles[fileId] = extents;
								}
								if (fileId > maxFileId)
									maxFileId = fileId;
							}
							uint extentId = m.GetExtentId();
							extents[(int)extentId] = m.GetBkpInfo();
							// Example: extents 5 then 3 for one file leave the max at 5; the first
							// entry always replaces uint.MaxValue.
							uint maxId = maxExtentIds[fileId];
							if (maxId == uint.MaxValue || extentId > maxId)
							{
								maxExtentIds[fileId] = extentId;
							}
						}
					}
				}
				catch (Exception exc)
				{
					LogException("Error adding fixed up extent entries to the map", exc);
					error = true;
					return;
				}
			}
		}

		public void FlushCachedEntries(UInt16 fileIx)
		{
			return;
		}

		/// <summary>
		/// Layout: the magic, two int values of 2, required file count, the 16-byte backup set id,
		/// DSN, the catalogs that were created, the device count, then each device's own data.
		/// </summary>
		public void WriteContentMap(Stream stream)
		{
			if (error)
				throw new ApplicationException("Error during content map generation");

			using (MemoryStream ms = new MemoryStream())
			{
				// The 256 KB preallocation avoids repeated growth. SetLength(Position) below cuts
				// it back so that only the written bytes are copied out.
				ms.SetLength(256 * 1024);	// allocate 256k buffer
				ms.WriteByte((byte)'I');
				ms.WriteByte((byte)'C');
				ms.WriteByte((byte)'M');
				ms.WriteByte((byte)'F');

				Write(ms, 2);
				Write(ms, 2);
				int rf = RequiredFiles;
				Write(ms, rf);
				Write(ms, backupSetId.ToByteArray());
				int d = DSN;
				Write(ms, d);
				CatalogInfo t = msci;
				if (t != null)
					t.Write(ms);
				t = msls;
				if (t != null)
					t.Write(ms);
				Write(ms, contents.Length);
				for (int i = 0; i < contents.Length; ++i)
					contents[i].Write(ms);
				ms.SetLength(ms.Position);

				// copy the correct slice of the memory buffer onto the output stream
				ms.Seek(0, SeekOrigin.Begin);
				CopyStreamToStream(ms, stream, (UInt64)ms.Length);
			}
		}

		/// <summary>
		/// Writes a 16-byte header, then for each file id from 0 to maxFileId an int count followed
		/// by that many 8-byte backup info values indexed by extent id. Each temp array is disposed
		/// as soon as it is copied.
		/// </summary>
		public void WriteExtentMap(Stream stream)
		{
			if (error)
				throw new ApplicationException("Error during content map generation");

			MemoryStream ms = new MemoryStream();
			// maxFileId starts at 0, so even with no entries one file slot is written, with count
			// 0.
			UInt16 fileCount = (UInt16)(maxFileId + 1);
			try
			{
				ms.SetLength(128);	// allocate 128 byte buffer
				ms.WriteByte((byte)'I');
				ms.WriteByte((byte)'D');
				ms.WriteByte((byte)'M');
				ms.WriteByte((byte)'F');

				// for the sake of ease, we write out a massive sparse array to allow us to index extent positions on read
				// we calculate the maximum size of the array by using the sum of all maximum extent ids on each file
				int arraySize = (fileCount * sizeof(UInt32)) + (4 * sizeof(UInt32));
				// arraySize covers the whole map. 16 header bytes plus 4 per count prefix, plus
				// (max+1)*8 for each file with extents; for example, 2 files where file 0 has max
				// 9 and file 1 has none give 8 + 16 + 80 = 104.
				for (int i = 0; i < fileCount; ++i)
				{
					uint maxExtentId = maxExtentIds[i];
					if (maxExtentId != UInt32.MaxValue)
						arraySize += ((int)maxExtentId * (sizeof(UInt64))) + sizeof(UInt64);	// arrays of the mappings also indexed by extent id
				}
				Write(ms, arraySize);	// total size up to end of map data
				Write(ms, (UInt32)1);
				Write(ms, (UInt32)fileCount);
				ms.SetLength(ms.Position);

				// copy out what we have so far
				ms.Seek(0, SeekOrigin.Begin);
				CopyStreamToStream(ms, stream, (UInt64)ms.Length);

				for (ushort ix = 0; ix < fileCount; ++ix)
				{
					// uint.MaxValue cast to int becomes -1, so a file without extents gets
					// arrLength 0 and the test below skips its data.
					int maxExtentId = (int)maxExtentIds[ix];
					int arrLength = maxExtentId + 1;
					Write(stream, arrLength);
					if (maxExtentId != -1)	 // empty array?
					{
						MemoryMappedArray<ulong> backupInfo = extentTempFiles[ix];
						if (backupInfo != null)
						{
							// The data goes straight to the output stream, after the header that
							// was already copied out.
							backupInfo.CopyTo(stream, 0, arrLength);
							MemoryMappedFile mapFile = backupInfo.MapFile;
							((IDisposable)backupInfo).Dispose();
							extentTempFiles.Remove(ix);
							if (mapFile != null)
							{
								((IDisposable)mapFile).Dispose();
							}
						}
					}
				}
			}
			finally
			{
				// Releases any temp arrays still held, for example when an exception stopped the
				// loop above; arrays already copied were removed, so they are not disposed twice.
				for (int i = 0; i < fileCount; ++i)
				{
					try
					{
						if (extentTempFiles[i] != null)
						{
							MemoryMappedFile mapFile = extentTempFiles[i].MapFile;
							if (extentTempFiles[i] != null)
								((IDisposable)extentTempFiles[i]).Dispose();
							if (mapFile != null)
							{
								((IDisposable)mapFile).Dispose();
							}
						}
					}
					catch (Exception exc)
					{
						LogException("Error cleaning up memory mapped file: ", exc);
					}
				}
				if (ms != null)
					((IDisposable)ms).Dispose();
			}
		}

		public static void Write(Stream stream, byte value)
		{
			stream.WriteByte(value);
		}

		/// <summary>
		/// BitConverter uses machine byte order, which is little-endian on x86 and x64.
		/// </summary>
		public static void Write(Stream stream, UInt32 value)
		{
			byte[] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, buffer.Length);
		}

		public static void Write(Stream stream, System.UInt64 value)
		{
			byte[] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, buffer.Length);
		}

		public static void Write(Stream stream, byte[] value)
		{
			stream.Write(value, 0, value.Length);
		}

		public static void Write(Stream stream, int value)
		{
			byte[] buffer = BitConverter.GetBytes(value);
			stream.Write(buffer, 0, buffer.Length);
		}

		#region Private Functions

		/// <summary>
		/// Copies in chunks of up to 128 KB and stops early if the source returns no data; returns
		/// the count actually copied.
		/// </summary>
		private UInt64 CopyStreamToStream(Stream source, Stream dest, UInt64 length)
		{
			UInt64 copied = 0;
			byte[] buffer = new byte[256 * 512];
			while (copied < length)
			{
				int nBytes = buffer.Length;
				int toread = (length > (UInt64)nBytes) ? nBytes : (int)length;
				int cnt = source.Read(buffer, 0, toread);
				if (cnt <= 0)
					break;
				dest.Write(buffer, 0, cnt);
				copied += (UInt64)cnt;
			}
			return copied;
		}

		private void LogException(string message, Exception exception)
		{
			if (exception != null && exception.GetType() == typeof(System.Runtime.InteropServices.SEHException))
			{
				if (message == null)
					message = "Exception in VDB map generation";
				// For SEH exceptions, the native error code is appended to the message.
				message += string.Format(" (Win32 Error is {0})", ((System.Runtime.InteropServices.SEHException)exception).ErrorCode);
			}
			if (message == null)
				Logger.Error("Exception in VDB content map generation", exception);
			else if (exception == null)
				Logger.Error(message);
			else
				Logger.Error(message, exception);
		}


		#endregion

		#region Internal data...

		int deviceCount;
		UInt16 maxFileId;
		/// <summary>
		/// Highest extent id per file id, or uint.MaxValue when none was added.
		/// </summary>
		SmartArray<uint> maxExtentIds;
		/// <summary>
		/// One memory-mapped array per file id, indexed by extent id; its entries are removed once
		/// WriteExtentMap has written them.
		/// </summary>
		SmartArray<MemoryMappedArray<ulong>> extentTempFiles;
		int missingExtents;
		int requiredFiles;
		int dsn;
		string tempFileName;
		object lockObj;
		bool extentMapDisabled;
		/// <summary>
		/// Sticky: once set, nothing clears it in this class.
		/// </summary>
		bool error;
		bool hasFS;
		PageCleaner pageCleaner;
		bool mappingDisabled;
		bool gotMstl;

		#endregion
	}

	#region Content mapping classes...

	/// <summary>
	/// Records where a piece of a backup file lies on a stripe: the stripe offset and length, the
	/// backup file id and offset, and a relative offset.
	/// </summary>
	public class ContentMap
	{
		ulong stripeOffset;
		ulong stripeLength;
		byte bkpFileId;
		ulong bkpFileOffset;
		uint relativeOffset;

		public ContentMap(ulong StripeOffset, ulong StripeLength,
							byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
		{
			this.stripeOffset = StripeOffset;
			this.stripeLength = StripeLength;
			this.bkpFileId = BkpFileId;
			this.bkpFileOffset = BkpFileOffset;
			this.relativeOffset = RelativeOffset;
		}

		public virtual void Write()
		{
		}

		public virtual void Dump()
		{
		}
	}

	public class StreamContent : ContentMap
	{
		List<ContentMap> contents;

		public StreamContent(ulong StripeOffset, ulong StripeLength,
							byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
			: base(StripeOffset, StripeLength, BkpFileId, BkpFileOffset, RelativeOffset)
		{
			contents = new List<ContentMap>();
		}
	}

	public class DBLKContent : ContentMap
	{
		List<StreamContent> contents;

		public DBLKContent(ulong StripeOffset, ulong StripeLength,
							byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
			: base(StripeOffset, StripeLength, BkpFileId, BkpFileOffset, RelativeOffset)
		{
			contents = new List<StreamContent>();
		}
	}

	public class DeviceContent
	{
		List<DBLKContent> contents;
		
		public DeviceContent()
		{
			contents = new List<DBLKContent>();
		}

		public virtual void Write()
		{
		}

		public virtual void Dump()
		{
		}
	}

	/// <summary>
	/// The member values are explicit and out of order, so they should be kept as they are.
	/// </summary>
	public enum Compression
	{
		COMPRESSION_1_13 = 13,
		COMPRESSION_1_14 = 14,
		COMPRESSION_1_15 = 15,
		COMPRESSION_1_16 = 16,
		COMPRESSION_2 = 2,
		COMPRESSION_4 = 4,
		COMPRESSION_7 = 7,
		COMPRESSION_8 = 8,
		COMPRESSION_NONE = 0
	}

	#endregion
}
