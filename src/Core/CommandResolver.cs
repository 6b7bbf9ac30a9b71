using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// The executable to start and where it came from: "config" or "path".
/// </summary>
public sealed record CommandResolution(string Resolved, string Source);

public static class CommandResolver
{
    /// <summary>
    /// The first of the tool's configured executables that exists as a file, else the executable
    /// name as given, to be found on PATH.
    /// </summary>
    public static CommandResolution ResolveWithTrace(string executable, DevToolConfig? config, string tool)
    {
        var configured = config?.Tooling?.Tools
            .Where(t => string.Equals(t.Tool, tool, StringComparison.OrdinalIgnoreCase))
            .SelectMany(t => t.Executables)
            .FirstOrDefault(File.Exists);

        return configured is null
            ? new CommandResolution(executable, "path")
            : new CommandResolution(configured, "config");
    }
}
