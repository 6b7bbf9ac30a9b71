namespace Garralia.Config;

/// <summary>
/// Kind of project found by a workspace inventory scan.
/// </summary>
public enum WorkspaceInventoryKind
{
}
