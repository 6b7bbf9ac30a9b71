using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// Works out which tools a step or legacy target needs.
/// </summary>
public interface IRequirementResolver
{
    List<ToolRequirement> Resolve(WorkflowStep step);

    List<ToolRequirement> Resolve(BuildTarget target);
}
