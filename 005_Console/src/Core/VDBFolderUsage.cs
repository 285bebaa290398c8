/*
 * Serializable pair of free and used space values, both unsigned 64-bit and zero unless set
 * through the constructor or properties.
 */
using System;

namespace Core
{
    [Serializable()]
    public class VDBFolderUsage
    {
        ulong _freeSpace;
        ulong _usedSpace;

        public VDBFolderUsage()
        {
        }
        public VDBFolderUsage(ulong free, ulong used)
        {
            this._freeSpace = free;
            this._usedSpace = used;
        }

        public ulong FreeSpace
        {
            get { return _freeSpace; }
            set { _freeSpace = value; }
        }

        public ulong UsedSpace
        {
            get { return _usedSpace; }
            set { _usedSpace = value; }
        }
    }
}
