/*
 * Two choices for the suffix of a byte-size string: symbol or name.
 */
namespace Melretro.SQLsafe.Shared
{
    public enum ByteSizeStringSuffix
    {
        Symbol,
        Name,
    }
}
