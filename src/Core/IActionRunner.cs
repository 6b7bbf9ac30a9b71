using Garralia.Config;
using Garralia.Runner;

namespace Garralia.Core;

/// <summary>
/// Runs a single workflow step.
/// </summary>
public interface IActionRunner
{
    Task<RunResult> RunStepAsync(
        WorkflowStep step,
        string projectRoot,
        Action<string, bool> onOutput,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default);
}
