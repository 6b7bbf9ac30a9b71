/*
 * Builds install plans for developer tools and runs their commands. A plan comes from the tool's
 * configured command strings if any parse; otherwise from the JSON install plan printed by the
 * diag.py helper run under Python; otherwise from hard-coded per-OS templates. Every plan, and
 * every command run through RunInstallAsync, passes through one normalizer. It adds
 * non-interactive flags for winget, Chocolatey, apt, dnf, yum, zypper and pacman, and patches sh
 * or bash -c scripts that call apt or pacman. The normalizer only appends what is absent, so a
 * second pass changes nothing. Building the Linux tauri fallback starts short which or where
 * processes to probe the PATH.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garralia.Runner;
using Garralia.Config;

namespace Garralia.Core;

public sealed class PrereqInstallerService : IPrereqInstaller
{
    /// <summary>
    /// Order of sources: configured commands first, then the diag.py helper, then built-in
    /// templates. Every failure of the helper (missing script, nonzero exit, null JSON, no usable
    /// commands, exception) falls back to the templates with a summary saying why; cancellation
    /// kills the helper and is passed on.
    /// </summary>
    public async Task<InstallPlan> GetInstallPlanAsync(string tool, string projectRoot, DevToolConfig? config = null, CancellationToken cancellationToken = default)
    {
        // When the tool has usable configured commands, the helper is never started, but
        // NormalizePlan still adds non-interactive flags to those commands.
        var configPlan = TryGetPlanFromConfig(tool, config);
        if (configPlan is not null)
        {
            return NormalizePlan(configPlan);
        }

        // Ask the diag.py helper for an install plan when it is available.
        var diagPath = ScriptLocator.FindHelperScript(projectRoot, "diag.py");
        // Without the helper script the templates are used directly, and that plan's summary gives
        // no reason.
        if (diagPath is null)
        {
            return NormalizePlan(FallbackPlan(tool));
        }

        try
        {
            // Redirection of both streams needs UseShellExecute set to false; the concurrent reads
            // below depend on both pipes.
            var startInfo = new ProcessStartInfo
            {
                FileName = CommandResolver.ResolveWithTrace(PythonResolver.ResolveExecutable(), config, "python").Resolved,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = projectRoot
            };
            // ArgumentList escapes each entry on its own, so a tool name with spaces or quotes
            // reaches the helper as a single argument after --tool.
            startInfo.ArgumentList.Add(diagPath);
            startInfo.ArgumentList.Add("install-plan");
            startInfo.ArgumentList.Add("--tool");
            startInfo.ArgumentList.Add(tool);
            startInfo.ArgumentList.Add("--json");

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            using var killOnCancel = ProcessRunner.KillOnCancel(process, cancellationToken);

            // Both streams are read at once, so a helper that fills the stderr pipe first does not
            // block while this side waits on stdout.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            // The exit is awaited only after both streams reach end-of-file; ExitCode can be read
            // only once the process has exited.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                // The trimmed stderr text goes into the summary, e.g. "diag.py install-plan failed
                // for go; using fallback templates. <stderr>", and NormalizePlan then appends its
                // note.
                return NormalizePlan(FallbackPlan(tool) with
                {
                    Summary = $"diag.py install-plan failed for {tool}; using fallback templates. {(string.IsNullOrWhiteSpace(stderr) ? "No stderr output." : stderr.Trim())}"
                });
            }

            // Default options match property names case-sensitively, so keys must read Tool,
            // Supported, Summary and Commands. Empty or malformed stdout throws JsonException and
            // takes the exception path; only a literal null reaches the check below.
            var payload = JsonSerializer.Deserialize<InstallPlanJson>(stdout);
            if (payload is null)
            {
                return NormalizePlan(FallbackPlan(tool) with
                {
                    Summary = $"diag.py returned invalid JSON for {tool}; using fallback templates."
                });
            }

            // A missing Args becomes an empty list, and entries with a blank Command are dropped.
            // For example, [{"Command":" "},{"Command":"brew"}] yields one command, brew, with no
            // arguments.
            var commands = payload.Commands
                .Select(c => new InstallCommand(c.Command ?? string.Empty, c.Args ?? new List<string>()))
                .Where(c => !string.IsNullOrWhiteSpace(c.Command))
                .ToList();

            // A plan marked unsupported falls back even when it lists commands.
            if (!payload.Supported || commands.Count == 0)
            {
                return NormalizePlan(FallbackPlan(tool) with
                {
                    Summary = $"diag.py returned no usable commands for {tool}; using fallback templates."
                });
            }

            // Supported is always true here. A missing Tool falls back to the requested name, and
            // a missing Summary becomes "Install <tool>".
            return NormalizePlan(new InstallPlan(payload.Tool ?? tool, payload.Supported, payload.Summary ?? $"Install {tool}", commands));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return NormalizePlan(FallbackPlan(tool) with
            {
                Summary = $"diag.py install-plan exception for {tool}; using fallback templates. {ex.Message}"
            });
        }
    }

    public async Task<RunResult> RunInstallAsync(
        InstallCommand command,
        string projectRoot,
        Action<string, bool> onOutput,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default)
    {
        // The command is normalized again because the caller supplies it directly. Since the
        // normalizers only add what is missing, a command taken from GetInstallPlanAsync runs
        // unchanged.
        var normalized = NormalizeInstallCommand(command);
        return await ProcessRunner.RunAsync(normalized.Command, normalized.Args, projectRoot, onOutput, envOverrides, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Commands defaults to an empty list, so a missing key ends in the no-usable-commands
    /// fallback. An explicit null is stored as null and throws in Select.
    /// </summary>
    private sealed class InstallPlanJson
    {
        public string? Tool { get; init; }
        public bool Supported { get; init; }
        public string? Summary { get; init; }
        public List<InstallCommandJson> Commands { get; init; } = new();
    }

    private sealed class InstallCommandJson
    {
        public string? Command { get; init; }
        public List<string>? Args { get; init; }
    }

    private static InstallPlan FallbackPlan(string tool)
    {
        var isWindows = OperatingSystem.IsWindows();

        // Tauri is checked before the single-command table because it needs a plan of several
        // commands.
        var tauriOverride = tool.ToLowerInvariant() switch
        {
            "tauri" => BuildTauriFallbackPlan(),
            _ => null
        };
        if (tauriOverride is not null)
        {
            return tauriOverride;
        }

        // On Windows each known tool maps to one winget package. Elsewhere most entries only echo
        // a hint, cargo pipes a downloaded script into sh, and pyinstaller uses the resolved
        // Python with pip on every OS. For an unknown tool, each single quote is replaced by '\''
        // so the name stays inside the quoted echo text; it's becomes it'\''s.
        var command = tool.ToLowerInvariant() switch
        {
            "dotnet" => isWindows ? new InstallCommand("winget", new[] { "install", "Microsoft.DotNet.SDK.10" }) : new InstallCommand("sh", new[] { "-c", "echo Install dotnet SDK from your distro package manager" }),
            "node" => isWindows ? new InstallCommand("winget", new[] { "install", "OpenJS.NodeJS.LTS" }) : new InstallCommand("sh", new[] { "-c", "echo Install nodejs via package manager" }),
            "npm" => isWindows ? new InstallCommand("winget", new[] { "install", "OpenJS.NodeJS.LTS" }) : new InstallCommand("sh", new[] { "-c", "echo Install npm via package manager" }),
            "cargo" => isWindows ? new InstallCommand("winget", new[] { "install", "Rustlang.Rustup" }) : new InstallCommand("sh", new[] { "-c", "curl https://sh.rustup.rs -sSf | sh" }),
            "git" => isWindows ? new InstallCommand("winget", new[] { "install", "Git.Git" }) : new InstallCommand("sh", new[] { "-c", "echo Install git via package manager" }),
            "docker" => isWindows ? new InstallCommand("winget", new[] { "install", "Docker.DockerDesktop" }) : new InstallCommand("sh", new[] { "-c", "echo Install docker engine via package manager" }),
            "python" => isWindows ? new InstallCommand("winget", new[] { "install", "Python.Python.3.12" }) : new InstallCommand("sh", new[] { "-c", "echo Install python3 via package manager" }),
            "go" => isWindows ? new InstallCommand("winget", new[] { "install", "GoLang.Go" }) : new InstallCommand("sh", new[] { "-c", "echo Install golang via package manager" }),
            "maven" => isWindows ? new InstallCommand("winget", new[] { "install", "Apache.Maven" }) : new InstallCommand("sh", new[] { "-c", "echo Install maven via package manager" }),
            "gradle" => isWindows ? new InstallCommand("winget", new[] { "install", "Gradle.Gradle" }) : new InstallCommand("sh", new[] { "-c", "echo Install gradle via package manager" }),
            "java" => isWindows ? new InstallCommand("winget", new[] { "install", "Microsoft.OpenJDK.21" }) : new InstallCommand("sh", new[] { "-c", "echo Install JDK via package manager" }),
            "pyinstaller" => new InstallCommand(PythonResolver.ResolveExecutable(), new[] { "-m", "pip", "install", "pyinstaller" }),
            _ => new InstallCommand("sh", new[] { "-c", $"echo No installer template for '{tool.Replace("'", "'\\''")}'" })
        };

        // Supported is true even for the unknown-tool echo.
        return new InstallPlan(tool, Supported: true, $"Fallback install plan for {tool}", new[] { command });
    }

    /// <summary>
    /// Only the bare executable name is matched, trimmed and case-insensitive. A full path or a
    /// leading sudo falls through unchanged, as do npm and python.
    /// </summary>
    private static InstallCommand NormalizeInstallCommand(InstallCommand command)
    {
        var cmd = command.Command.Trim();
        if (string.Equals(cmd, "winget", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeWingetCommand(command);
        }

        if (string.Equals(cmd, "choco", StringComparison.OrdinalIgnoreCase) || string.Equals(cmd, "chocolatey", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeChocolateyCommand(command);
        }

        if (string.Equals(cmd, "apt-get", StringComparison.OrdinalIgnoreCase) || string.Equals(cmd, "apt", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeAptCommand(command);
        }

        if (string.Equals(cmd, "dnf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(cmd, "yum", StringComparison.OrdinalIgnoreCase)
            || string.Equals(cmd, "zypper", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeYesCommand(command);
        }

        if (string.Equals(cmd, "pacman", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizePacmanCommand(command);
        }

        if (string.Equals(cmd, "sh", StringComparison.OrdinalIgnoreCase) || string.Equals(cmd, "bash", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeShellCommand(command);
        }

        return command;
    }

    private static InstallCommand NormalizeWingetCommand(InstallCommand command)
    {
        var args = command.Args.ToList();

        EnsureFlag(args, "--accept-package-agreements");
        EnsureFlag(args, "--accept-source-agreements");
        EnsureFlag(args, "--disable-interactivity");

        // Ensure the winget source is used, unless the command already names a source.
        if (!args.Contains("--source", StringComparer.OrdinalIgnoreCase))
        {
            // Example: ["install","Git.Git"] becomes
            // ["install","Git.Git","--accept-package-agreements","--accept-source-agreements","--disable-interactivity","--source","winget"].
            args.AddRange(["--source", "winget"]);
        }

        return new InstallCommand(command.Command, args);
    }

    private static InstallCommand NormalizeChocolateyCommand(InstallCommand command)
    {
        var args = command.Args.ToList();
        EnsureFlag(args, "-y");
        EnsureFlag(args, "--no-progress");
        return new InstallCommand(command.Command, args);
    }

    private static InstallCommand NormalizeAptCommand(InstallCommand command)
    {
        var args = command.Args.ToList();
        EnsureFlag(args, "-y");
        return new InstallCommand(command.Command, args);
    }

    /// <summary>
    /// dnf, yum and zypper all accept -y to answer prompts, so they share this one rule.
    /// </summary>
    private static InstallCommand NormalizeYesCommand(InstallCommand command)
    {
        var args = command.Args.ToList();
        EnsureFlag(args, "-y");
        return new InstallCommand(command.Command, args);
    }

    private static InstallCommand NormalizePacmanCommand(InstallCommand command)
    {
        var args = command.Args.ToList();
        EnsureFlag(args, "--noconfirm");
        return new InstallCommand(command.Command, args);
    }

    private static InstallCommand NormalizeShellCommand(InstallCommand command)
    {
        var args = command.Args.ToList();

        // Handle common `sh -c "<pkg mgr install ...>"` command strings.
        if (args.Count >= 2 && string.Equals(args[0], "-c", StringComparison.OrdinalIgnoreCase))
        {
            var script = args[1];

            // The apt check matches "apt-get", " apt " with spaces on both sides, or a script
            // that starts with "apt ".
            if (script.Contains("apt-get", StringComparison.OrdinalIgnoreCase) || script.Contains(" apt ", StringComparison.OrdinalIgnoreCase)
                || script.StartsWith("apt ", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix goes at the very start of the whole script. For example, "sudo
                // apt-get update && ..." becomes "DEBIAN_FRONTEND=noninteractive sudo apt-get
                // update && ...".
                if (!script.Contains("DEBIAN_FRONTEND=noninteractive", StringComparison.OrdinalIgnoreCase))
                {
                    script = "DEBIAN_FRONTEND=noninteractive " + script;
                }

                // A " -y" anywhere in the script skips both replacements. The tauri apt command
                // already contains one, so only the prefix is added to it.
                if (!script.Contains(" -y", StringComparison.OrdinalIgnoreCase))
                {
                    script = script.Replace("apt-get install ", "apt-get install -y ", StringComparison.OrdinalIgnoreCase)
                                   .Replace("apt install ", "apt install -y ", StringComparison.OrdinalIgnoreCase);
                }
            }

            if (script.Contains("pacman ", StringComparison.OrdinalIgnoreCase) && !script.Contains("--noconfirm", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "sudo pacman -S --needed base-devel ..." becomes "sudo pacman -S
                // --noconfirm --needed base-devel ...". Pacman calls without "-S " stay unchanged.
                script = script.Replace("pacman -S ", "pacman -S --noconfirm ", StringComparison.OrdinalIgnoreCase);
            }

            args[1] = script;
        }

        return new InstallCommand(command.Command, args);
    }

    /// <summary>
    /// Compares whole tokens case-insensitively and appends at the end. A flag that takes a value,
    /// such as --source, is handled by its caller instead.
    /// </summary>
    private static void EnsureFlag(List<string> args, string flag)
    {
        if (args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        args.Add(flag);
    }

    /// <summary>
    /// Windows is checked first, then macOS, and any other OS takes the Linux branch. The global
    /// npm install of the CLI is last in each plan; on Windows the first command installs Node.js,
    /// which provides npm.
    /// </summary>
    private static InstallPlan BuildTauriFallbackPlan()
    {
        if (OperatingSystem.IsWindows())
        {
            return new InstallPlan(
                Tool: "tauri",
                Supported: true,
                Summary: "Fallback tauri plan (Windows): install Node.js, Rust toolchain, and Tauri CLI. Visual Studio C++ build tools/WebView2 may also be required.",
                Commands: new[]
                {
                    new InstallCommand("winget", new[] { "install", "OpenJS.NodeJS.LTS" }),
                    new InstallCommand("winget", new[] { "install", "Rustlang.Rustup" }),
                    new InstallCommand("npm", new[] { "install", "-g", "@tauri-apps/cli" })
                });
        }

        // "|| true" makes sh exit 0 whatever xcode-select returns. The rustup script gets -y
        // through "-s --" so it runs without prompts.
        if (OperatingSystem.IsMacOS())
        {
            return new InstallPlan(
                Tool: "tauri",
                Supported: true,
                Summary: "Fallback tauri plan (macOS): install Xcode command line tools, Rust toolchain, and Tauri CLI.",
                Commands: new[]
                {
                    new InstallCommand("sh", new[] { "-c", "xcode-select --install || true" }),
                    new InstallCommand("sh", new[] { "-c", "curl https://sh.rustup.rs -sSf | sh -s -- -y" }),
                    new InstallCommand("npm", new[] { "install", "-g", "@tauri-apps/cli" })
                });
        }

        var (packageManager, linuxPrereqCmd) = BuildLinuxTauriPrereqCommand();

        return new InstallPlan(
            Tool: "tauri",
            Supported: true,
            Summary: $"Fallback tauri plan (Linux): detected package manager `{packageManager}` for system deps, then install Rust toolchain and Tauri CLI.",
            Commands: new[]
            {
                new InstallCommand("sh", new[] { "-c", linuxPrereqCmd }),
                new InstallCommand("sh", new[] { "-c", "curl https://sh.rustup.rs -sSf | sh -s -- -y" }),
                new InstallCommand("npm", new[] { "install", "-g", "@tauri-apps/cli" })
            });
    }

    /// <summary>
    /// Package managers are probed in a fixed order, apt-get, dnf, pacman, zypper, apk, and the
    /// first one found wins. Each probe starts a process.
    /// </summary>
    private static (string PackageManager, string Command) BuildLinuxTauriPrereqCommand()
    {
        if (CommandExists("apt-get"))
        {
            return (
                "apt-get",
                "sudo apt-get update && sudo apt-get install -y build-essential libwebkit2gtk-4.1-dev libgtk-3-dev libayatana-appindicator3-dev librsvg2-dev"
            );
        }

        if (CommandExists("dnf"))
        {
            return (
                "dnf",
                "sudo dnf install -y gcc gcc-c++ make webkit2gtk4.1-devel gtk3-devel libappindicator-gtk3 librsvg2-devel"
            );
        }

        if (CommandExists("pacman"))
        {
            return (
                "pacman",
                "sudo pacman -S --needed base-devel webkit2gtk gtk3 libappindicator-gtk3 librsvg"
            );
        }

        if (CommandExists("zypper"))
        {
            return (
                "zypper",
                "sudo zypper install -y gcc gcc-c++ make webkit2gtk3-devel gtk3-devel libappindicator3-devel librsvg-devel"
            );
        }

        if (CommandExists("apk"))
        {
            // Alpine has separate musl/glibc considerations; provide a best-effort generic package set.
            return (
                "apk",
                "sudo apk add build-base webkit2gtk-dev gtk+3.0-dev libayatana-appindicator-dev librsvg-dev"
            );
        }

        // With no known manager the command only echoes advice, yet the plan still reports
        // Supported.
        return (
            "unknown",
            "echo Install tauri system dependencies using your distro package manager, then rerun GARRALIA."
        );
    }

    /// <summary>
    /// Exit code 0 from which, or from where on Windows, counts as found. A start failure or any
    /// exception counts as missing.
    /// </summary>
    private static bool CommandExists(string command)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "where" : "which",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { command }
            });

            if (process is null)
            {
                return false;
            }

            // If the probe has not exited within 1500 ms, reading ExitCode throws
            // InvalidOperationException, and the catch returns false.
            process.WaitForExit(1500);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first tool definition whose name matches case-insensitively is used. Each command string
    /// is split into an executable and its arguments.
    /// </summary>
    private static InstallPlan? TryGetPlanFromConfig(string tool, DevToolConfig? config)
    {
        var definition = config?.Tooling?.Tools.FirstOrDefault(t => string.Equals(t.Tool, tool, StringComparison.OrdinalIgnoreCase));
        var commands = definition?.PreferredInstallCommands;
        if (commands is null || commands.Count == 0)
        {
            return null;
        }

        var parsed = new List<InstallCommand>();
        foreach (var raw in commands)
        {
            var parts = SplitShellLike(raw);
            if (parts.Count == 0)
            {
                continue;
            }

            // Example: winget install "Git.Git" --silent becomes command winget with arguments
            // install, Git.Git and --silent.
            parsed.Add(new InstallCommand(parts[0], parts.Skip(1).ToList()));
        }

        // If every configured string is blank, null is returned and the helper path runs instead.
        if (parsed.Count == 0)
        {
            return null;
        }

        return new InstallPlan(tool, true, $"Configured install commands for {tool}", parsed);
    }

    /// <summary>
    /// Every returned plan passes through here. The commands are rebuilt through
    /// NormalizeInstallCommand and the summary gets a fixed note.
    /// </summary>
    private static InstallPlan NormalizePlan(InstallPlan plan)
    {
        var normalizedCommands = plan.Commands.Select(NormalizeInstallCommand).ToList();
        var note = "Non-interactive flags normalized where supported.";
        // The Contains check keeps the note from appearing twice when a plan is normalized more
        // than once.
        var summary = plan.Summary.Contains(note, StringComparison.OrdinalIgnoreCase)
            ? plan.Summary
            : $"{plan.Summary} {note}";

        return plan with
        {
            Commands = normalizedCommands,
            Summary = summary
        };
    }

    private static List<string> SplitShellLike(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return new();
        }

        var result = new List<string>();
        // Alternatives, in order: a double-quoted run, a single-quoted run, or any run of
        // non-space characters. There is no backslash escaping. Quotes only group when they start
        // a token, so --x="a b" splits into --x="a and b".
        var regex = new Regex("\"([^\"]*)\"|'([^']*)'|\\S+");
        foreach (Match match in regex.Matches(input))
        {
            var token = match.Value.Trim();
            // Outer quotes are stripped only when both ends match. An unbalanced token such as
            // "abc keeps its quote.
            if (token.Length >= 2 && ((token.StartsWith("\"", StringComparison.Ordinal) && token.EndsWith("\"", StringComparison.Ordinal))
                || (token.StartsWith("'", StringComparison.Ordinal) && token.EndsWith("'", StringComparison.Ordinal))))
            {
                token = token[1..^1];
            }

            // Empty or blank quoted tokens such as "" or "  " are dropped.
            if (!string.IsNullOrWhiteSpace(token))
            {
                result.Add(token);
            }
        }

        return result;
    }
}
