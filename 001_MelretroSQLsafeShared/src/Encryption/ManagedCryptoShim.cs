using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Encryption
{
   /// <summary>
   /// Wraps <see cref="SymmetricAlgorithm"/> to provide managed implementation alternative to CAPI for FIPS required mode.
   /// </summary>
   public sealed class ManagedCryptoShim : IDisposable
      {
      private readonly SymmetricAlgorithm alg;
      private ICryptoTransform xfrmDec;
      private ICryptoTransform xfrmEnc;
      private byte[] workBuffer;
      private byte[] unmanagedSwapBuffer;

      /// <summary>
      /// Create a new instance of <see cref="ManagedCryptoShim"/>.
      /// </summary>
      /// <param name="encryptionType">The <see cref="EncryptionType"/> to use.</param>
      /// <param name="cipherMode">The <see cref="CipherMode"/> to use.</param>
      /// <param name="rgbKey">The initial key to use.</param>
      /// <param name="rgbIV">The initial vector to use.</param>
      public ManagedCryptoShim (EncryptionType encryptionType, CipherMode cipherMode, byte[] rgbKey, byte[] rgbIV)
         {
         switch (encryptionType)
            {
            case EncryptionType.AES_128_CAPI:
            case EncryptionType.AES_128_CAPI_ATLAS:
               {
               alg = new AesCryptoServiceProvider {BlockSize = 128, KeySize = 128};
               break;
               }
            case EncryptionType.AES_256_CAPI:
               {
               alg = new AesCryptoServiceProvider {BlockSize = 128, KeySize = 256};
               break;
               }
            case EncryptionType.DES_56_CAPI:
               {
               // A DES key is 64 bits including parity bits.
               alg = new DESCryptoServiceProvider {BlockSize = 64, KeySize = 64};
               break;
               }
            case EncryptionType.RC2_40_CAPI:
               {
               alg = new RC2CryptoServiceProvider();
               // RC2 and TripleDES take the smallest block and key size of the provider's first
               // legal range, which for RC2 is a 40-bit key.
               alg.BlockSize = alg.LegalBlockSizes[0].MinSize;
               alg.KeySize = alg.LegalKeySizes[0].MinSize;
               break;
               }
            case EncryptionType.TripleDES_CAPI:
               {
               alg = new TripleDESCryptoServiceProvider();
               alg.BlockSize = alg.LegalBlockSizes[0].MinSize;
               alg.KeySize = alg.LegalKeySizes[0].MinSize;
               break;
               }
            default:
               {
               // Every type not listed above is rejected, including the SAFE AES types.
               throw new ArgumentOutOfRangeException ("encryptionType","Managed Shim only supports AES 128 and AES 256.");
               }
            }
         alg.Mode = cipherMode;
         // Key and IV lengths must suit the algorithm and sizes chosen above.
         alg.Key = rgbKey;
         alg.IV = rgbIV;
         }

      /// <summary>
      /// Cryptography worker method for use when <paramref name="inputBuffer"/> is a managed buffer of data.
      /// </summary>
      /// <param name="inputBuffer">The buffer to read data from.</param>
      /// <param name="inputBufferOffset">The offset in bytes to read data from.</param>
      /// <param name="inputBufferSize">The total number of bytes to read from <paramref name="inputBuffer"/> starting at <paramref name="inputBufferOffset"/>.</param>
      /// <param name="encrypt"><c>True</c> to encrypt; <c>False</c> to decrypt.</param>
      public void CryptDecrypt (byte[] inputBuffer, int inputBufferOffset, ref int inputBufferSize, bool encrypt)
         {
         // Only the managed overload checks bounds. The pointer overload trusts its caller's size.
         if (inputBufferOffset + inputBufferSize > inputBuffer.Length)
            {
            throw new ArgumentOutOfRangeException("inputBuffer", "input buffer is smaller than specified offset and size.");
            }
         // Each direction's transform is created on first use and then reused for every later
         // call.
         if (encrypt && xfrmEnc == null)
            {
            xfrmEnc = alg.CreateEncryptor ();
            } 
         else if (!encrypt && xfrmDec == null)
            {
            xfrmDec = alg.CreateDecryptor ();
            }
         var xfrm = encrypt ? xfrmEnc : xfrmDec;
         // BlockSize is in bits, so AES adds 256 bytes. That is far more than the single block of
         // padding the output can grow by.
         var outSize = inputBufferSize + (alg.BlockSize * 2);
         // The work buffer only ever grows and is kept between calls.
         if (workBuffer == null || workBuffer.Length < outSize)
            {
            // need a bigger buffer
            workBuffer = new byte[outSize];
            }
         try
            {
            // The MemoryStream wraps a fixed array and cannot grow. Output larger than workBuffer
            // would throw instead of resizing.
            using (var ms = new MemoryStream(workBuffer))
               {
               using (var cs = new CryptoStream (ms, xfrm, CryptoStreamMode.Write))
                  {
                  cs.Write(inputBuffer, inputBufferOffset, inputBufferSize);
                  cs.FlushFinalBlock();
                  // The new size is handed back through the ref argument. The result overwrites
                  // the input at the same offset, so inputBuffer must have room for a padded size
                  // after that offset.
                  inputBufferSize = (int)ms.Position;
                  Buffer.BlockCopy(workBuffer, 0, inputBuffer, inputBufferOffset, inputBufferSize);
                  }
               }
            }
         catch (CryptographicException ce)
            {
            // Only CryptographicException, e.g. a wrong key or bad padding, becomes an
            // SQLsafeException. Other exceptions pass through unchanged.
            SQLsafeException.Throw ("Could not decrypt data.  Incorrect password or corrupted data.", ce);
            }
         }

      /// <summary>
      /// Cryptography worker method for use when <paramref name="inputBuffer"/> is an unmanaged buffer of data.
      /// </summary>
      /// <param name="inputBuffer">The buffer to read data from.</param>
      /// <param name="inputBufferOffset">The offset in bytes to read data from.</param>
      /// <param name="inputBufferSize">The total number of bytes to read from <paramref name="inputBuffer"/> starting at <paramref name="inputBufferOffset"/>.</param>
      /// <param name="encrypt"><c>True</c> to encrypt; <c>False</c> to decrypt.</param>
      unsafe public void CryptDecrypt (void* inputBuffer, int inputBufferOffset, ref int inputBufferSize, bool encrypt)
         {
         Logger.DebugFormat("CryptDecrypt(inputBufferOffset={0}, inputBufferSize={1}, encrypt={2})", inputBufferOffset, inputBufferSize, encrypt);
         var outSize = inputBufferSize + (alg.BlockSize * 2);
         if (unmanagedSwapBuffer == null || unmanagedSwapBuffer.Length < outSize)
            {
            // need a bigger buffer
            unmanagedSwapBuffer = new byte[outSize];
            }
         // The data is copied out of unmanaged memory, transformed in the managed buffer, and
         // copied back with the new size. The caller's memory must hold the grown output.
         var ptr = new IntPtr((long)inputBuffer + inputBufferOffset);
         Marshal.Copy(ptr, unmanagedSwapBuffer, 0, inputBufferSize);
         CryptDecrypt(unmanagedSwapBuffer, 0, ref inputBufferSize, encrypt);
         Marshal.Copy(unmanagedSwapBuffer, 0, ptr, inputBufferSize);
         }

      #region IDisposable Implementation
      /// <summary>
      /// Perform object cleanup.
      /// </summary>
      public void Dispose()
         {
         // A transform is null if its direction was never used.
         if (xfrmDec != null)
            {
            xfrmDec.Dispose();
            }
         if (xfrmEnc != null)
            {
            xfrmEnc.Dispose();
            }
         // The algorithm is always created by the constructor, so it is cleared unconditionally.
         alg.Clear();
         }
      #endregion
      }
}
