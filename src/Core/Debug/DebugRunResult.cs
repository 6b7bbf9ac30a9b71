using Garralia.Config;
using Garralia.Runner;

namespace Garralia.Core.Debug;

/// <summary>
/// Result of a debug profile run, with captured output and probe results.
/// </summary>
public sealed record DebugRunResult(
    bool Success,
    ExecutionStopReason? StopReason,
    string? Message,
    DebugProfileDefinition? Profile,
    RunResult RunResult,
    IReadOnlyList<string> OutputLines,
    IReadOnlyList<ProbeResult> Probes);
