/*
 * A list of virtual databases that can be sorted by name, copied entry by entry with Clone, and
 * searched by key for removal.
 */
using System;
using System.Collections.Generic;

namespace Core.BackupInfo
{
    [Serializable()]
    public class VirtualDatabaseCollection : List<VirtualDatabase>, ICloneable
    {
        public VirtualDatabaseCollection()
        { }
        public VirtualDatabaseCollection(VirtualDatabase vdb)
            : this()
        {
            Add(vdb);
        }

        public void SortByName()
        {
            // string.CompareTo compares using the current culture, so the order can differ between
            // locales.
            Sort(delegate(VirtualDatabase vdb1, VirtualDatabase vdb2) { return vdb1.Name.CompareTo(vdb2.Name); });
        }

        #region ICloneable Members

        public object Clone()
        {
            VirtualDatabaseCollection collection = new VirtualDatabaseCollection();
            collection.Capacity = Count;
            foreach (VirtualDatabase vdb in this)
            {
                // Each entry's own Clone decides how deep the copy of that entry goes.
                collection.Add((VirtualDatabase)vdb.Clone());
            }
            return collection;
        }

        #endregion

        public void RemoveByKey(Guid key)
        {
            foreach (VirtualDatabase vdb in this)
            {
                if (vdb.Key.Equals(key))
                {
                    Remove(vdb);
                    // Returning right after Remove stops the enumeration before the changed list
                    // is enumerated again; only the first entry with a matching key is removed.
                    return;
                }
            }
        }
    }
}
