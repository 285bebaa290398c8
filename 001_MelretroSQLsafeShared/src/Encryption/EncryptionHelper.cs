using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Encryption
{
   /// <summary>
   /// Provides encryption helper functions for transformed passwords.
   /// </summary>
   public static class EncryptionHelper
      {
      /// <summary>
      /// Quick wrapper around native incompatible decryption functions for non-native supported ciphers (<see cref="EncryptionType.AES_128_CAPI"/>, <see cref="EncryptionType.AES_128_CAPI_ATLAS"/>, <see cref="EncryptionType.AES_256_CAPI"/>).
      /// </summary>
      /// <param name="inBuffer">The encrypted data.</param>
      /// <param name="inSize">The size in bytes of the encrypted data.</param>
      /// <param name="outBuffer">The buffer to hold the clear text output.</param>
      /// <param name="outSize">The size in bytes of the output buffer.</param>
      /// <param name="key">The derived base key.</param>
      /// <param name="encrypt"><c>True</c> to encrypt, <c>False</c> to decrypt.</param>
      [DllImport ("Melretro_compression8_x64.dll", CallingConvention = CallingConvention.Cdecl)]
      internal static extern int QCryptDecryptFIPS (byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, byte[] key, bool encrypt);

      /// <summary>
      /// Delegate to <see cref="QCryptDecryptFIPS"/> or a managed version of the same function for systems older than Windows XP and for Mono on Unix, which has no native library.
      /// </summary>
      /// <param name="inBuffer">The encrypted data.</param>
      /// <param name="inSize">The size in bytes of the encrypted data.</param>
      /// <param name="outBuffer">The buffer to hold the clear text output.</param>
      /// <param name="outSize">The size in bytes of the output buffer.</param>
      /// <param name="key">The derived base key.</param>
      /// <param name="encrypt"><c>True</c> to encrypt, <c>False</c> to decrypt.</param>
      /// <returns>The size in bytes of the data written to the output buffer.</returns>
      private delegate int QCryptDecrypt (byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, byte[] key, bool encrypt);
      private static QCryptDecrypt ApiCryptDecrypt;

      static EncryptionHelper()
         {
         ApiCryptDecrypt = QCryptDecryptFIPS;
         // The choice is made once per process. Windows versions below 5.1 and Unix use the
         // managed routine. Everything else calls the native library, which must then be loadable.
         if (Environment.OSVersion.Version < new Version (5, 1) || Environment.OSVersion.Platform == PlatformID.Unix)
            {
            ApiCryptDecrypt = QCryptDecryptNET;
            }
         }

      /// <summary>
      /// Quickly encrypt a string using the ICryptoTransform object matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="plaintext">The string to encrypt.</param>
      /// <returns>The encrypted, Base64 encoded value.</returns>
      public static string QuickEncrypt (string plaintext)
         {
         return QuickEncryptInternal (plaintext, false);
         }

      /// <summary>
      /// Quickly encrypt a string using the ICryptoTransform object matching <see cref="EncryptionType.AES_256_CAPI"/> if FIPS is required.
      /// </summary>
      /// <param name="plaintext">The string to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.</param>
      /// <returns>The encrypted, Base64 encoded value.</returns>
      public static string QuickEncrypt(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, isFipsRequired);
      }

      /// <summary>
      /// Quickly decrypt a string using the ICryptoTransform object matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The string to decrypt.</param>
      /// <returns>The decrypted value.</returns>
      public static string QuickDecrypt (string encryptedText)
         {
         return QuickDecryptInternal (encryptedText);
         }

      /// <summary>
      /// Quickly decrypt a string using the ICryptoTransform object matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The string to decrypt.</param>
      /// <param name="unicode"><c>True</c> to decode the return value as unicode; <c>False</c> to decode the return value as ASCII.</param>
      /// <returns>The decrypted value.</returns>
      public static string QuickDecrypt (string encryptedText, bool unicode)
         {
         return QuickDecryptInternal (encryptedText, unicode);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.RC2_40_CAPI"/>.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptBackupPassword (string plaintext)
         {
         return QuickEncryptInternal (plaintext, EncryptionType.RC2_40_CAPI, false);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.AES_256_CAPI"/> if FIPS is required.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptBackupPassword(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, EncryptionType.RC2_40_CAPI, isFipsRequired);
      }

      /// <summary>
      /// Quick wrapper around native DPAPI decrypt with ICryptoTransform implementation matching <see cref="EncryptionType.RC2_40_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The password to decrypt.</param>
      /// <returns>The decrypted string.</returns>
      public static string DecryptBackupPassword (string encryptedText)
         {
         return QuickDecryptInternal (encryptedText, EncryptionType.RC2_40_CAPI);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.AES_128_CAPI"/>.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptRestorePassword (string plaintext)
         {
         return QuickEncryptInternal (plaintext, EncryptionType.AES_128_CAPI, false);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.AES_256_CAPI"/> if FIPS is required.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptRestorePassword(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, EncryptionType.AES_128_CAPI, isFipsRequired);
      }

      /// <summary>
      /// Quick wrapper around native DPAPI decrypt with ICryptoTransform implementation matching <see cref="EncryptionType.AES_128_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The password to decrypt.</param>
      /// <returns>The decrypted string.</returns>
      public static string DecryptRestorePassword (string encryptedText)
         {
         return QuickDecryptInternal (encryptedText, EncryptionType.AES_128_CAPI);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.DES_56_CAPI"/>.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptSqlPassword (string plaintext)
         {
         return QuickEncryptInternal (plaintext, EncryptionType.DES_56_CAPI, false);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.AES_256_CAPI"/> if FIPS is required.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptSqlPassword(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, EncryptionType.DES_56_CAPI, isFipsRequired);
      }

      /// <summary>
      /// Quick wrapper around native DPAPI decrypt with ICryptoTransform implementation matching <see cref="EncryptionType.DES_56_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The password to decrypt.</param>
      /// <returns>The decrypted string.</returns>
      public static string DecryptSqlPassword (string encryptedText)
         {
         return QuickDecryptInternal (encryptedText, EncryptionType.DES_56_CAPI);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptWindowsPassword (string plaintext)
         {
         return QuickEncryptInternal (plaintext, EncryptionType.TripleDES_CAPI, false);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.AES_256_CAPI"/> if FIPS is required.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptWindowsPassword(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, EncryptionType.TripleDES_CAPI, isFipsRequired);
      }

      /// <summary>
      /// Quick wrapper around native DPAPI decrypt with ICryptoTransform implementation matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The password to decrypt.</param>
      /// <returns>The decrypted string.</returns>
      public static string DecryptWindowsPassword (string encryptedText)
         {
         return QuickDecryptInternal (encryptedText, EncryptionType.TripleDES_CAPI);
         }

      /// <summary>
      /// Quick wrapper around native DPAPI encrypt with ICryptoTransform implementation matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="plaintext">The password to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.</param>
      /// <returns>The encrypted string.</returns>
      public static string EncryptTsmClientOwnerPassword(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, EncryptionType.TripleDES_CAPI, isFipsRequired);
      }


      /// <summary>
      /// Quick wrapper around native DPAPI decrypt with ICryptoTransform implementation matching <see cref="EncryptionType.TripleDES_CAPI"/>.
      /// </summary>
      /// <param name="encryptedText">The password to decrypt.</param>
      /// <returns>The decrypted string.</returns>
      public static string DecryptTsmClientOwnerPassword(string encryptedText)
      {
         return QuickDecryptInternal(encryptedText, EncryptionType.TripleDES_CAPI);
      }

      /// <summary>
      /// Check if the server is configured for FIPS mode.
      /// </summary>
      public static bool IsFipsEnabled()
      {
         try
         {
            if (Environment.OSVersion.Version.Major >= 6)
            {
               bool fipsEnabled = false;
               uint status = NativeMethods.BCryptGetFipsAlgorithmMode(out fipsEnabled);
               // && binds tighter than ||. Any failing status other than 0xC0000034 counts as FIPS
               // on, and so does a successful call that reports it on. Status 0xC0000034 leaves
               // the answer to the returned flag.
               if (0u != status && 0xC0000034u != status || fipsEnabled)
               {
                  return true;
               }
               else
               {
                  return false;
               }
            }
            else
            {
               // Systems below version 6 have no CNG call, so the LSA policy value is read
               // instead. A missing key or value means FIPS off.
               using (RegistryKey lsakey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Lsa", false))
               {
                  if (lsakey == null)
                  {
                     return false;
                  }

                  object o = lsakey.GetValue("FIPSAlgorithmPolicy");
                  if (o == null)
                  {
                     return false;
                  }

                  // The cast expects a DWORD value. Any other type throws and ends up in the catch
                  // as FIPS off.
                  int flag = (int) o;

                  if (flag == 1)
                  {
                     return true;
                  }
                  else
                  {
                     return false;
                  }
               }
            }

         }
         catch (Exception ex)
         {
            // Any failure is reported as FIPS off rather than thrown.
            Logger.DebugFormat("SQL Safe experienced an error while determining FIPS status.  {0}", ex.Message);
            return false;
         }
      }

      /// <summary>
      /// Check if the host supports FIPS encryption.
      /// </summary>
      public static bool DoesHostSupportFips()
      {
         try
         {
            // Failures reading system metrics count as no FIPS support.
            return SystemMetrics.Current.OperatingSystem.IsFipsSupported;
         }
         catch (Exception ex)
         {
            Logger.Debug("EncryptionHelper.DoesHostSupportFips: failed to determine FIPS support on " + Environment.MachineName + ".  Reason: " + ex.Message);
            return false;
         }
      }

      /// <summary>
      /// Encrypt or decrypt a <see cref="byte"/> array.
      /// </summary>
      /// <param name="data">The data to encrypt/decrypt.</param>
      /// <param name="password">The password to use for encryption.</param>
      /// <param name="encrypt"><c>True</c> to encrypt, <c>False</c> to decrypt.</param>
      /// <returns>The encrypted/decrypted data in a new <see cref="byte"/> array.</returns>
      public static byte[] Crypt (byte[] data, string password, bool encrypt)
         {
         // The salt is fixed, so the same password always derives the same key. That is what lets
         // data encrypted here be decrypted later.
         byte[] salt = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
         // Twice the input length leaves room for padding, e.g. 10 input bytes get a 20-byte
         // buffer. The call reports how many bytes it actually wrote.
         byte[] outBuffer = new byte[data.Length * 2];

         PasswordDeriveBytes pdb = new PasswordDeriveBytes (Encoding.Unicode.GetBytes (password), salt);

         // 16 bytes is a 128-bit key, the size the managed fallback sets.
         byte[] derivedKey = pdb.GetBytes(16);

         int outSize = ApiCryptDecrypt(data, data.Length, outBuffer, outBuffer.Length, derivedKey, encrypt);
         // Trim to the bytes actually written. A result of 0 yields an empty array.
         byte[] encryptedData = new byte[outSize];
         Buffer.BlockCopy (outBuffer, 0, encryptedData, 0, outSize);

         return encryptedData;
         }

      /// <summary>
      /// Determines the type of <see cref="CipherMode"/> to use for a given set of parameters.
      /// </summary>
      /// <param name="encryptionType">The type of encryption being used.</param>
      /// <param name="version">The archive version.</param>
      /// <param name="arch">The archive architecture flag.</param>
      /// <param name="qfe13150"><c>True</c> if QFE13150 is applied to the Advanced Encryption Services; <c>False</c> otherwise.</param>
      /// <returns>One of the values of the <see cref="CipherMode"/> enumeration.</returns>
      public static CipherMode GetCipherMode(EncryptionType encryptionType, byte version, byte arch, bool qfe13150)
      {
         CipherMode cm;
         switch (encryptionType)
         {
            case EncryptionType.None:
               // The result is the enum's zero value, which is none of the named modes.
               cm = default(CipherMode);
               break;
            case EncryptionType.AES_128_SAFE:
            case EncryptionType.AES_256_SAFE:
               cm = CipherMode.ECB;
               // For the SAFE AES types, only archives with version 96 and arch 6 and without
               // qfe13150 use CBC. Every other SAFE archive uses ECB.
               if (96 == version && 6 == arch && !qfe13150)
               {
                  // On Windows below 5.1, such an archive throws before any mode is returned.
                  if (Environment.OSVersion.Version < new Version (5, 1))
                  {
                     SQLsafeException.Throw ("Windows 2003 or later is required to restore this archive.");
                  }
                  cm = CipherMode.CBC;
               }
               break;
            case EncryptionType.AES_128_CAPI:
            case EncryptionType.RC2_40_CAPI:
            case EncryptionType.DES_56_CAPI:
            case EncryptionType.TripleDES_CAPI:
            case EncryptionType.AES_128_CAPI_ATLAS:
            case EncryptionType.AES_256_CAPI:
               cm = CipherMode.CBC;
               // Archive version 80 is the only CAPI case read with ECB. All other versions use
               // CBC.
               if (80 == version)
               {
                  cm = CipherMode.ECB;
               }
               break;
            default:
               // An unknown type throws rather than falling back to a default mode.
               throw new NotSupportedException (string.Format ("Unsupported encryption type, {0}", encryptionType));
         }
         return cm;
      }

      /// <summary>
      /// Encrypt a <see cref="String"/>. Unicode forced for backwards-compatibility.
      /// </summary>
      /// <param name="plaintext">The <see cref="String"/> to encrypt.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.  AES 256 if FIPS is required, TripleDES if FIPS is not required.</param>
      /// <returns>The encrypted <see cref="String"/>.</returns>
      internal static string QuickEncryptInternal(string plaintext, bool isFipsRequired)
      {
         return QuickEncryptInternal(plaintext, EncryptionType.TripleDES_CAPI, isFipsRequired);
      }

      /// <summary>
      /// Encrypt a <see cref="String"/>. Unicode forced for backwards-compatibility.
      /// </summary>
      /// <param name="plaintext">The <see cref="String"/> to encrypt.</param>
      /// <param name="encryptionType">The type of encryption that will be used.</param>
      /// <param name="isFipsRequired">Required FIPS AES encryption flag.  AES 256 if FIPS is required, TripleDES if FIPS is not required.</param>
      /// <returns>The encrypted <see cref="String"/>.</returns>
      internal static string QuickEncryptInternal(string plaintext, EncryptionType encryptionType, bool isFipsRequired)
      {
         // Null passes through as null, mirroring the decrypt side.
         if (plaintext == null) return null;
         // Plaintext is always encoded as UTF-16. Decrypt defaults to unicode true so the two
         // sides match, and decoding as ASCII would garble it.
         var data = Encoding.Unicode.GetBytes (plaintext);
         string encryptedString;
         // When FIPS is on or required, encryptionType is ignored and AES 256 with the prefix is
         // always used. The decrypt side recognises this output by the prefix alone.
         if (IsFipsEnabled() || isFipsRequired)
         {
            // IsFipsEncrypted strips this prefix again before Base64 decoding.
            encryptedString = "MpQNpbBojr" + Convert.ToBase64String(Aes256Transform(data, true));
         }
         else
         {
            // Without FIPS, the factory's provider for the given type is used. Decryption must
            // name the same type.
            using (var cryptoServiceProvider = CryptoServiceProviderFactory.GetCryptoServiceProvider (encryptionType))
            {
               try
               {
                  using (var transform = cryptoServiceProvider.CreateEncryptor())
                  {
                     encryptedString = Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
                  }
               }
               finally
               {
                  // Clear runs in finally so the provider's resources are released even when the
                  // transform throws.
                  cryptoServiceProvider.Clear();
               }
            }
         }

         return encryptedString;
      }

      /// <summary>
      /// Decrypt a <see cref="String"/>. Unicode forced for backwards-compatibility.
      /// </summary>
      /// <param name="encryptedText">The <see cref="String"/> to decrypt.</param>
      /// <returns>The decrypted <see cref="String"/>.</returns>
      internal static string QuickDecryptInternal (string encryptedText)
         {
         // Overloads without a type use TripleDES, and overloads without the flag decode as
         // Unicode.
         return QuickDecryptInternal (encryptedText, true);
         }

      /// <summary>
      /// Decrypt a <see cref="String"/>.
      /// </summary>
      /// <param name="encryptedText">The <see cref="String"/> to decrypt.</param>
      /// <param name="unicode"><c>True</c> to decode the return value as unicode; <c>False</c> to decode the return value as ASCII.</param>
      /// <returns>The decrypted <see cref="String"/>.</returns>
      internal static string QuickDecryptInternal (string encryptedText, bool unicode)
         {
         return QuickDecryptInternal (encryptedText, unicode, EncryptionType.TripleDES_CAPI);
         }

      /// <summary>
      /// Decrypt a <see cref="String"/>. Unicode forced for backwards-compatibility.
      /// </summary>
      /// <param name="encryptedText">The <see cref="String"/> to decrypt.</param>
      /// <param name="encryptionType">The type of encryption that is being used.</param>
      /// <returns>The decrypted <see cref="String"/>.</returns>
      internal static string QuickDecryptInternal (string encryptedText, EncryptionType encryptionType)
         {
         return QuickDecryptInternal (encryptedText, true, encryptionType);
         }

      /// <summary>
      /// Decrypt a <see cref="String"/>.
      /// </summary>
      /// <param name="encryptedtext">The <see cref="String"/> to decrypt.</param>
      /// <param name="unicode"><c>True</c> to decode the return value as unicode; <c>False</c> to decode the return value as ASCII.</param>
      /// <param name="encryptionType">The type of encryption that is being used.</param>
      /// <returns>The decrypted <see cref="String"/>.</returns>
      internal static string QuickDecryptInternal (string encryptedtext, bool unicode, EncryptionType encryptionType)
         {
         // Null in gives null out. An empty string is returned unchanged without decrypting.
         if (encryptedtext == null) return null;

         // empty string is (char)0
         if (encryptedtext.Length == 0) return encryptedtext;
         var plaintext = string.Empty;
         string csEncryptedText = string.Empty;

         // The prefix decides the path whatever encryptionType is passed. Text written in FIPS
         // mode still decrypts after FIPS is turned off. Text written without FIPS is decrypted
         // with the given type's provider.
         if (IsFipsEncrypted(encryptedtext, out csEncryptedText))
         {
            //inBuffer is raw binary data, output will also be raw binary data
            plaintext = unicode ? 
               Encoding.Unicode.GetString(Aes256Transform(Convert.FromBase64String(csEncryptedText), false)) : 
               Encoding.ASCII.GetString(Aes256Transform(Convert.FromBase64String(csEncryptedText), false));
         }
         else
         {
            using (var cryptoServiceProvider = CryptoServiceProviderFactory.GetCryptoServiceProvider(encryptionType))
            {
               try
               {
                  // Input that is not Base64 throws FormatException, which is not caught here.
                  var data = Convert.FromBase64String(encryptedtext);
                  using (var transform = cryptoServiceProvider.CreateDecryptor())
                  {
                     // This flag must match how the text was encoded before encryption. All
                     // encrypt methods here use Unicode.
                     if (unicode)
                     {
                        plaintext = Encoding.Unicode.GetString(transform.TransformFinalBlock(data, 0, data.Length));
                     }
                     else
                     {
                        plaintext = Encoding.ASCII.GetString(transform.TransformFinalBlock(data, 0, data.Length));
                     }
                  }
               }
               finally
               {
                  cryptoServiceProvider.Clear();
               }
            }
         }

         return plaintext;
         }

      /// <summary>
      /// Check the input source for the correct FIPS encryption prefix
      /// </summary>
      /// <param name="encryptedtextin">The input source which needs to be examined</param>
      /// <param name="encryptedtextout">The remaining input source after removing the found FIPS encryption prefix</param>
      /// <returns>True - If the input source has a FIPS encryption prefix; False- If not found.</returns>
      private static bool IsFipsEncrypted(string encryptedtextin, out string encryptedtextout)
      {
         if (encryptedtextin.StartsWith("MpQNpbBojr"))
         {
            // The remainder after the prefix is the Base64 ciphertext.
            encryptedtextout = encryptedtextin.Substring("MpQNpbBojr".Length);
            return true;
         }
         else
         {
            encryptedtextout = encryptedtextin;
            return false;
         }
      }

      /// <summary>
      /// Encrypt the source using a FIPS compliant AES 256 implementation.
      /// </summary>
      /// <param name="buffer">The buffer which needs to be encrypted.</param>
      /// <param name="encrypt">If true, encrypt the contents.  Otherwise, decrypt the contents.</param>
      private static byte[] Aes256Transform(byte[] buffer, bool encrypt)
      {
         // Twice the input length leaves room for padding. The native call reports the bytes
         // written.
         byte[] outBuffer = new byte[buffer.Length * 2];
         // No key is stored with the ciphertext. Decrypting only works if this call yields the
         // same key that was used to encrypt.
         byte[] key = CryptoServiceProviderFactory.GenerateKey(new KeySizes(128, 256, 64));
         // This calls the native library directly rather than through ApiCryptDecrypt. The FIPS
         // path therefore needs the native library even where the managed fallback was chosen.
         int outSize = QCryptDecryptFIPS(buffer, buffer.Length, outBuffer, outBuffer.Length, key, encrypt);
         byte[] encryptedData = new byte[outSize];
         Buffer.BlockCopy(outBuffer, 0, encryptedData, 0, outSize);
         return encryptedData;
      }

      private static int QCryptDecryptNET (byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, byte[] key, bool encrypt)
         {
         using (var csp = new RijndaelManaged())
            {
            csp.BlockSize = 128;
            // The key must be 16 bytes long, which matches what Crypt derives.
            csp.KeySize = 128;
            csp.Mode = CipherMode.ECB;
            csp.Key = key;
            using (var transform = encrypt ? csp.CreateEncryptor() : csp.CreateDecryptor())
               {
               byte[] encrypted = transform.TransformFinalBlock (inBuffer, 0, inBuffer.Length);
               // Output that does not fit returns 0 written bytes, which callers turn into an
               // empty result.
               if (encrypted.Length > outBuffer.Length)
                  {
                  return 0;
                  }
               Buffer.BlockCopy (encrypted, 0, outBuffer, 0, encrypted.Length);
               return encrypted.Length;
               }
            }
         }
      }
}
