namespace Melretro.SQLsafe.Shared.Application.Policy
{

    //
    // Summary:
    //     An enumeration of types of locations specified by the operation for policy.
    public enum PolicyLocationType
    {
        //
        // Summary:
        //     Disk.
        Disk,
        //
        // Summary:
        //     Tape.
        Tape,
        //
        // Summary:
        //     Striped.
        DiskStriped,
        //
        // Summary:
        //     Data Domain.
        DataDomain,
        //
        // Summary:
        //     Cloud.
        Cloud,
        //
        // Summary:
        //     Azure BLOB.
        AzureBLOB = 6,
        //
        // Summary:
        //     TSM Striped
        TsmStriped
    }
}
