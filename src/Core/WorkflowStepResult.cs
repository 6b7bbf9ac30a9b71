using Garralia.Runner;

namespace Garralia.Core;

/// <summary>
/// Result of one executed workflow step.
/// </summary>
public sealed record WorkflowStepResult(
    string WorkflowId,
    string StepId,
    string Label,
    RunResult RunResult);
