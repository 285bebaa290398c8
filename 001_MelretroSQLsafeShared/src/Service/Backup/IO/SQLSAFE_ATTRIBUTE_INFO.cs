/*
 * Parses or builds a name/value attribute block. Reading follows two tape addresses after the
 * SQL_HEADER to UTF-16 strings placed relative to the block start, then seeks to the block end.
 * Building sets the strings and computes a header size.
 */
using System;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    [Serializable]
    public sealed class SQLSAFE_ATTRIBUTE_INFO : ISQL_INFO
	{
		readonly SQL_HEADER header;
		readonly string name;
		readonly string value;

        public SQLSAFE_ATTRIBUTE_INFO(BinaryReader reader)
		{
			// Block start: both address offsets and the header size are measured from here.
			long offset = reader.BaseStream.Position;
			header = new SQL_HEADER(reader);
			header.AssertNotEndOfStream(reader.BaseStream);

			// data items in this header are MTF_TAPE_ADDRESS structures
            MTF_TAPE_ADDRESS nameAddress = new MTF_TAPE_ADDRESS(reader);
            MTF_TAPE_ADDRESS valueAddress = new MTF_TAPE_ADDRESS(reader);

			// A zero size leaves the string null, not empty.
			if (nameAddress.Size > 0)
			{
				reader.BaseStream.Seek(offset + nameAddress.Offset, SeekOrigin.Begin);
				name = Encoding.Unicode.GetString(reader.ReadBytes((int)nameAddress.Size));
			}

			if (valueAddress.Size > 0)
			{
				reader.BaseStream.Seek(offset + valueAddress.Offset, SeekOrigin.Begin);
				value = Encoding.Unicode.GetString(reader.ReadBytes((int)valueAddress.Size));
			}

			// Lands on the block end wherever the strings lay, ready for the next block read.
			reader.BaseStream.Seek(offset + header.Size, SeekOrigin.Begin);
		}

        public SQLSAFE_ATTRIBUTE_INFO(string name, string value)
        {
            this.name = name;
            this.value = value;

            // Example: name "ab" and value "xyz" give 16 + 4 + 6 = 26.
            uint size = 16; // length of 2 MTF_TAPE_ADDRESS structures
            if (name != null)
            {
                size += (uint)Encoding.Unicode.GetByteCount(name);
            }

            if (value != null)
            {
                size += (uint)Encoding.Unicode.GetByteCount(value);
            }

            header = new SQL_HEADER((uint)SQLSAFE_BLOCK_TYPE.ATTRIBUTE_INFO, size);
        }

        public string Name
		{
			get { return name; }
		}

        public string Value
		{
			get { return value; }
		}

		SQL_HEADER ISQL_INFO.Header
		{
			get { return header; }
		}
	}
}
