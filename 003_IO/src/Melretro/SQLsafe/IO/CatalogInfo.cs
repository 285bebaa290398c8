using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;


namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Holds catalog data gathered from the first device: a byte array, a backup type byte, and two
    /// lists of byte arrays that Write serializes in a fixed order.
    /// </summary>
    public class CatalogInfo
    {
        internal byte[] accumulator;
        internal int accumulated;
        internal byte BackupType;
        internal byte[] SCIN;
        internal List<byte[]> GroupIndexes;
        internal static readonly byte[] EMPTY_BYTE_ARRAY = new byte[0];
        internal List<byte[]> ItemIndexes;

        public CatalogInfo()
        {
            this.GroupIndexes = new List<byte[]>();
            this.ItemIndexes = new List<byte[]>();
        }

        /// <summary>
        /// Writes the SCIN length and bytes, then each list as a count followed by length-prefixed
        /// entries; a zero-length entry writes only its length, so a reader must not expect bytes
        /// after a zero.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Write(Stream stream)
        {
            VrContentMapper.Write(stream, this.SCIN.Length);
            VrContentMapper.Write(stream, this.SCIN);
            VrContentMapper.Write(stream, this.GroupIndexes.Count);
            if (this.GroupIndexes.Count != 0)
            {
                List<byte[]>.Enumerator enumerator = this.GroupIndexes.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    byte[] allocated = enumerator.Current;
                    VrContentMapper.Write(stream, allocated.Length);
                    if (allocated.Length != 0)
                    {
                        VrContentMapper.Write(stream, allocated);
                    }
                }
            }
            VrContentMapper.Write(stream, this.ItemIndexes.Count);
            if (this.ItemIndexes.Count != 0) {
                List<byte[]>.Enumerator enumerator2 = this.ItemIndexes.GetEnumerator();
                while (enumerator2.MoveNext()) {
                    byte[] allocated2 = enumerator2.Current;
                    VrContentMapper.Write(stream, allocated2.Length);
                    if (allocated2.Length != 0)
                    {
                        VrContentMapper.Write(stream, allocated2);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Pads the list with shared empty arrays until index exists, then stores value there;
        /// setting index 5 on an empty list adds six entries and replaces the last.
        /// </summary>
        public void Set(List<byte[]> list, int index, byte[] value)
        {
            // A null list is replaced only locally, so the value stored in it is not visible to
            // the caller.
            if (list == null)
            {
                list = new List<byte[]>();
            }
            if (list.Count <= index)
            {
                do
                {
                    list.Add(EMPTY_BYTE_ARRAY);
                }
                while (list.Count <= index);
            }
            list[index] = value;
        }
        /// <summary>
        /// As in Set, a null list is replaced only inside this method and the caller's reference
        /// stays null.
        /// </summary>
        public void Add(List<byte[]> list, byte[] value)
        {
            if (list == null)
            {
                list = new List<byte[]>();
            }
            list.Add(value);
        }
    }
}
