/*
 * Turns a tool config into a list of workflow definitions and collects warnings along the way.
 * Normalize either passes declared workflows through unchanged or, outside strict legacy mode,
 * converts legacy targets. BuildMigrationPreviewConfig builds a new config in which the targets
 * have been turned into workflows. Both methods rely on ConvertLegacyTargets for the conversion,
 * and it resolves each step's requirements through a resolver that defaults to
 * RequirementResolver.
 */
using System.Linq;
using Garralia.Core;

namespace Garralia.Config;

public static class WorkflowModelBuilder
{
    /// <summary>
    /// Checks run in a fixed order: workflows win over targets, an empty config gives an empty
    /// result, and targets throw in strict mode. For example, 2 workflows plus 3 targets returns
    /// the 2 workflows and one warning.
    /// </summary>
    public static WorkflowNormalizationResult Normalize(
        DevToolConfig config,
        LegacyMode legacyMode = LegacyMode.Strict,
        IRequirementResolver? requirementResolver = null)
    {
        requirementResolver ??= new RequirementResolver();
        var warnings = new List<string>();

        // When workflows exist, the targets and the resolver are never used.
        if (config.Workflows.Count > 0)
        {
            if (config.Targets.Count > 0)
            {
                warnings.Add("Both 'workflows' and legacy 'targets' are present. GARRALIA will use 'workflows'.");
            }

            return new WorkflowNormalizationResult(config.Workflows, warnings);
        }

        if (config.Targets.Count == 0)
        {
            warnings.Add("No 'workflows' or legacy 'targets' were found.");
            return new WorkflowNormalizationResult(Array.Empty<WorkflowDefinition>(), warnings);
        }

        // Any mode other than Strict falls through to conversion with a warning.
        if (legacyMode == LegacyMode.Strict)
        {
            throw new InvalidOperationException(
                "Legacy 'targets' are not allowed in strict mode. " +
                "Migrate to 'workflows' or set GARRALIA_LEGACY_MODE=compat temporarily.");
        }

        warnings.Add("Using legacy 'targets' schema. Migrate to 'workflows' for v1+ features.");

        var converted = ConvertLegacyTargets(config.Targets, requirementResolver);

        return new WorkflowNormalizationResult(converted, warnings);
    }

    public static DevToolConfig BuildMigrationPreviewConfig(DevToolConfig config, IRequirementResolver? requirementResolver = null)
    {
        requirementResolver ??= new RequirementResolver();

        // Unlike Normalize, this ignores legacy mode; existing workflows are kept and the
        // converted targets follow them.
        var converted = ConvertLegacyTargets(config.Targets, requirementResolver);
        // The existing workflows come first and the converted targets are appended. So 1 workflow
        // plus 2 targets gives 3 workflows and an empty target list.
        return new DevToolConfig
        {
            Name = config.Name,
            Version = config.Version,
            // Preserve strict-schema shape by moving legacy targets into workflows.
            Targets = new List<BuildTarget>(),
            Workflows = [.. config.Workflows, .. converted],
            Env = config.Env,
            Toolchains = config.Toolchains,
            Tooling = config.Tooling,
            Project = config.Project,
            Debug = config.Debug
        };
    }

    /// <summary>
    /// Each target maps to exactly one workflow with the same Id, in input order, so the list is
    /// pre-sized to targets.Count.
    /// </summary>
    private static List<WorkflowDefinition> ConvertLegacyTargets(
        IReadOnlyList<BuildTarget> targets,
        IRequirementResolver requirementResolver)
    {
        var converted = new List<WorkflowDefinition>(targets.Count);
        foreach (var t in targets)
        {
            // A target with a null Command becomes a workflow with no steps. Otherwise it gets one
            // step whose Id is the target Id plus ":run" (target "build" gives "build:run") and
            // whose label falls back to the target Id when blank.
            var step = t.Command == null
                ? null
                : new WorkflowStep
                {
                    Id = t.Id + ":run",
                    Label = string.IsNullOrWhiteSpace(t.Label) ? t.Id : t.Label,
                    Command = t.Command,
                    Args = t.Args,
                    WorkingDir = t.WorkingDir,
                    Requires = requirementResolver.Resolve(t)
                };

            // The workflow Label is copied as is, with no fallback to the Id as the step label
            // has.
            converted.Add(new WorkflowDefinition
            {
                Id = t.Id,
                Label = t.Label,
                Description = t.Description,
                Group = t.Group,
                DependsOn = t.DependsOn,
                Steps = step is null ? new List<WorkflowStep>() : new List<WorkflowStep> { step }
            });
        }

        return converted;
    }
}
