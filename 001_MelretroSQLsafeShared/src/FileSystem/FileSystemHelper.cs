namespace Melretro.SQLsafe.Shared.FileSystem
{
    /// <summary>
    /// Helpers for names of files, folders, drives and network servers.
    /// </summary>
    public static class FileSystemHelper
    {
        /// <summary>
        /// The last part of a path, without trailing separators: "C:\" gives "C:", "\\server" gives
        /// "server" and "D:\Backups\" gives "Backups".
        /// </summary>
        public static string GetName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string trimmed = path.TrimEnd('\\', '/');
            if (trimmed.Length == 0)
                return path;
            int separator = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return separator < 0 ? trimmed : trimmed.Substring(separator + 1);
        }
    }
}
