namespace Garralia.Config;

/// <summary>
/// Root config for a single project.
/// Maps to sdtconfig-{customer}.json in the project root directory.
/// </summary>
public sealed class DevToolConfig
{
    public string Name { get; init; } = "GARRALIA Project";
    public string Version { get; init; } = "0.1.0";
    public EnvProfilesConfig? EnvProfiles { get; init; }
    public ToolchainConfig? Toolchains { get; init; }
    public ToolingConfig? Tooling { get; init; }
    public ProjectMetadata? Project { get; init; }
    public DebugConfig? Debug { get; init; }
    /// <summary>
    /// Targets is the old format; a non-empty Targets list with an empty Workflows list is rejected
    /// at load time unless compat mode is set.
    /// </summary>
    public List<BuildTarget> Targets { get; init; } = [];
    /// <summary>
    /// Workflows replace targets; when a config has both, the loader does not treat it as a
    /// legacy-only config.
    /// </summary>
    public List<WorkflowDefinition> Workflows { get; init; } = [];

    /// <summary>
    /// Declares which environment variables this project expects.
    /// GARRALIA reads these from the system. Does not set them.
    /// </summary>
    public List<EnvVarDef> Env { get; init; } = [];
}

public sealed class EnvProfilesConfig
{
    public string Active { get; init; } = "dev";
    public List<EnvProfileDefinition> Profiles { get; init; } = [];
}

public sealed class EnvProfileDefinition
{
    public string Id { get; init; } = "";
    public string Description { get; init; } = "";
    public List<string> Inherits { get; init; } = [];
    /// <summary>
    /// Keys here ignore case on lookup, but only when this default instance is kept; JSON input
    /// fills this instance through its Add method.
    /// </summary>
    public Dictionary<string, string> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One runnable action. The user sees Label and Description.
/// GARRALIA runs: {Command} {Args joined}.
/// </summary>
public sealed class BuildTarget
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public string Group { get; init; } = "General";
    public string? Command { get; init; }
    public List<string> Args { get; init; } = [];
    public string WorkingDir { get; init; } = ".";
    public List<string> DependsOn { get; init; } = [];
}

/// <summary>
/// Declares an environment variable this project uses.
/// </summary>
public sealed class EnvVarDef
{
    public string Key { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Maps the JSON key "default", which would clash with the C# keyword as a plain property name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("default")]
    public string DefaultValue { get; init; } = "";
    public List<string> Options { get; init; } = [];
}

public sealed class WorkflowDefinition
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public string Group { get; init; } = "General";
    public List<string> DependsOn { get; init; } = [];
    public List<string> RequireFiles { get; init; } = [];
    public List<WorkflowStep> Steps { get; init; } = [];
}

public sealed class WorkflowStep
{
    /// <summary>
    /// Optional explicit command override for execution.
    /// When absent, command can be inferred from Action when supported.
    /// </summary>
    public string? Command { get; init; }

    /// <summary>
    /// Human-readable command capability key (e.g. CPP_CONFIGURE_ACTIVE).
    /// Execution remains explicit and deterministic.
    /// </summary>
    public string? Action { get; init; }

    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public List<string> Args { get; init; } = [];
    public string WorkingDir { get; init; } = ".";
    public List<string> ActionArgs { get; init; } = [];
    public List<ToolRequirement> Requires { get; init; } = [];
}

public sealed class ToolRequirement
{
    public string Tool { get; init; } = "";
    /// <summary>
    /// Reads the policy as its enum name rather than a number; when the key is missing, the enum's
    /// zero value is used.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public InstallPolicy InstallPolicy { get; init; }
}

public sealed class ToolingConfig
{
    /// <summary>
    /// Same string-enum handling as ToolRequirement; when the key is missing, this field gets the
    /// enum's zero value.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public InstallPolicy DefaultInstallPolicy { get; init; }
    public List<ToolInstallDefinition> Tools { get; init; } = [];
}

public sealed class ToolInstallDefinition
{
    public string Tool { get; init; } = "";
    public List<string> PreferredInstallCommands { get; init; } = [];
    public List<string> Executables { get; init; } = [];
}

public sealed class ProjectMetadata
{
    public string Type { get; init; } = "";
    public List<string> RootHints { get; init; } = [];
    public List<string> Artifacts { get; init; } = [];
}

public sealed class DebugConfig
{
    public List<DebugProfileDefinition> Profiles { get; init; } = [];
    /// <summary>
    /// Defaults to a new instance so diagnostics stay on when the key is missing; an explicit JSON
    /// null still sets it to null.
    /// </summary>
    public DebugDiagnosticsOptions Diagnostics { get; init; } = new();
}

public sealed class DebugProfileDefinition
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Type { get; init; } = "generic";
    public string Command { get; init; } = "";
    public List<string> Args { get; init; } = [];
    public string WorkingDir { get; init; } = ".";
    public Dictionary<string, string> Env { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ToolRequirement> Requires { get; init; } = [];
    public DebugAttachConfig? Attach { get; init; }
}

public sealed class DebugAttachConfig
{
    public string Kind { get; init; } = "";
    public int? Port { get; init; }
    public string? ProcessName { get; init; }
    public string? Note { get; init; }
}

public sealed class DebugDiagnosticsOptions
{
    /// <summary>
    /// Enabled, RedactSensitive and BundleOnFailure default to true, so leaving them out of the
    /// JSON turns these behaviours on.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public string? OutputDir { get; init; }
    public bool IncludeAllEnv { get; init; } = false;
    public List<string> CaptureEnvKeys { get; init; } = [];
    public bool RedactSensitive { get; init; } = true;
    public List<string> SensitiveKeyPatterns { get; init; } = ["TOKEN", "SECRET", "PASSWORD", "KEY"];
    public List<string> RedactionAllowKeys { get; init; } = [];
    public bool BundleOnFailure { get; init; } = true;
}

public sealed class ToolchainConfig
{
    public PythonToolchain? Python { get; init; }
    public NodeToolchain?   Node   { get; init; }
}

public sealed class PythonToolchain
{
    /// <summary>
    /// Python executable where it is not available on PATH (e.g. Windows Store only installs a launcher).
    /// GARRALIA uses this as the creator for <see cref="VenvDir"/> when the virtual environment is missing.
    /// </summary>
    public string Executable { get; init; } = "python";

    /// <summary>
    /// Windows concrete interpreter path used to bootstrap the venv via an absolute path.
    /// Useful when plain <see cref="Executable"/> names resolve to WindowsApps shims.
    /// </summary>
    public string? WindowsExecutable { get; init; }

    /// <summary>
    /// Windows py launcher version selector used as a second bootstrap candidate
    /// (e.g. "3.13" => "py -3.13 -m venv .venv").
    /// </summary>
    public string? LauncherVersion { get; init; }

    /// <summary>
    /// Relative working directory for all Python work (e.g. "storefront" when the venv and pip live there).
    /// Profile install runs in this directory when <see cref="VenvDir"/> is relative to it.
    /// </summary>
    public string VenvDir { get; init; } = ".venv";

    /// <summary>
    /// Path to pip.py for this project's Python installation (e.g. "framework/.local/Python313/Scripts/pip.py").
    /// When set, pip is installed via pip.py if it is absent from the venv.
    /// When absent, GARRALIA falls back to using the project Python's own pip.
    /// </summary>
    public string? PipScript { get; init; }

    public List<PythonProfile> Profiles { get; init; } = [];
}

public sealed class PythonProfile
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string RequirementsFile { get; init; } = "";

    /// <summary>
    /// Optional PEP 503 index URL used for this profile (e.g. a NuGet-hosted Azure Blob simple index
    /// for a wheelhouse feed). When set, pip runs with --extra-index-url and --prefer-binary so it can
    /// pull pre-built binary wheels without needing a C++ compiler.
    /// </summary>
    public string? ExtraIndexUrl { get; init; }

    /// <summary>
    /// Optional post-install commands executed in toolchain working directory after packages install.
    /// Use for private package setup (e.g. django-coderedcms patch for Django 6).
    /// </summary>
    public List<string> PostInstallCommands { get; init; } = [];
}

public sealed class NodeToolchain
{
    /// <summary>
    /// The value is a free string and is not checked against the listed managers here.
    /// </summary>
    public string PackageManager { get; init; } = "npm";  // "npm" | "yarn" | "pnpm"
    public string WorkingDir     { get; init; } = ".";     // relative to project root, e.g. "frontend"
}
