/*
 * Offers static checks on paths: whether a path is local, and whether a file can be read or a
 * directory written, read and cleaned up. Each access check logs the failure at debug level and
 * throws FileReadWriteAccessException with the original exception inside, so callers need to catch
 * only that type.
 */
using System;
using System.IO;
using Core.Exceptions;
using Core.Win32;

namespace Core.Helpers
{
    public class FileSystem
    {
        /// <summary>
        /// WNet.IsLocalPath and DriveInfo must both agree; a path that WNet accepts still fails if
        /// its drive is reported as a network drive.
        /// </summary>
        public static bool IsLocalPath(string path)
        {
            if (!WNet.IsLocalPath(path))
            {
                return false;
            }
            DriveInfo drive = new DriveInfo(path);
            if (DriveType.Network == drive.DriveType)
            {
                return false;
            }
            return true;
        }

        public static void VerifyReadAccess(string file)
        {
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    // Reading one byte proves the content is readable. On an empty file ReadByte
                    // returns -1 without throwing, so an empty file passes.
                    stream.ReadByte();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                Melretro.SQLsafe.Shared.Logger.Debug(string.Format("VerifyReadAccess({0}) Access Exception: ", file), ex);
                throw new FileReadWriteAccessException(string.Format("Failed to read from file {0}", file), ex);
            }
        }

        /// <summary>
        /// Proves a directory allows create, write, read and delete by round-tripping a one-byte
        /// temporary file.
        /// </summary>
        public static void VerifyReadWriteAccess(string path)
        {
            string filepath = string.Empty;
            int maxTries = 0;
            bool created = false;

            try
            {
                do
                {
                    // Gives up after 10 names that already exist. The ApplicationException thrown
                    // here is wrapped by the catch below, like any other failure such as an
                    // invalid path.
                    if (++maxTries > 10)
                    {
                        throw new ApplicationException(
                            string.Format("A random filename could not be generated.  ({0})",
                                          filepath));
                    }
                    filepath = Path.Combine(path, String.Concat("SQLvdb_", Path.GetRandomFileName()));
                } while (File.Exists(filepath));
            }
            catch (Exception ex)
            {
                Melretro.SQLsafe.Shared.Logger.Debug(string.Format("VerifyReadWriteAccess({0}) Access Exception: ", path), ex);
                throw new FileReadWriteAccessException(string.Format("File access failed for path {0}", path), ex);
            }

            try
            {
                try
                {
                    using (FileStream stream = File.Create(filepath))
                    {
                        // Set only after Create succeeds, so the cleanup never deletes a file this
                        // call did not make.
                        created = true;
                        stream.WriteByte(1);
                    }
                }
                catch (Exception ex)
                {
                    Melretro.SQLsafe.Shared.Logger.Debug(string.Format("VerifyReadWriteAccess({0}) Create/Write Exception: ", path), ex);
                    throw new FileReadWriteAccessException(string.Format("File write failed for path {0}", path), ex);
                }
                try
                {
                    File.ReadAllBytes(filepath);
                }
                catch (Exception ex)
                {
                    Melretro.SQLsafe.Shared.Logger.Debug(string.Format("VerifyReadWriteAccess({0}) Read Exception: ", path), ex);
                    throw new FileReadWriteAccessException(string.Format("File read failed for path {0}", path), ex);
                }
            }
            finally
            {
                // An exception thrown from this finally block replaces any exception already
                // leaving the write or read step.
                try
                {
                    if (created && File.Exists(filepath))
                    {
                        File.Delete(filepath);
                    }
                }
                catch (Exception ex)
                {
                    Melretro.SQLsafe.Shared.Logger.Debug(string.Format("VerifyReadWriteAccess({0}) Delete Exception: ", path), ex);
                    throw new FileReadWriteAccessException(string.Format("File delete failed for path {0}", path), ex);
                }
            }
        }
    }
}
