using Garralia.Config;

namespace Garralia.Runner;

/// <summary>
/// Resolves dependency execution plans for workflow targets.
/// </summary>
public static class TargetRunner
{
    /// <summary>
    /// Builds an execution plan that runs dependencies before the target itself.
    /// </summary>
    /// <param name="target">Requested target.</param>
    /// <param name="allTargets">All configured targets keyed by id.</param>
    /// <returns>Ordered target list.</returns>
    public static List<BuildTarget> ResolvePlan(BuildTarget target, IReadOnlyDictionary<string, BuildTarget> allTargets)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<BuildTarget>();

        Visit(target, allTargets, visited, plan);
        return plan;
    }

    /// <summary>
    /// Visits a target and its dependencies, appending runnable targets to the plan.
    /// </summary>
    /// <param name="target">Target to visit.</param>
    /// <param name="allTargets">All configured targets keyed by id.</param>
    /// <param name="visited">Ids of targets already visited.</param>
    /// <param name="plan">Plan being built.</param>
    private static void Visit(
        BuildTarget target,
        IReadOnlyDictionary<string, BuildTarget> allTargets,
        HashSet<string> visited,
        List<BuildTarget> plan)
    {
        // Marking before recursing stops dependency cycles from looping; a target reached twice is
        // planned once.
        if (!visited.Add(target.Id))
        {
            return;
        }

        foreach (var depId in target.DependsOn)
        {
            // Unknown dependency ids are skipped without error.
            if (!allTargets.TryGetValue(depId, out var dep))
            {
                continue;
            }

            Visit(dep, allTargets, visited, plan);
        }

        // Aggregate targets can exist only to pull dependencies in.
        if (target.Command is null)
        {
            return;
        }

        // Appended after all dependencies, so the plan is post-order: dependencies first, the
        // requested target last.
        plan.Add(target);
    }
}
