namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// An enumeration of the types of possible windows identity.
    /// </summary>
    public enum PolicyOperationCredentialType
    {
        //
        // Summary:
        //     Work using sql server service account.
        ServiceAccount,
        //
        // Summary:
        //     Work using a specific Windows account.
        WindowsAccount
    }
}
