namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// An enumeration of the stages used when reducing virtual device resources.
    /// </summary>
    public enum VdiCrankdownStage
    {
        /// <summary>
        /// Implicit values 0, 1 and 2; reordering members changes the stored numbers.
        /// </summary>
        Buffers,
        MaxTransferSize,
        Threads,
    }
}
