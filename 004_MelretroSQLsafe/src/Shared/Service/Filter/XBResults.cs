using System;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
    /// <summary>
    /// XBlade's results enumeration.  This enumeration represents the return codes
    /// returned by the low level XBlade operations called by the XBlade Worker
    /// </summary>
    public enum XBResults
    {
        XBLADE_SUCCESSFUL = 0,
        XBLADE_INVALID_BACKUP_HANDLE = 1,
        XBLADE_IO_TRUNCATED_HEADER_READ_FAILURE = 2,
        XBLADE_IO_BACKUP_READ_SFWB_FAILURE = 10,
        XBLADE_IO_BACKUP_READ_SFWB_GOR_FAILURE = 11,
        XBLADE_IO_BACKUP_READ_HEADER_FAILURE = 13,
        BACKUP_FILE_NOT_FOUND = 20,
        BACKUP_PATH_NOT_FOUND = 21, // for backup file create op
        BACKUP_FILE_HANDLE_BECAME_INVALID = 25, // handle was valid when we opened it

        /// <summary>
        /// Values are grouped by cause, not sorted; numbers are not reassigned, so a code read back
        /// from the native side keeps its meaning.
        /// </summary>
        XBLADE_IO_CORRUPTED_SAFE_BLOCK_HEADER = 3,
        //Truncated backup; due to interrupted writing
        XBLADE_IO_TRUNCATED_SFWB_READ_FAILURE = 5,
        //Output from lossless compression operation does not match input size
        XBLADE_IO_DECOMP_SIZE_GT_FAILURE = 6,
        /// <summary>
        /// Pairs with the GT value above: the decompressed output came out smaller than the
        /// expected size rather than larger.
        /// </summary>
        XBLADE_IO_DECOMP_SIZE_LT_FAILURE = 7,
        //In Use Header is not equal expected format value
        XBLADE_IO_NOT_A_SAFE_BLOCK_HEADER = 12,//SQLSAFE-994
        BACKUP_ACCESS_DENIED = 22, // for backup file create op

        //Buffer allocation failures
        XBLADE_IO_BUFFER_ALLOC_FAILURE = 4,
        XBLADE_IO_DECOMP_BUFFER_ALLOC_FAILURE = 8,
        //Failure to create safe file read worker event
        XBLADE_IO_SAFEFILE_CREATE_EVENT_FAILURE = 9,
        //Failure to allocate safe file buffer
        XBLADE_IO_SAFEFILE_BUFFER_ALLOC_FAILURE = 14,
        // the database was removed from the instance
        DATABASE_WAS_DELETED = 19,
        /// <summary>
        /// Codes 20 to 25 cover opening or creating the backup file; 24 is not assigned.
        /// </summary>
        BACKUP_SHARING_VIOLATION=23,
        //Tracker header is claiming too much of the Safe file
        XBLADE_NOT_COMPLETE = 15,
        //MountKey is invalid.Might be due to incorrectly formatted MountKey or XBlade device may not be running
        XBLADE_NULL_MOUNT_KEY = 16,
        //Failure to open the backup file for RestoreLite IO
        XBLADE_IO_BACKUP_GENERAL_FAILURE = 17,

        /// <summary>
        /// Unlike the null-key case, here the key is usable but no active restore mount matches it.
        /// </summary>
        MOUNT_KEY_NOT_FOUND=26, // The mount key references a restore mount that is not active

        INVALID_OR_MISSING_PASSWORD=27,
        BACKUP_NOT_SUPPORTED=28,//SQLSAFE-1112

        /// <summary>
        /// Sentinel that stays one above the highest code, 28 now; a new code must take a number
        /// below it and this value must then be raised.
        /// </summary>
        MAX_XBRESULTS = 29
    }
}
