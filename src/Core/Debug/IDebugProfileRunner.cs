using Garralia.Config;

namespace Garralia.Core.Debug;

/// <summary>
/// Runs a debug profile after its prerequisite checks.
/// </summary>
public interface IDebugProfileRunner
{
    Task<DebugRunResult> RunAsync(
        DebugProfileDefinition profile,
        DevToolConfig config,
        string projectRoot,
        bool verbose,
        Func<string, InstallPlan, Task<bool>> confirmInstallAsync,
        Action<string, bool> onOutput,
        Action<RunEvent>? onEvent = null,
        IReadOnlyDictionary<string, string?>? envOverrides = null,
        CancellationToken cancellationToken = default);
}
