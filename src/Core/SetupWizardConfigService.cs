/*
 * Fills a DevToolConfig with recommended defaults without removing anything the user already has:
 * two env var definitions, the dev, ci and release env profiles, a tooling entry for each tool the
 * config needs, and default diagnostics key patterns. ApplyRecommendedDefaults copies the env list
 * and then passes one shared changes list to the three Ensure helpers. Each addition appends a
 * readable line to that list, so an empty list means nothing was added. The result is a new
 * DevToolConfig paired with that list, and sections that are not normalised are reused from the
 * input as they are. Tool requirements of workflow steps come from the injected requirement
 * resolver.
 */
using Garralia.Config;

namespace Garralia.Core;

public sealed class SetupWizardConfigService
{
    /// <summary>
    /// Turns each workflow step into the tools it needs; only EnsureTooling uses it.
    /// </summary>
    private readonly IRequirementResolver _requirementResolver;

    /// <summary>
    /// Passing null falls back to a new RequirementResolver, so callers may omit the argument.
    /// </summary>
    public SetupWizardConfigService(IRequirementResolver? requirementResolver = null)
    {
        _requirementResolver = requirementResolver ?? new RequirementResolver();
    }

    public SetupConfigUpdateResult ApplyRecommendedDefaults(DevToolConfig config)
    {
        var changes = new List<string>();

        // ToList makes a new list, so the definitions added below never reach the caller's Env
        // list.
        var envDefs = config.Env.ToList();

        // Key matching is case-insensitive, so an existing "garralia_env_profile" counts as
        // present and no duplicate is added.
        if (!envDefs.Any(e => string.Equals(e.Key, "GARRALIA_ENV_PROFILE", StringComparison.OrdinalIgnoreCase)))
        {
            envDefs.Add(new EnvVarDef
            {
                Key = "GARRALIA_ENV_PROFILE",
                Description = "Active GARRALIA runtime environment profile",
                DefaultValue = "dev",
                Options = ["dev", "ci", "release"]
            });
            changes.Add("Added env var definition: GARRALIA_ENV_PROFILE.");
        }

        // Same case-insensitive presence check as above, so an existing definition is left
        // untouched.
        if (!envDefs.Any(e => string.Equals(e.Key, "GARRALIA_LOG_LEVEL", StringComparison.OrdinalIgnoreCase)))
        {
            envDefs.Add(new EnvVarDef
            {
                Key = "GARRALIA_LOG_LEVEL",
                Description = "CLI log verbosity",
                DefaultValue = "information",
                Options = ["trace", "debug", "information", "warning", "error", "critical"]
            });
            changes.Add("Added env var definition: GARRALIA_LOG_LEVEL.");
        }

        // The call order fixes the order of messages in changes: env vars first, then profiles,
        // tooling and debug.
        var envProfiles = EnsureEnvProfiles(config.EnvProfiles, changes);
        var tooling = EnsureTooling(config, changes);
        var debug = EnsureDebugDiagnostics(config.Debug, changes);

        // Targets, Workflows, Toolchains and Project are passed through by reference, not copied.
        var updated = new DevToolConfig
        {
            Name = config.Name,
            Version = config.Version,
            Targets = config.Targets,
            Workflows = config.Workflows,
            Env = envDefs,
            EnvProfiles = envProfiles,
            Toolchains = config.Toolchains,
            Tooling = tooling,
            Project = config.Project,
            Debug = debug
        };

        return new SetupConfigUpdateResult(updated, changes);
    }

    /// <summary>
    /// Gathers required tool names from the toolchains, the resolved workflow steps and the debug
    /// profile requirements. For each one with no existing entry it adds a stub with empty install
    /// commands and executables. Existing entries are kept exactly as they are.
    /// </summary>
    private ToolingConfig EnsureTooling(DevToolConfig config, List<string> changes)
    {
        // Entries are keyed by tool name ignoring case; two existing entries whose names differ
        // only in case make ToDictionary throw.
        var existing = (config.Tooling?.Tools ?? [])
            .ToDictionary(t => t.Tool, StringComparer.OrdinalIgnoreCase);

        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (config.Toolchains?.Python is not null)
        {
            required.Add("python");
        }

        if (config.Toolchains?.Node is not null)
        {
            required.Add("node");
            // The package manager name counts as a tool too: a Node toolchain using "pnpm"
            // requires both "node" and "pnpm".
            required.Add(config.Toolchains.Node.PackageManager);
        }

        foreach (var workflow in config.Workflows)
        {
            foreach (var step in workflow.Steps)
            {
                var resolved = _requirementResolver.Resolve(step);
                foreach (var requirement in resolved)
                {
                    required.Add(requirement.Tool);
                }
            }
        }

        foreach (var profile in config.Debug?.Profiles ?? [])
        {
            foreach (var requirement in profile.Requires)
            {
                required.Add(requirement.Tool);
            }
        }

        // Because the set ignores case, "Python" from a step and "python" from the toolchain
        // produce one entry; an existing "PYTHON" entry also satisfies it.
        foreach (var tool in required)
        {
            if (existing.ContainsKey(tool))
            {
                continue;
            }

            existing[tool] = new ToolInstallDefinition
            {
                Tool = tool,
                PreferredInstallCommands = [],
                Executables = []
            };
            changes.Add($"Added tooling entry for '{tool}'.");
        }

        // A missing tooling section gets the Prompt policy, and tools are sorted by name ignoring
        // case, so the output order does not depend on the order in the config.
        return new ToolingConfig
        {
            DefaultInstallPolicy = config.Tooling?.DefaultInstallPolicy ?? InstallPolicy.Prompt,
            Tools = existing.Values
                .OrderBy(t => t.Tool, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// A null or empty profile set is replaced by the full default set, whose Active is "dev".
    /// Otherwise the user's profiles are kept, and any of dev, ci or release missing by
    /// case-insensitive id is appended from the defaults.
    /// </summary>
    private static EnvProfilesConfig EnsureEnvProfiles(EnvProfilesConfig? input, List<string> changes)
    {
        if (input is null || input.Profiles.Count == 0)
        {
            changes.Add("Added default env profiles: dev, ci, release.");
            return DefaultEnvProfiles();
        }

        var profiles = input.Profiles.ToList();

        if (!profiles.Any(p => string.Equals(p.Id, "dev", StringComparison.OrdinalIgnoreCase)))
        {
            // A fresh default set is built and a single profile is taken from it; the exact-case
            // match works because the default ids are lowercase.
            profiles.Add(DefaultEnvProfiles().Profiles.First(p => p.Id == "dev"));
            changes.Add("Added missing env profile: dev.");
        }

        if (!profiles.Any(p => string.Equals(p.Id, "ci", StringComparison.OrdinalIgnoreCase)))
        {
            profiles.Add(DefaultEnvProfiles().Profiles.First(p => p.Id == "ci"));
            changes.Add("Added missing env profile: ci.");
        }

        if (!profiles.Any(p => string.Equals(p.Id, "release", StringComparison.OrdinalIgnoreCase)))
        {
            profiles.Add(DefaultEnvProfiles().Profiles.First(p => p.Id == "release"));
            changes.Add("Added missing env profile: release.");
        }

        // A blank or whitespace Active falls back to "dev"; a non-blank Active is kept even when
        // no profile has that id.
        var active = string.IsNullOrWhiteSpace(input.Active) ? "dev" : input.Active;
        return new EnvProfilesConfig
        {
            Active = active,
            Profiles = profiles
        };
    }

    /// <summary>
    /// A null input becomes a config with no profiles and default diagnostics. Otherwise only an
    /// empty SensitiveKeyPatterns list is filled from the defaults, and every other option is
    /// copied unchanged.
    /// </summary>
    private static DebugConfig EnsureDebugDiagnostics(DebugConfig? input, List<string> changes)
    {
        if (input is null)
        {
            changes.Add("Added default debug diagnostics configuration.");
            return new DebugConfig
            {
                Profiles = [],
                Diagnostics = DefaultDiagnostics()
            };
        }

        var diagnostics = input.Diagnostics;
        // Patterns are replaced only when the list is empty; a non-empty list is kept even if it
        // lacks the default patterns.
        var patterns = diagnostics.SensitiveKeyPatterns.Count == 0
            ? DefaultDiagnostics().SensitiveKeyPatterns
            : diagnostics.SensitiveKeyPatterns;

        if (diagnostics.SensitiveKeyPatterns.Count == 0)
        {
            changes.Add("Added default diagnostics sensitive key patterns.");
        }

        // A new options object is built here, so the input's Diagnostics instance is left
        // unchanged.
        var normalizedDiagnostics = new DebugDiagnosticsOptions
        {
            Enabled = diagnostics.Enabled,
            OutputDir = diagnostics.OutputDir,
            IncludeAllEnv = diagnostics.IncludeAllEnv,
            CaptureEnvKeys = diagnostics.CaptureEnvKeys,
            RedactSensitive = diagnostics.RedactSensitive,
            SensitiveKeyPatterns = patterns,
            RedactionAllowKeys = diagnostics.RedactionAllowKeys,
            BundleOnFailure = diagnostics.BundleOnFailure
        };

        return new DebugConfig
        {
            Profiles = input.Profiles,
            Diagnostics = normalizedDiagnostics
        };
    }

    /// <summary>
    /// Both ci and release inherit dev and override GARRALIA_ENV_PROFILE and GARRALIA_LOG_LEVEL; ci
    /// also sets CI to "true".
    /// </summary>
    private static EnvProfilesConfig DefaultEnvProfiles()
    {
        return new EnvProfilesConfig
        {
            Active = "dev",
            Profiles =
            [
                new EnvProfileDefinition
                {
                    Id = "dev",
                    Description = "Local development defaults",
                    Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["GARRALIA_ENV_PROFILE"] = "dev",
                        ["GARRALIA_LOG_LEVEL"] = "information"
                    }
                },
                new EnvProfileDefinition
                {
                    Id = "ci",
                    Description = "Continuous integration defaults",
                    Inherits = ["dev"],
                    Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["GARRALIA_ENV_PROFILE"] = "ci",
                        ["CI"] = "true",
                        ["GARRALIA_LOG_LEVEL"] = "warning"
                    }
                },
                new EnvProfileDefinition
                {
                    Id = "release",
                    Description = "Release build defaults",
                    Inherits = ["dev"],
                    Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["GARRALIA_ENV_PROFILE"] = "release",
                        ["GARRALIA_LOG_LEVEL"] = "warning"
                    }
                }
            ]
        };
    }

    /// <summary>
    /// The defaults are whatever DebugDiagnosticsOptions sets when built with no arguments.
    /// </summary>
    private static DebugDiagnosticsOptions DefaultDiagnostics() => new();
}
