/*
 * Holds a read-only list of workflows together with warning messages as one immutable record.
 */
namespace Garralia.Config;

public sealed record WorkflowNormalizationResult(
    IReadOnlyList<WorkflowDefinition> Workflows,
    IReadOnlyList<string> Warnings);
