namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// What the content scanner expects the next bytes of a stripe to be.
    /// </summary>
    public enum XB_SafeState_e
    {
        XB_STATE_DBLK = 0,
        XB_STATE_STREAM = 1,
        XB_STATE_STREAM_DATA = 2,
        XB_STATE_DRAIN_STREAM = 3
    }

    /// <summary>
    /// Whether scanning of a catalog stream goes on.
    /// </summary>
    public enum XB_Scan_e
    {
        SCAN_CONTINUE = 0,
        SCAN_DISCONTINUE = 1
    }
}
