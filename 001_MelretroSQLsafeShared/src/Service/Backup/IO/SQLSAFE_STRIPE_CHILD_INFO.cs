/*
 * Reads a block describing one stripe: an index byte right after the header, then a tape address
 * locating a UTF-16 physical name relative to the block start. The stream is then repositioned to
 * the block end.
 */
using System;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    [Serializable]
    public sealed class SQLSAFE_STRIPE_CHILD_INFO : ISQL_INFO
	{
		readonly SQL_HEADER header;
		readonly byte stripeIndex;
		readonly string physicalName;

		public SQLSAFE_STRIPE_CHILD_INFO(BinaryReader reader)
		{
			long offset = reader.BaseStream.Position;
			header = new SQL_HEADER(reader);
			header.AssertNotEndOfStream(reader.BaseStream);

			// Must be read before the address, which follows this byte directly.
			stripeIndex = reader.ReadByte();

			// the data item in this header is an MTF_TAPE_ADDRESS structure
			MTF_TAPE_ADDRESS physicalNameAddress = new MTF_TAPE_ADDRESS(reader);

			// A zero size leaves PhysicalName null.
			if (physicalNameAddress.Size > 0)
			{
				reader.BaseStream.Seek(offset + physicalNameAddress.Offset, SeekOrigin.Begin);
				physicalName = Encoding.Unicode.GetString(reader.ReadBytes((int)physicalNameAddress.Size));
			}

			reader.BaseStream.Seek(offset + header.Size, SeekOrigin.Begin);
		}

		public byte StripeIndex
        {
			get { return stripeIndex; }
		}

		public string PhysicalName
        {
            get { return physicalName; }
        }

		SQL_HEADER ISQL_INFO.Header
		{
			get { return header; }
		}
	}
}
