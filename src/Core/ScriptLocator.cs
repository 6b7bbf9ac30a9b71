/*
 * Resolves a helper script by name, preferring the copy in a scripts folder beside the running
 * application over the project's scripts folder, and returns null when neither file exists.
 */
namespace Garralia.Core;

public static class ScriptLocator
{
    public static string? FindHelperScript(string projectRoot, string scriptFileName)
    {
        var localScript = Path.Combine(AppContext.BaseDirectory, "scripts", scriptFileName);
        if (File.Exists(localScript))
        {
            return localScript;
        }

        var projectScript = Path.Combine(projectRoot, "scripts", scriptFileName);
        if (File.Exists(projectScript))
        {
            return projectScript;
        }

        return null;
    }
}
