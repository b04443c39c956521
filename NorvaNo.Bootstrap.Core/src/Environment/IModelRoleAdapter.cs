namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Maps the NorvaNo model roles onto one agent's native config keys.
/// </summary>
public interface IModelRoleAdapter
{
    string AgentId { get; }

    IReadOnlyDictionary<ModelRole, NativeRoleKey> RoleKeys { get; }

    IReadOnlyList<RoleAssignmentState> GetRoleAssignments();

    RoleApplyResult ApplyMainRole(MainRoleRequest request);

    RoleApplyResult ApplyRole(RoleAssignment assignment);

    RoleApplyResult ClearRole(ModelRole role);
}
