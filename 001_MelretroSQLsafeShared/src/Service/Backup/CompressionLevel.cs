/*
 * Compression settings as integer values; LEVEL1 to LEVEL4, DEFAULT and DEFAULT_LITE are aliases
 * of members declared further down, which C# allows. The obsolete members only raise compiler
 * warnings, so code and parsed values using them still work.
 */
using System;
using System.ComponentModel;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    // NOTE: CompressionLevelType is duplicated in the SQLsafe native engine.  If you change this
    // enumeration, you must also add the additional fields to the native enum.

    /// <summary>
    /// An enumeration of compression levels.
    /// </summary>
    [Serializable]
    public enum CompressionLevel
    {
        /// <summary>
        /// LEVEL1 to LEVEL4 equal 104 to 107, so a stored value cannot be told apart from the
        /// matching AdaptivePID member, and Enum.ToString on it may return either name.
        /// </summary>
        LEVEL1 = AdaptivePID_1,
        LEVEL2 = AdaptivePID_2,
        LEVEL3 = AdaptivePID_3,
        LEVEL4 = AdaptivePID_4,
        /// <summary>
        /// DEFAULT is 102, the same as AdaptivePIDSpeed, which carries the Description; reflecting
        /// on the DEFAULT field itself finds no Description attribute.
        /// </summary>
        DEFAULT = AdaptivePIDSpeed,
        /// <summary>
        /// DEFAULT_LITE shares 104 with LEVEL1 and AdaptivePID_1, so a comparison cannot tell the
        /// three apart.
        /// </summary>
        DEFAULT_LITE = AdaptivePID_1,

        //
        // Summary:
        //     Compress backup option.
        CompressBackup = 5,
        /// <summary>
        /// None is 0, so default(CompressionLevel) is None; CompressBackup (5) sits above the
        /// obsolete 1 to 4 range rather than sharing a value with AdaptivePIDSpeed.
        /// </summary>
        None = 0,
        //
        // Summary:
        //     NRV.
        [Obsolete("This compression level is obsolete.", false)]
        NRV = 1,
        //
        // Summary:
        //     Zlib Fast.
        [Obsolete("This compression level is obsolete.", false)]
        ZlibFast = 2,
        //
        // Summary:
        //     ZlibSmall.
        [Obsolete("This compression level is obsolete.", false)]
        ZlibSmall = 3,
        //
        // Summary:
        //     BZip2.
        [Obsolete("This compression level is obsolete.", false)]
        Bzip2 = 4,
        //
        // Summary:
        //     Adaptive NRV Speed - CPU.
        [Obsolete("This compression level is obsolete.", false)]
        AdaptiveNRVSpeed = 100,
        //
        // Summary:
        //     Adaptive NRV Size.
        [Obsolete("This compression level is obsolete.", false)]
        AdaptiveNRVSize = 101,
        //
        // Summary:
        //     Compress Backup - adaptive libz.
        [Description("Compress Backup")]
        AdaptivePIDSpeed = 102,
        //
        // Summary:
        //     Adaptive PID Size
        AdaptivePIDSize = 103,

        /// <summary>
        /// Adaptive PID - level 1
        /// </summary>
        AdaptivePID_1 = 104,

        /// <summary>
        /// Adaptive PID - level 2 
        /// </summary>
        AdaptivePID_2 = 105,

        /// <summary>
        /// Adaptive PID - level 3
        /// </summary>
        AdaptivePID_3 = 106,

        /// <summary>
        /// Adaptive PID - level 4
        /// </summary>
        AdaptivePID_4 = 107,

        /// <summary>
        /// Each internal value equals the first number in its name times 256 plus the second, e.g.
        /// __INTERNAL_2_1 = 2 × 256 + 1 = 513; every group below follows this.
        /// </summary>
        __INTERNAL_2_1 = 513,
        __INTERNAL_2_2 = 514,
        __INTERNAL_2_3 = 515,
        __INTERNAL_2_4 = 516,
        __INTERNAL_2_5 = 517,
        __INTERNAL_2_6 = 518,
        __INTERNAL_2_7 = 519,
        __INTERNAL_2_8 = 520,
        __INTERNAL_2_9 = 521,

        __INTERNAL_4_1 = 1025,
        __INTERNAL_4_2 = 1026,
        __INTERNAL_4_3 = 1027,
        __INTERNAL_4_4 = 1028,
        __INTERNAL_4_5 = 1029,
        __INTERNAL_4_6 = 1030,
        __INTERNAL_4_7 = 1031,
        __INTERNAL_4_8 = 1032,
        __INTERNAL_4_9 = 1033,

        /// <summary>
        /// This group starts at _0 (7 × 256 = 1792) and runs to _19 (1811), unlike the 1-based
        /// groups for 2 and 4.
        /// </summary>
        __INTERNAL_7_0 = 1792,
        __INTERNAL_7_1 = 1793,
        __INTERNAL_7_2 = 1794,
        __INTERNAL_7_3 = 1795,
        __INTERNAL_7_4 = 1796,
        __INTERNAL_7_5 = 1797,
        __INTERNAL_7_6 = 1798,
        __INTERNAL_7_7 = 1799,
        __INTERNAL_7_8 = 1800,
        __INTERNAL_7_9 = 1801,
        __INTERNAL_7_10 = 1802,
        __INTERNAL_7_11 = 1803,
        __INTERNAL_7_12 = 1804,
        __INTERNAL_7_13 = 1805,
        __INTERNAL_7_14 = 1806,
        __INTERNAL_7_15 = 1807,
        __INTERNAL_7_16 = 1808,
        __INTERNAL_7_17 = 1809,
        __INTERNAL_7_18 = 1810,
        __INTERNAL_7_19 = 1811,

        /// <summary>
        /// Same 0 to 19 span as the 7 group: 8 × 256 = 2048 up to 2067.
        /// </summary>
        __INTERNAL_8_0 = 2048,
        __INTERNAL_8_1 = 2049,
        __INTERNAL_8_2 = 2050,
        __INTERNAL_8_3 = 2051,
        __INTERNAL_8_4 = 2052,
        __INTERNAL_8_5 = 2053,
        __INTERNAL_8_6 = 2054,
        __INTERNAL_8_7 = 2055,
        __INTERNAL_8_8 = 2056,
        __INTERNAL_8_9 = 2057,
        __INTERNAL_8_10 = 2058,
        __INTERNAL_8_11 = 2059,
        __INTERNAL_8_12 = 2060,
        __INTERNAL_8_13 = 2061,
        __INTERNAL_8_14 = 2062,
        __INTERNAL_8_15 = 2063,
        __INTERNAL_8_16 = 2064,
        __INTERNAL_8_17 = 2065,
        __INTERNAL_8_18 = 2066,
        __INTERNAL_8_19 = 2067,

        /// <summary>
        /// The 13 to 16 groups each hold only _1 through _5, e.g. 16 × 256 + 5 = 4101.
        /// </summary>
        __INTERNAL_13_1 = 3329,
        __INTERNAL_13_2 = 3330,
        __INTERNAL_13_3 = 3331,
        __INTERNAL_13_4 = 3332,
        __INTERNAL_13_5 = 3333,

        __INTERNAL_14_1 = 3585,
        __INTERNAL_14_2 = 3586,
        __INTERNAL_14_3 = 3587,
        __INTERNAL_14_4 = 3588,
        __INTERNAL_14_5 = 3589,

        __INTERNAL_15_1 = 3841,
        __INTERNAL_15_2 = 3842,
        __INTERNAL_15_3 = 3843,
        __INTERNAL_15_4 = 3844,
        __INTERNAL_15_5 = 3845,

        __INTERNAL_16_1 = 4097,
        __INTERNAL_16_2 = 4098,
        __INTERNAL_16_3 = 4099,
        __INTERNAL_16_4 = 4100,
        __INTERNAL_16_5 = 4101,
    }
}
