namespace Garralia.Core;

/// <summary>
/// One command of an install plan with its argument list.
/// </summary>
public sealed record InstallCommand(
    string Command,
    IReadOnlyList<string> Args);

/// <summary>
/// Commands that install a missing tool, run in order.
/// </summary>
public sealed record InstallPlan(
    string Tool,
    bool Supported,
    string Summary,
    IReadOnlyList<InstallCommand> Commands);
