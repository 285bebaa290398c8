using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the frequencies that SQLsafe can send notifications to users.
    /// </summary>
    [Serializable]
    public enum NotificationFrequency
    {
        //
        // Summary:
        //     Notifications disabled via SQLsafe
        Never,
        //
        // Summary:
        //     Trigger alert only the first time raised via SQLsafe
        Once,
        //
        // Summary:
        //     Trigger alert every time raised via SQLsafe
        Always
    }
}
