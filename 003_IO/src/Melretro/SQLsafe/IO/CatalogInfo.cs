/*
 * Collects a catalog stream that may arrive over several transfers, indexes its records and writes
 * them back out. ProcessMQCI fills the accumulator across calls and parses only once the full
 * length is present, so SCIN, BackupType and the two index lists change only when a stream is
 * complete. Set places each record at its id, and Write emits every part length-prefixed through
 * VrContentMapper.Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.IO
{
    public class CatalogInfo
    {
        /// <summary>
        /// Buffers the stream between calls; accumulated counts the bytes filled so far.
        /// </summary>
        internal byte[] accumulator;
        internal int accumulated;
        /// <summary>
        /// Taken from byte 87 of the SCIN record and left unchanged when that record is too short.
        /// </summary>
        internal byte BackupType;
        internal byte[] SCIN;
        /// <summary>
        /// Filegroup records stored by group id; gaps hold EMPTY_BYTE_ARRAY, and ItemIndexes does
        /// the same by file number.
        /// </summary>
        internal List<byte[]> GroupIndexes;
        internal static readonly byte[] EMPTY_BYTE_ARRAY = new byte[0];
        internal List<byte[]> ItemIndexes;

        public CatalogInfo()
        {
            this.GroupIndexes = new List<byte[]>();
            this.ItemIndexes = new List<byte[]>();
        }

        /// <summary>
        /// Order is SCIN length and bytes, then each list's count followed by every entry's length
        /// and bytes. Placeholder entries are written as length 0 with no payload, so the count
        /// still matches the list. Always returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Write(Stream stream)
        {
            VrContentMapper.Write(stream, this.SCIN.Length);
            VrContentMapper.Write(stream, this.SCIN);
            VrContentMapper.Write(stream, this.GroupIndexes.Count);
            if (this.GroupIndexes.Count != 0)
            {
                List<byte[]>.Enumerator enumerator = this.GroupIndexes.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    byte[] allocated = enumerator.Current;
                    VrContentMapper.Write(stream, allocated.Length);
                    if (allocated.Length != 0)
                    {
                        VrContentMapper.Write(stream, allocated);
                    }
                }
            }
            VrContentMapper.Write(stream, this.ItemIndexes.Count);
            if (this.ItemIndexes.Count != 0) {
                List<byte[]>.Enumerator enumerator2 = this.ItemIndexes.GetEnumerator();
                while (enumerator2.MoveNext()) {
                    byte[] allocated2 = enumerator2.Current;
                    VrContentMapper.Write(stream, allocated2.Length);
                    if (allocated2.Length != 0)
                    {
                        VrContentMapper.Write(stream, allocated2);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gathers a catalog stream of iLen bytes over the transfers it spans (iAvailable bytes are
        /// at p in this one), then splits it into its records, each an SQL_HEADER and its data: the
        /// config info (SCIN), whose backup type byte is kept, the filegroup infos by group id and
        /// the file infos by file number.
        /// </summary>
        public unsafe void ProcessMQCI(void* p, uint iLen, uint iAvailable)
        {
            // A fresh buffer is started when none exists, when the length changes, or when the
            // last stream was already complete, so an equal-length stream never appends to a
            // finished one.
            if (this.accumulator == null || this.accumulator.Length != iLen || this.accumulated >= this.accumulator.Length)
            {
                this.accumulator = new byte[iLen];
                this.accumulated = 0;
            }
            // Copies no more than is still missing: with iLen 100, iAvailable 60 copies 60 and
            // returns, then iAvailable 80 copies 40 and the parse runs.
            int count = (int)Math.Min(iAvailable, iLen - (uint)this.accumulated);
            Marshal.Copy(new IntPtr(p), this.accumulator, this.accumulated, count);
            this.accumulated += count;
            if (this.accumulated < this.accumulator.Length)
            {
                return;
            }

            int pos = 0;
            while (pos + SQL_HEADER.Length <= this.accumulator.Length)
            {
                uint type = BitConverter.ToUInt32(this.accumulator, pos);
                int size = (int)BitConverter.ToUInt32(this.accumulator, pos + 4);
                // Each record holds its type in its first four bytes and its total size, header
                // included, in the next four. A size too small or past the end stops parsing, and
                // records read so far stay.
                if (size < SQL_HEADER.Length || pos + size > this.accumulator.Length)
                {
                    break;
                }
                byte[] record = new byte[size];
                Buffer.BlockCopy(this.accumulator, pos, record, 0, size);
                switch ((BlockTypes)type)
                {
                    case BlockTypes.SqlConfigInfo:
                        this.SCIN = record;
                        // The backup type follows the header, six ints, four LSNs and three dates.
                        if (size > 87)
                        {
                            this.BackupType = record[87];
                        }
                        break;
                    case BlockTypes.SqlFilegroupInfo:
                        // Too short to hold the group id at offset 12; a later record with the
                        // same id replaces the earlier one.
                        if (size >= 14)
                        {
                            this.Set(this.GroupIndexes, BitConverter.ToUInt16(record, 12), record);
                        }
                        break;
                    case BlockTypes.SqlFileInfo:
                        if (size >= 24)
                        {
                            this.Set(this.ItemIndexes, (int)BitConverter.ToUInt32(record, 20), record);
                        }
                        break;
                }
                // Unhandled record types are skipped by their size.
                pos += size;
            }
        }

        /// <summary>
        /// With 2 entries and index 4, three placeholders are added (Count 5), then slot 4 is
        /// overwritten.
        /// </summary>
        public void Set(List<byte[]> list, int index, byte[] value)
        {
            if (list == null)
            {
                list = new List<byte[]>();
            }
            if (list.Count <= index)
            {
                do
                {
                    list.Add(EMPTY_BYTE_ARRAY);
                }
                while (list.Count <= index);
            }
            list[index] = value;
        }
        public void Add(List<byte[]> list, byte[] value)
        {
            if (list == null)
            {
                list = new List<byte[]>();
            }
            list.Add(value);
        }
    }
}
