using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// Checks whether a tool is available.
/// </summary>
public interface IToolProbe
{
    Task<ProbeResult> ProbeAsync(
        string tool,
        string projectRoot,
        DevToolConfig? config = null,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default);
}
