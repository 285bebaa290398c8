using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of security model for SQL Server.
    /// </summary>
    [Serializable]
    public enum SecurityModel
    {
        /// <summary>
        /// Integrated is 0, so an unset SecurityModel value means Integrated.
        /// </summary>
        Integrated,
        User
    }
}
