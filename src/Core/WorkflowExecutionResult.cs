/*
 * Holds a workflow's overall outcome, stop reason, message and step results.
 */
namespace Garralia.Core;

public sealed record WorkflowExecutionResult(
    bool Success,
    ExecutionStopReason? StopReason,
    string Message,
    IReadOnlyList<WorkflowStepResult> Steps);
