using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.LicensingIO.Tests
{
    /// <summary>
    /// Builds a small native backup file in Microsoft Tape Format: TAPE, soft filemark, SSET, the
    /// SQL Server catalog block (config, filegroup and file records), a data block, ESET. Each
    /// block ends with a pad stream up to the next 512-byte boundary.
    /// </summary>
    internal static class NativeBackupBuilder
    {
        private const int BlockSize = 512;

        internal struct File
        {
            public string LogicalName;
            public string PhysicalName;
            public uint Type;
            public ushort GroupId;
        }

        public static byte[] Build(string database, string server, string setName, Guid setGuid, string groupName, params File[] files)
        {
            MemoryStream backup = new MemoryStream();
            // TAPE: media family id, attributes, sequence, password algorithm, soft filemark size,
            // catalog type, four name addresses, logical block size, vendor, date, MTF version.
            Write(backup, Block(BlockTypes.TapeDescriptorBlock, 94, w =>
            {
                w.Write(1u); w.Write(0u); w.Write((ushort)1); w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)1);
                w.Write(new byte[16]); w.Write((ushort)BlockSize); w.Write((ushort)0x1200); w.Write(new byte[5]); w.Write((byte)1);
            }, new[] { Text(68, "test media") }, null));
            Write(backup, SoftFilemark());
            // SSET: attributes, password and compression algorithms, vendor, set number, four
            // name addresses, physical block address, date, versions; the backup set GUID is the OS data.
            Write(backup, Block(BlockTypes.StartDataSetDescriptorBlock, 98, w =>
            {
                w.Write(0u); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0x1200); w.Write((ushort)1);
                w.Write(new byte[16]); w.Write(0UL); w.Write(new byte[5]); w.Write(new byte[5]);
            }, new[] { Text(64, setName), Text(76, "tester") }, setGuid.ToByteArray()));

            MemoryStream catalog = new MemoryStream();
            Write(catalog, Record(BlockTypes.SqlConfigInfo, 240, w =>
            {
                w.Write(0u); w.Write((uint)files.Length - 1); w.Write(1u); w.Write(0u); w.Write(0x0A3206A0u); w.Write(0u);
                w.Write(new byte[40]); w.Write(new byte[5]); w.Write(Date(2024, 5, 6, 7, 8, 9)); w.Write(new byte[5]);
                w.Write((byte)'D'); w.Write(new byte[4]); w.Write((ushort)5); w.Write((ushort)661); w.Write(3UL * 1024 * 1024);
            }, Text(104, database), Text(108, server)));
            Write(catalog, Record(BlockTypes.SqlFilegroupInfo, 20, w =>
            {
                w.Write(0u); w.Write((ushort)1); w.Write((ushort)0);
            }, Text(16, groupName)));
            for (int i = 0; i < files.Length; i++)
            {
                File file = files[i];
                Write(catalog, Record(BlockTypes.SqlFileInfo, 186, w =>
                {
                    w.Write(0u); w.Write(8192u); w.Write(8192u); w.Write((uint)(i + 1)); w.Write(16u); w.Write(file.Type); w.Write(512u);
                    w.Write(file.GroupId); w.Write((ushort)0); w.Write(1024UL * 1024);
                }, Text(48, file.LogicalName), Text(52, file.PhysicalName)));
            }
            Write(backup, Block(BlockTypes.SqlConfigInfoDescriptorBlock, 52, w => { }, new Address[0], null,
                BlockTypes.SqlConfigStream, catalog.ToArray()));
            Write(backup, Block(BlockTypes.SqlDataDescriptorBlock, 52, w => { }, new Address[0], null,
                BlockTypes.SqlDataStream, new byte[600]));
            Write(backup, Block(BlockTypes.EndSetDescriptorBlock, 52, w => { }, new Address[0], null));
            return backup.ToArray();
        }

        internal struct Address
        {
            public int At;
            public string Text;
        }

        private static Address Text(int at, string text)
        {
            return new Address { At = at, Text = text };
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Fixed fields from the given start, then the strings, each written where its
        /// MTF_TAPE_ADDRESS (at Address.At) points.
        /// </summary>
        private static MemoryStream Layout(int fieldsStart, int fixedLength, Action<BinaryWriter> fields, Address[] strings, out BinaryWriter writer)
        {
            MemoryStream ms = new MemoryStream();
            writer = new BinaryWriter(ms);
            ms.SetLength(fixedLength);
            ms.Position = fieldsStart;
            fields(writer);
            ms.Position = fixedLength;
            foreach (Address address in strings)
            {
                byte[] bytes = Encoding.Unicode.GetBytes(address.Text);
                long at = ms.Position;
                writer.Write(bytes);
                ms.Position = address.At;
                new MTF_TAPE_ADDRESS((ushort)bytes.Length, (ushort)at).Write(writer);
                ms.Position = ms.Length;
            }
            return ms;
        }

        private static byte[] Record(BlockTypes type, int fixedLength, Action<BinaryWriter> fields, params Address[] strings)
        {
            BinaryWriter w;
            MemoryStream ms = Layout(SQL_HEADER.Length, fixedLength, fields, strings, out w);
            ms.Position = 0;
            new SQL_HEADER((uint)type, (uint)ms.Length).Write(w);
            return ms.ToArray();
        }

        private static byte[] Block(BlockTypes type, int fixedLength, Action<BinaryWriter> fields, Address[] strings, byte[] osData,
                                    BlockTypes streamId = 0, byte[] streamData = null)
        {
            BinaryWriter w;
            MemoryStream ms = Layout(52, fixedLength, fields, strings, out w);
            MTF_TAPE_ADDRESS os = new MTF_TAPE_ADDRESS(0, 0);
            if (osData != null)
            {
                os = new MTF_TAPE_ADDRESS((ushort)osData.Length, (ushort)ms.Position);
                w.Write(osData);
            }
            Align(ms, 4);
            long firstEvent = ms.Position;
            ms.Position = 0;
            Header(w, type, (ushort)firstEvent, os);
            ms.Position = firstEvent;
            if (streamData != null)
            {
                DataStream(w, streamId, streamData);
                Align(ms, 4);
            }
            long padStart = ms.Position;
            long next = (padStart + DataStreamHeader.Length + BlockSize - 1) / BlockSize * BlockSize;
            DataStream(w, BlockTypes.StreamPad, new byte[next - padStart - DataStreamHeader.Length]);
            return ms.ToArray();
        }

        private static byte[] SoftFilemark()
        {
            MemoryStream ms = new MemoryStream(new byte[BlockSize]);
            BinaryWriter w = new BinaryWriter(ms);
            Header(w, BlockTypes.SoftFilemarkDescriptorBlock, BlockSize, new MTF_TAPE_ADDRESS(0, 0));
            w.Write(1u); w.Write(0u);
            return ms.ToArray();
        }

        private static void Header(BinaryWriter w, BlockTypes type, ushort firstEvent, MTF_TAPE_ADDRESS osData)
        {
            w.Write((uint)type); w.Write(0u); w.Write(firstEvent); w.Write((byte)14); w.Write((byte)0);
            w.Write(0UL); w.Write(0UL); w.Write((ushort)0); w.Write(new byte[6]); w.Write(0u); w.Write(new byte[4]);
            osData.Write(w);
            w.Write((byte)2); w.Write((byte)0); w.Write((ushort)0);
        }

        private static void DataStream(BinaryWriter w, BlockTypes id, byte[] data)
        {
            w.Write((uint)id); w.Write((ushort)0); w.Write((ushort)0); w.Write((ulong)data.Length);
            w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0);
            w.Write(data);
        }

        private static void Align(MemoryStream ms, int alignment)
        {
            while (ms.Position % alignment != 0)
            {
                ms.WriteByte(0);
            }
        }

        /// <summary>
        /// Packs a date as MTF_DATE_TIME reads it: 14-bit year, 4-bit month, 5-bit day, 5-bit hour,
        /// 6-bit minute, 6-bit second, high bit first.
        /// </summary>
        private static byte[] Date(int year, int month, int day, int hour, int minute, int second)
        {
            ulong packed = ((ulong)year << 26) | ((ulong)month << 22) | ((ulong)day << 17) | ((ulong)hour << 12) | ((ulong)minute << 6) | (ulong)second;
            return new[] { (byte)(packed >> 32), (byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed };
        }
    }
}
