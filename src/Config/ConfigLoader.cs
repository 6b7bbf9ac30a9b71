using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garralia.Config;

public sealed record LoadedProjectConfig(
    DevToolConfig Config,
    string ProjectRoot,
    IReadOnlyList<string> Warnings);

public sealed record LegacyMigrationApplyResult(
    bool Success,
    string Message,
    string? BackupPath = null,
    string? ConfigPath = null);

/// <summary>
/// Loads sdtconfig-{customer}.json by walking up from a starting directory.
/// Mirrors how package.json or .git resolution works.
/// </summary>
public static class ConfigLoader
{
    public const string WorkspaceDefaultsFileName = "garralia-defaults.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Walk up from <paramref name="startDir"/> (or CWD) until we find
    /// "sdtconfig-*.json" or "devtool.json" in any parent directory.
    /// Returns null if not found.
    /// </summary>
    public static string? FindConfigPath(string? startDir = null)
    {
        // A relative startDir is resolved against the current directory, so the walk-up always
        // runs over absolute parents until the filesystem root.
        var dir = new DirectoryInfo(startDir ?? Directory.GetCurrentDirectory());
        while (dir != null)
        {
            // Check for sdtconfig-NNN.json first (preferred)
            // Taken in name order, ignoring case, so with several sdtconfig-*.json files in one
            // folder the same one is always picked.
            var garraliaFiles = dir.GetFiles("sdtconfig-*.json")
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (garraliaFiles.Length > 0)
                return garraliaFiles[0].FullName;

            // Fall back to plain devtool.json
            var plain = Path.Combine(dir.FullName, "devtool.json");
            if (File.Exists(plain))
                return plain;

            dir = dir.Parent;
        }
        return null;
    }

    /// <summary>
    /// Find + load the config for the current project context.
    /// Returns null if no config file is found.
    /// </summary>
    public static LoadedProjectConfig? FindAndLoad(string? startDir = null)
    {
        var configPath = FindConfigPath(startDir);
        if (configPath is null) return null;

        var projectRoot = Path.GetDirectoryName(configPath) ?? throw new InvalidOperationException($"Could not resolve project root from {configPath}");

        try
        {
            var config = LoadEffectiveConfig(projectRoot, configPath, out var defaultsPath);
            var warnings = new List<string>();

            if (!string.IsNullOrWhiteSpace(defaultsPath))
            {
                warnings.Add($"Applied workspace defaults from {defaultsPath}.");
            }

            var mode = ResolveLegacyMode();
            // Strict mode rejects configs that have targets but no workflows; a config with
            // neither passes on to normalization.
            if (mode == LegacyMode.Strict && config.Workflows.Count == 0 && config.Targets.Count > 0)
            {
                var generatedPath = Path.Combine(projectRoot, "devtool.generated.workflows.json");
                try
                {
                    // The preview is written beside the config so the user has a workflow version
                    // to copy from before the load fails.
                    var migrationPreview = WorkflowModelBuilder.BuildMigrationPreviewConfig(config, new Garralia.Core.RequirementResolver());
                    File.WriteAllText(generatedPath, ConfigBootstrapper.ToJson(migrationPreview));
                }
                catch
                {
                    // Preview generation is best-effort; never block startup for existing strict-mode errors.
                }

                // This throw is caught by the outer catch below and rewrapped, so callers see a
                // "Failed to parse config" message around it.
                throw new InvalidOperationException(
                    $"Legacy targets-only config detected at {configPath}. "
                    + "Strict mode requires workflows. Use migration preview file "
                    + "'devtool.generated.workflows.json' and migrate your config. "
                    + "Temporary rollback: set GARRALIA_LEGACY_MODE=compat.");
            }

            var normalization = WorkflowModelBuilder.Normalize(config, mode, new Garralia.Core.RequirementResolver());
            warnings.AddRange(normalization.Warnings);
            return new LoadedProjectConfig(config, projectRoot, warnings);
        }
        catch (Exception ex)
        {
            // Every failure, including the strict-mode rejection, surfaces as
            // InvalidOperationException with the original kept as InnerException.
            throw new InvalidOperationException($"Failed to parse config at {configPath}: {ex.Message}", ex);
        }
    }

    public static LegacyMigrationApplyResult ApplyLegacyTargetMigration(string configPath, bool createBackup = true)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                return new LegacyMigrationApplyResult(
                    Success: false,
                    Message: $"Config file not found: {configPath}");
            }

            var json = File.ReadAllText(configPath);
            var config = JsonSerializer.Deserialize<DevToolConfig>(json, JsonOptions)
                ?? throw new InvalidOperationException("Config deserialized to null.");

            // A config that already has workflows and no targets is left untouched and reported as
            // unsuccessful.
            if (config.Targets.Count == 0)
            {
                return new LegacyMigrationApplyResult(
                    Success: false,
                    Message: "No legacy targets found to migrate.",
                    ConfigPath: configPath);
            }

            // The migrated config is built before any file is touched, so a build failure leaves
            // the original file as it was.
            var migrated = WorkflowModelBuilder.BuildMigrationPreviewConfig(config, new Garralia.Core.RequirementResolver());
            string? backupPath = null;
            if (createBackup)
            {
                // The second-level timestamp makes the name unique per second; a second migration
                // within the same second makes File.Copy throw, which aborts before the config is
                // overwritten.
                backupPath = configPath + $".bak-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
                File.Copy(configPath, backupPath, overwrite: false);
            }

            var migratedJson = ConfigBootstrapper.ToJson(migrated);
            // This migration reads only the project file, so workspace defaults are not merged
            // into the rewritten config.
            File.WriteAllText(configPath, migratedJson);

            return new LegacyMigrationApplyResult(
                Success: true,
                Message: "Legacy targets migrated to workflows.",
                BackupPath: backupPath,
                ConfigPath: configPath);
        }
        catch (Exception ex)
        {
            return new LegacyMigrationApplyResult(
                Success: false,
                Message: ex.Message,
                ConfigPath: configPath);
        }
    }

    // -------------------------------------------------------------------------
    // Internal
    // -------------------------------------------------------------------------

    private static LegacyMode ResolveLegacyMode()
    {
        var legacyModeEnv = Environment.GetEnvironmentVariable("GARRALIA_LEGACY_MODE");
        // Any value other than "compat" in any letter case, including unset or empty, selects
        // Strict.
        return string.Equals(legacyModeEnv, "compat", StringComparison.OrdinalIgnoreCase)
            ? LegacyMode.Compat
            : LegacyMode.Strict;
    }

    /// <summary>
    /// Loads the project config, merging any garralia-defaults.json found in an
    /// ancestor directory (walk-up) under the project config. Project-level
    /// values always take precedence; defaults fill in missing fields only.
    /// defaultsPath receives the path of the applied defaults file, or null.
    /// </summary>
    private static DevToolConfig LoadEffectiveConfig(string projectRoot, string projectConfigPath, out string? defaultsPath)
    {
        defaultsPath = FindWorkspaceDefaultsPath(projectRoot);
        var projectObj = LoadJsonObject(projectConfigPath, "project config");

        if (string.IsNullOrWhiteSpace(defaultsPath))
        {
            return DeserializeConfig(projectObj, projectConfigPath);
        }

        var defaultsObj = LoadJsonObject(defaultsPath, "workspace defaults");
        // Defaults are the base and the project is the overlay, so project keys win at every
        // level.
        var merged = MergeObjects(defaultsObj, projectObj);
        return DeserializeConfig(merged, projectConfigPath);
    }

    /// <summary>
    /// Walks up from startDir looking for garralia-defaults.json but stops at
    /// the workspace boundary (a directory containing garralia-workspace.json).
    /// This prevents defaults from a parent GARRALIA installation leaking into
    /// projects that are inside the installation directory tree but are
    /// their own logical workspace.
    /// If no workspace boundary exists above the start directory, only the
    /// start directory itself is checked.
    /// </summary>
    private static string? FindWorkspaceDefaultsPath(string startDir)
    {
        var workspaceRoot = FindWorkspaceBoundary(startDir);

        var dir = new DirectoryInfo(startDir);
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, WorkspaceDefaultsFileName);
            if (File.Exists(candidate))
                return candidate;

            // Stop if we have reached the workspace boundary (but include it).
            if (workspaceRoot != null &&
                string.Equals(dir.FullName, workspaceRoot, StringComparison.OrdinalIgnoreCase))
                break;

            // No boundary: only the start directory is checked.
            if (workspaceRoot == null)
                break;

            dir = dir.Parent;
        }

        return null;
    }

    /// <summary>
    /// Walks up from startDir and returns the first directory that contains
    /// garralia-workspace.json, which signals the root of an GARRALIA workspace.
    /// Returns null when no such file is found anywhere in the tree.
    /// </summary>
    private static string? FindWorkspaceBoundary(string startDir)
    {
        var dir = new DirectoryInfo(startDir);
        while (dir != null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "garralia-workspace.json")))
                return dir.FullName;
            dir = dir.Parent;
        }
        return null;
    }

    private static JsonObject LoadJsonObject(string path, string label)
    {
        var raw = File.ReadAllText(path);
        // JsonNode.Parse returns null for a literal "null" document; malformed JSON throws a
        // JsonException instead.
        var node = JsonNode.Parse(raw, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) ?? throw new InvalidOperationException($"{label} at {path} deserialized to null.");
        return node as JsonObject ?? throw new InvalidOperationException($"{label} at {path} must be a JSON object.");
    }

    private static DevToolConfig DeserializeConfig(JsonObject obj, string sourcePath)
    {
        return obj.Deserialize<DevToolConfig>(JsonOptions)
            ?? throw new InvalidOperationException($"Config at {sourcePath} deserialized to null.");
    }

    /// <summary>
    /// Deep-merges overlay over base. For nested objects both sides that are
    /// objects are merged recursively; arrays and scalars from overlay win.
    /// </summary>
    private static JsonObject MergeObjects(JsonObject baseObj, JsonObject overlayObj)
    {
        // The base is cloned so merging never changes the defaults object, and overlay values are
        // cloned because a JsonNode can belong to only one parent.
        var result = (JsonObject)baseObj.DeepClone();
        foreach (var kv in overlayObj)
        {
            if (kv.Value is JsonObject overlayChild &&
                result[kv.Key] is JsonObject baseChild)
            {
                // Merging only happens when both sides are objects; when the types differ, the
                // overlay value replaces the base value entirely.
                result[kv.Key] = MergeObjects(baseChild, overlayChild);
            }
            else
            {
                // An explicit JSON null in the project replaces a default with null rather than
                // keeping the default.
                result[kv.Key] = kv.Value?.DeepClone();
            }
        }
        return result;
    }
}
