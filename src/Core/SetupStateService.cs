/*
 * Records that setup finished by writing a JSON file under .garralia in the project root.
 * IsFirstRun checks only whether that file exists, never its content.
 */
using System.Text.Json;

namespace Garralia.Core;

public static class SetupStateService
{
    private const string StateDirName = ".garralia";
    private const string StateFileName = "setup-state.json";

    public static bool IsFirstRun(string projectRoot)
    {
        var statePath = GetStatePath(projectRoot);
        return !File.Exists(statePath);
    }

    /// <summary>
    /// Creates the .garralia folder if needed and overwrites any earlier state file.
    /// </summary>
    public static void MarkCompleted(string projectRoot, string appVersion)
    {
        var statePath = GetStatePath(projectRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        // completed_at keeps the local offset rather than converting to UTC.
        var payload = new
        {
            completed_at = DateTimeOffset.Now,
            app_version = appVersion
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Appending a newline makes the file end with a line break.
        File.WriteAllText(statePath, json + Environment.NewLine);
    }

    public static string GetStatePath(string projectRoot) =>
        Path.Combine(projectRoot, StateDirName, StateFileName);
}
