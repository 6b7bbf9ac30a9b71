using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// Declared requirements win; otherwise an action step needs python, and a command needs the tool
/// ToolProbeService knows it by. Any other command needs nothing, so it is never probed.
/// </summary>
public sealed class RequirementResolver : IRequirementResolver
{
    private static readonly Dictionary<string, string> ToolsByCommand = new(StringComparer.OrdinalIgnoreCase)
    {
        ["python"] = "python",
        ["python3"] = "python",
        ["py"] = "python",
        ["mvn"] = "maven",
        ["dotnet"] = "dotnet",
        ["node"] = "node",
        ["npm"] = "npm",
        ["cargo"] = "cargo",
        ["tauri"] = "tauri",
        ["git"] = "git",
        ["docker"] = "docker",
        ["go"] = "go",
        ["gradle"] = "gradle",
        ["java"] = "java",
    };

    public List<ToolRequirement> Resolve(WorkflowStep step)
    {
        if (step.Requires.Count > 0)
        {
            return step.Requires;
        }

        return string.IsNullOrWhiteSpace(step.Action)
            ? ResolveCommand(step.Command)
            : [new ToolRequirement { Tool = "python" }];
    }

    public List<ToolRequirement> Resolve(BuildTarget target) => ResolveCommand(target.Command);

    private static List<ToolRequirement> ResolveCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)
            || !ToolsByCommand.TryGetValue(Path.GetFileNameWithoutExtension(command), out var tool))
        {
            return [];
        }

        return [new ToolRequirement { Tool = tool }];
    }
}
