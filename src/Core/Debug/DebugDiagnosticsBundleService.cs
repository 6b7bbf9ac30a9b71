/*
 * Defines two immutable records. The request bundles run context: output lines, workflow steps,
 * probes, options and config, plus an optional stop reason, debug run and profile. The result
 * holds a success flag, optional directory and zip paths, and a message.
 */
using System.IO.Compression;
using System.Text.Json;
using Garralia.Config;
using Garralia.Runner;

namespace Garralia.Core.Debug;

public sealed record DiagnosticsBundleResult(
    bool Success,
    string? BundleDirectory,
    string? ZipPath,
    string Message);

public sealed record DiagnosticsBundleRequest(
    string Category,
    string ProjectRoot,
    string SummaryMessage,
    IReadOnlyList<string> OutputLines,
    IReadOnlyList<WorkflowStepResult> WorkflowSteps,
    IReadOnlyList<ProbeResult> Probes,
    DebugDiagnosticsOptions DiagnosticsOptions,
    DevToolConfig Config,
    ExecutionStopReason? StopReason = null,
    RunResult? DebugRun = null,
    DebugProfileDefinition? DebugProfile = null);
