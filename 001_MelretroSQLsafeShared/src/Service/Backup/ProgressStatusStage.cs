using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// A 2 stage progress operation status.
    /// </summary>
    [Serializable]
    public enum ProgressStatusStage
    {
        /// <summary>
        /// The initial stage.
        /// </summary>
        Stage1,

        /// <summary>
        /// The final stage.
        /// </summary>
        Stage2
    }
}
