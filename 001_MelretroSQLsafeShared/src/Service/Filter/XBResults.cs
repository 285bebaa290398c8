/*
 * Enumerates result codes as explicit int values. Members are declared out of numeric order, so
 * read them by value, not by position. The values cover 0–30 except 18 and 24.
 */
namespace Melretro.SQLsafe.Shared.Service.Filter
{
    public enum XBResults: int
    {
        XBLADE_SUCCESSFUL = 0,
        XBLADE_INVALID_BACKUP_HANDLE = 1,
        XBLADE_IO_TRUNCATED_HEADER_READ_FAILURE = 2,
        XBLADE_IO_BACKUP_READ_SFWB_FAILURE = 10,
        XBLADE_IO_BACKUP_READ_SFWB_GOR_FAILURE = 11,
        XBLADE_IO_BACKUP_READ_HEADER_FAILURE = 13,
        BACKUP_FILE_NOT_FOUND = 20,
        BACKUP_PATH_NOT_FOUND = 21,
        BACKUP_FILE_HANDLE_BECAME_INVALID = 25,
        XBLADE_IO_CORRUPTED_SAFE_BLOCK_HEADER = 3,
        XBLADE_IO_TRUNCATED_SFWB_READ_FAILURE = 5,
        XBLADE_IO_DECOMP_SIZE_GT_FAILURE = 6,
        XBLADE_IO_DECOMP_SIZE_LT_FAILURE = 7,
        XBLADE_IO_NOT_A_SAFE_BLOCK_HEADER = 12,
        BACKUP_ACCESS_DENIED = 22,
        XBLADE_IO_BUFFER_ALLOC_FAILURE = 4,
        XBLADE_IO_DECOMP_BUFFER_ALLOC_FAILURE = 8,
        XBLADE_IO_SAFEFILE_CREATE_EVENT_FAILURE = 9,
        XBLADE_IO_SAFEFILE_BUFFER_ALLOC_FAILURE = 14,
        DATABASE_WAS_DELETED = 19,
        BACKUP_SHARING_VIOLATION = 23,
        XBLADE_NOT_COMPLETE = 15,
        XBLADE_NULL_MOUNT_KEY = 16,
        XBLADE_IO_BACKUP_GENERAL_FAILURE = 17,
        MOUNT_KEY_NOT_FOUND = 26,
        INVALID_OR_MISSING_PASSWORD = 27,
        BACKUP_NOT_SUPPORTED = 28,
        serviceHalted = 29,
        /// <summary>
        /// Set to 30, one above the highest other value (serviceHalted = 29), so value &lt;
        /// MAX_XBRESULTS holds for every other member.
        /// </summary>
        MAX_XBRESULTS = 30
    }
}
