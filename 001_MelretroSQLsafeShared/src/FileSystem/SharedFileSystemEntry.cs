/*
 * Describes one node of a browsable file tree: a folder or file with its full path, display name
 * and child nodes, and is marked serializable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared.FileSystem
{
    [Serializable]
    public class SharedFileSystemEntry
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public List<SharedFileSystemEntry> Childs { get; set; }


        /// <summary>
        /// The two-argument form always makes a folder. Both constructors start with an empty child
        /// list, so callers can AddRange into Childs at once without a null check.
        /// </summary>
        public SharedFileSystemEntry(string path, string name)
        {
            Path = path;
            Name = FileSystemHelper.GetName(name);
            Childs = new List<SharedFileSystemEntry>();
            IsFolder = true;
        }

        public SharedFileSystemEntry(string path, string name, bool isFolder)
        {
            Path = path;
            Name = FileSystemHelper.GetName(name);
            IsFolder = isFolder;
            Childs = new List<SharedFileSystemEntry>();
        }
    }
}
