using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// Orders a workflow and its dependencies for execution.
/// </summary>
public interface IWorkflowPlanner
{
    List<WorkflowDefinition> ResolvePlan(
        WorkflowDefinition workflow,
        IReadOnlyDictionary<string, WorkflowDefinition> allWorkflows);
}
