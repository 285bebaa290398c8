using System;
using System.Security.Cryptography;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Encryption
{
   /// <summary>
   /// Creates the symmetric algorithms behind the password helpers of <see cref="EncryptionHelper"/>,
   /// keyed with the application's fixed key so that a value encrypted on one machine decrypts on
   /// another.
   /// </summary>
   public static class CryptoServiceProviderFactory
      {
      private static readonly byte[] Salt = Encoding.ASCII.GetBytes (typeof (CryptoServiceProviderFactory).FullName);
      private const int Iterations = 1000;

      /// <summary>
      /// Gets a <see cref="SymmetricAlgorithm"/> for a CAPI <see cref="EncryptionType"/>, with its
      /// key and IV set.
      /// </summary>
      /// <param name="encryptionType">The type of encryption.</param>
      /// <returns>The algorithm; the caller disposes it.</returns>
      public static SymmetricAlgorithm GetCryptoServiceProvider (EncryptionType encryptionType)
         {
         SymmetricAlgorithm csp;
         switch (encryptionType)
            {
            case EncryptionType.RC2_40_CAPI:
               csp = new RC2CryptoServiceProvider ();
               csp.KeySize = 40;
               break;
            case EncryptionType.DES_56_CAPI:
               csp = new DESCryptoServiceProvider ();
               break;
            case EncryptionType.TripleDES_CAPI:
               csp = new TripleDESCryptoServiceProvider ();
               csp.KeySize = 192;
               break;
            case EncryptionType.AES_128_CAPI:
            case EncryptionType.AES_128_CAPI_ATLAS:
               csp = new RijndaelManaged ();
               csp.BlockSize = 128;
               csp.KeySize = 128;
               break;
            case EncryptionType.AES_256_CAPI:
               csp = new RijndaelManaged ();
               csp.BlockSize = 128;
               csp.KeySize = 256;
               break;
            default:
               throw new NotSupportedException (string.Format ("Unsupported encryption type, {0}", encryptionType));
            }

         csp.Mode = CipherMode.CBC;
         csp.Padding = PaddingMode.PKCS7;
         var material = DeriveBytes (csp.KeySize / 8 + csp.BlockSize / 8);
         var key = new byte[csp.KeySize / 8];
         var iv = new byte[csp.BlockSize / 8];
         Buffer.BlockCopy (material, 0, key, 0, key.Length);
         Buffer.BlockCopy (material, key.Length, iv, 0, iv.Length);
         csp.Key = key;
         csp.IV = iv;
         return csp;
         }

      /// <summary>
      /// Generates the application's fixed key at the largest of the given sizes.
      /// </summary>
      /// <param name="keySizes">The legal key sizes, in bits.</param>
      /// <returns>The key.</returns>
      public static byte[] GenerateKey (KeySizes keySizes)
         {
         return DeriveBytes (keySizes.MaxSize / 8);
         }

      private static byte[] DeriveBytes (int count)
         {
         using (var pdb = new Rfc2898DeriveBytes (typeof (EncryptionHelper).FullName, Salt, Iterations))
            {
            return pdb.GetBytes (count);
            }
         }
      }
}
