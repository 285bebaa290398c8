using System;

namespace Melretro.SQLsafe.IO
{
    public static class AlignmentHelper
    {
        /// <summary>
        /// Rounds value up to the next multiple of alignment, which must be a power of two.
        /// </summary>
        public static ulong Align64(ulong value, ulong alignment)
        {
            return (value + alignment - 1) & ~(alignment - 1);
        }
    }
}
