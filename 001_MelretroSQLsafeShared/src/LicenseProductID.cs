/*
 * Internal product codes, stored as short, for three license editions.
 */
namespace Melretro.SQLsafe.Shared
{
    internal enum LicenseProductID : short
    {
        Enterprise = 1300,
        Free = 1301,
        Standard = 1302
    }
}
