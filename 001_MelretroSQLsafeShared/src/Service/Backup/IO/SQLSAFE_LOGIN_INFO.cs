using System;
using System.IO;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    [Serializable]
    public sealed class SQLSAFE_LOGIN_INFO : ISQL_INFO
	{
		readonly SQL_HEADER header;
		readonly byte[] data;

		public SQLSAFE_LOGIN_INFO(BinaryReader reader, int bytesPerSector)
		{
			long offset = reader.BaseStream.Position;
			try
			{
				header = new SQL_HEADER(reader);
				header.AssertNotEndOfStream(reader.BaseStream);

				if (header.Size > 0)
				{
					// The block must at least hold its 8 byte header and must end inside the
					// stream. Otherwise the copy below would run past the buffer.
					if (header.Size < 8 || offset + header.Size > reader.BaseStream.Length)
						throw new InvalidDataException("Login info block size does not fit within the underlying data.");

					long blockStart = offset + 8; // block starts after the 8 byte header

					if (bytesPerSector > 0)
					{
                        // start position should be sector aligned since we are using unbuffered io
						blockStart = (blockStart / bytesPerSector) * bytesPerSector;
					}

					// get read size. end should be offset + size of block
					long blockEnd = offset + header.Size;
					// For example, with 512 byte sectors, offset 1000 and size 300: the start
					// rounds down to 512 and the end is 1300. The read of 788 bytes rounds up to
					// 1024, and the copy takes 292 bytes from index 496.
					int readSize = (int)(blockEnd - blockStart);

					// modify read size to round-up to the next sector size if needed

					if (bytesPerSector > 0 && (readSize % bytesPerSector) != 0)
					{
						readSize += bytesPerSector - (readSize % bytesPerSector);
					}

					// do the read
					reader.BaseStream.Seek(blockStart, SeekOrigin.Begin);
					byte[] temp = reader.ReadBytes(readSize);

					// copy portion of the read buffer relevant to this block
					byte[] encryptedData = new byte[header.Size - 8];
					Buffer.BlockCopy(temp, (int)((offset + 8) - blockStart), encryptedData, 0, (int)(header.Size - 8));

					data = EncryptionHelper.Crypt(encryptedData, "<login-info-password>", false);
				}
			}
			catch (Exception ex)
			{
				// Any failure, including decryption, is only logged. Data is left null instead of
				// the exception reaching the caller.
				data = null;
				Logger.DebugFormat("Error reading login info: {0}", ex);
			}
			finally
			{
				// Runs on success and failure alike, so the caller's stream always ends up after
				// this block.
				reader.BaseStream.Seek(offset + header.Size, SeekOrigin.Begin);
			}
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
