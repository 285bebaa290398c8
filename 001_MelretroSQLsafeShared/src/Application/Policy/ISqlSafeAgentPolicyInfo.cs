namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// A SQL safe agent policy, as the scheduler's helpers take it; <see cref="SqlSafeAgentPolicyInfo"/>
    /// is the implementation they work on.
    /// </summary>
    public interface ISqlSafeAgentPolicyInfo
    {
    }
}
