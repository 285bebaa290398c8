/*
 * Reads a block whose single tape address points to a raw byte payload stored relative to the
 * block start. The payload is kept undecoded, and the stream is left at the block end.
 */
using System;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    [Serializable]
    public sealed class SQLSAFE_CRYPT_HACK_INFO : ISQL_INFO
	{
		readonly SQL_HEADER header;
		readonly byte[] data;

		public SQLSAFE_CRYPT_HACK_INFO(BinaryReader reader)
		{
			long offset = reader.BaseStream.Position;
			header = new SQL_HEADER(reader);
			header.AssertNotEndOfStream(reader.BaseStream);

			// the data item in this header is an MTF_TAPE_ADDRESS structure
			MTF_TAPE_ADDRESS dataAddress = new MTF_TAPE_ADDRESS(reader);
			// A zero size leaves Data null.
			if (dataAddress.Size > 0)
			{
				reader.BaseStream.Seek(offset + dataAddress.Offset, SeekOrigin.Begin);
				data = reader.ReadBytes((int)dataAddress.Size);
			}

			reader.BaseStream.Seek(offset + header.Size, SeekOrigin.Begin);
		}

		public byte[] Data
		{
			get { return data; }
		}

		SQL_HEADER ISQL_INFO.Header
		{
			get { return header; }
		}
	}
}
