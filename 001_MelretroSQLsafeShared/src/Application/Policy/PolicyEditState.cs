/*
 * Marks what change, if any, an edit makes to a policy.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public enum PolicyEditState
    {
        Create,
        Update,
        Delete,
        NoChange,
    }
}
