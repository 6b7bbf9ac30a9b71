using Garralia.Config;
using Garralia.Runner;

namespace Garralia.Core;

/// <summary>
/// Plans and runs the install of a missing tool.
/// </summary>
public interface IPrereqInstaller
{
    Task<InstallPlan> GetInstallPlanAsync(string tool, string projectRoot, DevToolConfig? config = null, CancellationToken cancellationToken = default);

    Task<RunResult> RunInstallAsync(
        InstallCommand command,
        string projectRoot,
        Action<string, bool> onOutput,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default);
}
