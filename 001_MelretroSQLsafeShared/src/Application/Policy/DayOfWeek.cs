using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// A flag enumeration of the days of the week.
    /// </summary>
    [Flags]
    public enum DayOfWeek
    {
        /// <summary>
        /// Single bits, so days combine: Monday | Friday is 2 + 32 = 34.
        /// </summary>
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }
}
