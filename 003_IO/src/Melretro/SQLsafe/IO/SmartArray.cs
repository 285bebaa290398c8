using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// An array that grows to fit any index that is set. An index never set, or removed, reads as
    /// the default value given to the constructor.
    /// </summary>
    public class SmartArray<T>
    {
        private readonly List<T> items;
        private readonly T defaultValue;

        public SmartArray()
            : this(default(T))
        {
        }

        public SmartArray(T defaultValue)
        {
            this.items = new List<T>();
            this.defaultValue = defaultValue;
        }

        public T this[int index]
        {
            get
            {
                return (index < this.items.Count) ? this.items[index] : this.defaultValue;
            }
            set
            {
                while (this.items.Count <= index)
                {
                    this.items.Add(this.defaultValue);
                }
                this.items[index] = value;
            }
        }

        public void Remove(int index)
        {
            if (index < this.items.Count)
            {
                this.items[index] = this.defaultValue;
            }
        }
    }
}
