using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// Outcome of a doctor auto-fix operation.
/// </summary>
public sealed record DoctorAutoFixResult(
    bool Success,
    string Message,
    int CreatedDirectories = 0,
    string? BackupPath = null);

/// <summary>
/// Applies automatic fixes for configuration doctor findings.
/// </summary>
public sealed class ConfigDoctorAutoFixService
{

    /// <summary>
    /// Returns missing working directories referenced by workflows.
    /// </summary>
    /// <param name="config">Loaded configuration.</param>
    /// <param name="projectRoot">Project root.</param>
    /// <returns>Missing directories.</returns>
    public IReadOnlyList<string> FindMissingWorkingDirectories(DevToolConfig config, string projectRoot)
    {
        // Case-insensitive set, so steps that point to the same folder with different casing are
        // reported once.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var workflow in config.Workflows)
        foreach (var step in workflow.Steps)
        {
            // A blank WorkingDir means the project root itself, which is not checked here.
            if (string.IsNullOrWhiteSpace(step.WorkingDir)) continue;
            var full = Path.GetFullPath(Path.Combine(projectRoot, step.WorkingDir));
            if (!Directory.Exists(full)) dirs.Add(full);
        }

        return dirs.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Creates the provided missing directories.
    /// </summary>
    /// <param name="directories">Directory list.</param>
    /// <returns>Auto-fix response.</returns>
    public DoctorAutoFixResult CreateMissingWorkingDirectories(IReadOnlyList<string> directories)
    {
        var created = 0;
        try
        {
            foreach (var dir in directories)
            {
                // Rechecked because the directory may have been created since the list was built;
                // only real creations are counted.
                if (Directory.Exists(dir)) continue;
                Directory.CreateDirectory(dir);
                created++;
            }

            return new(true,
                created == 0
                    ? "No directories needed creation."
                    : $"Created {created} missing working director{(created == 1 ? "y" : "ies")}.",
                created);
        }
        catch (Exception ex)
        {
            // Stops at the first failure; the count still reports the directories already created
            // before it.
            return new(false, ex.Message, created);
        }
    }

    /// <summary>
    /// Applies legacy target-alias migration in the config on disk.
    /// </summary>
    /// <param name="projectRoot">Project root.</param>
    /// <returns>Auto-fix response with optional backup path.</returns>
    public DoctorAutoFixResult ApplyLegacyMigration(string projectRoot)
    {
        var configPath = ConfigLoader.FindConfigPath(projectRoot);
        if (string.IsNullOrWhiteSpace(configPath))
            return new(false, "Could not find devtool.json for migration.");

        // Passing true asks the loader to keep a backup, whose path is passed through to the
        // result.
        var r = ConfigLoader.ApplyLegacyTargetMigration(configPath, true);
        return new(r.Success, r.Message, BackupPath: r.BackupPath);
    }
}
