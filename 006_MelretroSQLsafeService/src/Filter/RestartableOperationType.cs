using System;
namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// Enum to define the type of restartable operations.
    /// </summary>
    public enum RestartableOperationType
    {
        /// <summary>
        /// The numeric values are fixed explicitly, so existing members must keep their numbers
        /// when members are added.
        /// </summary>
        InstantRestore = 0,
        VirtualDatabase = 1,
        xcm = 2,
        xdm = 3,
	    xbm = 4
    }
}
