using System;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Clears the page header flag bits named by CleanupMask in the pages of a backup data stream
    /// while they are mapped. A mask of 0 leaves the pages as they are.
    /// </summary>
    public class PageCleaner
    {
        private uint cleanupMask;

        public uint CleanupMask
        {
            get { return this.cleanupMask; }
            set { this.cleanupMask = value; }
        }

        /// <summary>
        /// Cleans one page. Returns false, leaving the bytes alone, when they do not start with a
        /// page header, so the caller stops at the end of the pages.
        /// </summary>
        public unsafe bool CleanPage(Page* page)
        {
            if (page->HeaderVersion != 1)
            {
                return false;
            }
            page->FlagBits = (ushort)(page->FlagBits & ~this.cleanupMask);
            return true;
        }
    }
}
