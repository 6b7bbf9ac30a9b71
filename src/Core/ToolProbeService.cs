/*
 * Checks whether a command-line tool can be run. It first launches the tool directly with a
 * version flag. Only if that fails does it ask a diag.py helper script, found under the project
 * root, to probe it. The direct probe's result is returned unchanged whenever the fallback can't
 * run, because there is no helper script or Python itself is unavailable. Both paths start a child
 * process with redirected output and apply caller-supplied environment overrides on top of the
 * inherited environment. Both turn every failure except cancellation into an unavailable
 * ProbeResult with details.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Garralia.Core;

public sealed class ToolProbeService : IToolProbe
{
    /// <summary>
    /// The helper path is tried only when the direct probe fails, a diag.py script is found and
    /// Python probes as available. On that path the result's tool name comes from the helper's JSON
    /// when it sets one, and otherwise from the tool argument.
    /// </summary>
    public async Task<ProbeResult> ProbeAsync(
        string tool,
        string projectRoot,
        Garralia.Config.DevToolConfig? config = null,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default)
    {
        var direct = await ProbeDirectAsync(tool, config, envOverrides, cancellationToken).ConfigureAwait(false);
        if (direct.IsAvailable)
        {
            return direct;
        }

        var scriptPath = ScriptLocator.FindHelperScript(projectRoot, "diag.py");
        if (scriptPath is null)
        {
            return direct;
        }

        // Python is checked through the same direct probe, so a missing interpreter still returns
        // the original tool's failure details rather than Python's.
        var pythonProbe = await ProbeDirectAsync("python", config, envOverrides, cancellationToken).ConfigureAwait(false);
        if (!pythonProbe.IsAvailable)
        {
            return direct;
        }

        try
        {
            // The interpreter path is resolved the same way ProbeDirectAsync resolves its "python"
            // entry. The script runs with the project root as its working directory, which the
            // direct probe does not set.
            var startInfo = new ProcessStartInfo
            {
                FileName = CommandResolver.ResolveWithTrace(PythonResolver.ResolveExecutable(), config, "python").Resolved,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = projectRoot,
            };

            if (envOverrides is not null)
            {
                foreach (var kvp in envOverrides)
                {
                    // An override replaces any inherited environment variable of the same name.
                    startInfo.Environment[kvp.Key] = kvp.Value;
                }
            }

            // The helper is invoked as "<script> probe --tool <tool> --json". ArgumentList passes
            // each element as one argument, so a tool name containing spaces is not split.
            startInfo.ArgumentList.Add(scriptPath);
            startInfo.ArgumentList.Add("probe");
            startInfo.ArgumentList.Add("--tool");
            startInfo.ArgumentList.Add(tool);
            startInfo.ArgumentList.Add("--json");

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            using var killOnCancel = Garralia.Runner.ProcessRunner.KillOnCancel(process, cancellationToken);
            // Both streams are read at once, so a helper that fills the stderr pipe first does not
            // block.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                // A non-zero helper exit reports the helper's trimmed stderr as the details, even
                // when it is empty.
                return new ProbeResult(tool, false, Version: null, Details: stderr.Trim());
            }

            // With default serializer options, property names match case-sensitively, so the reply
            // must use Tool, Available, Version and Details. A literal null body gives null here,
            // while empty or malformed output throws JsonException and is reported by the catch
            // below.
            var parsed = JsonSerializer.Deserialize<DiagProbeJson>(stdout);
            if (parsed is null)
            {
                return new ProbeResult(tool, false, Version: null, Details: "diag.py returned invalid JSON");
            }

            return new ProbeResult(parsed.Tool ?? tool, parsed.Available, parsed.Version, parsed.Details);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, such as a start failure or bad JSON, becomes an unavailable
            // result carrying the exception message, while cancellation propagates to the caller.
            return new ProbeResult(tool, false, Version: null, Details: ex.Message);
        }
    }

/// <summary>
/// Runs the tool's own version command and reports it available only on exit code 0. Details always
/// begin with the resolution source and resolved path, in the form "source: path".
/// </summary>
private static async Task<ProbeResult> ProbeDirectAsync(
    string tool,
    Garralia.Config.DevToolConfig? config,
    IReadOnlyDictionary<string, string>? envOverrides,
    CancellationToken cancellationToken)
{
    // Map tool name to executable
    var executable = tool.ToLowerInvariant() switch
    {
        "python" => PythonResolver.ResolveExecutable(),
        "pyinstaller" => PythonResolver.ResolveExecutable(),
        "dotnet" => "dotnet",
        "node" => "node",
        "npm" => "npm",
        "cargo" => "cargo",
        "tauri" => "tauri",
        "git" => "git",
        "docker" => "docker",
        "go" => "go",
        "maven" => "mvn",
        "gradle" => "gradle",
        "java" => "java",
        _ => tool,
    };

    // Resolve the actual executable path using CommandResolver
    var resolution = CommandResolver.ResolveWithTrace(executable, config, tool);
    // From here on executable is the resolved path, while the result keeps the caller's tool name so
    // events and retries match the requirement.
    executable = resolution.Resolved;

    try
    {
        // No WorkingDirectory is set here, so the tool starts in the current process directory.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        if (envOverrides is not null)
        {
            foreach (var kvp in envOverrides)
            {
                startInfo.Environment[kvp.Key] = kvp.Value;
            }
        }

        // Split arguments properly
        if (tool.ToLowerInvariant() == "pyinstaller")
        {
            // pyinstaller maps to the Python executable, so its version is asked through "python
            // -m PyInstaller --version" rather than through a pyinstaller command.
            startInfo.ArgumentList.Add("-m");
            startInfo.ArgumentList.Add("PyInstaller");
            startInfo.ArgumentList.Add("--version");
        }
        else
        {
            // Every other tool gets a single --version argument, including unknown names that the
            // switch passed through unchanged.
            startInfo.ArgumentList.Add("--version");
        }
        using var process = new Process { StartInfo = startInfo };
        process.Start();
        using var killOnCancel = Garralia.Runner.ProcessRunner.KillOnCancel(process, cancellationToken);
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var stdout = await stdoutTask.ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        if (process.ExitCode != 0)
        {
            // On failure, stderr is preferred and stdout is the fallback. For example, exit 1 with
            // empty stderr and stdout "bad flag" gives "source: path | bad flag", and with both
            // empty only "source: path" remains.
            var details = string.IsNullOrWhiteSpace(stderr)
                ? stdout.Trim()
                : stderr.Trim();
            var resolveDetails = $"{resolution.Source}: {resolution.Resolved}";
            return new ProbeResult(tool, false, Version: null, Details: string.IsNullOrWhiteSpace(details) ? resolveDetails : resolveDetails + " | " + details);
        }

        // The version is the whole trimmed stdout, or stderr when stdout is blank, so a tool that
        // writes its version only to stderr still reports one. The text is not parsed further.
        var version = string.IsNullOrWhiteSpace(stdout) ? stderr.Trim() : stdout.Trim();
        var successDetails = $"{resolution.Source}: {resolution.Resolved}";
        return new ProbeResult(tool, true, version, successDetails);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
        // Exceptions keep the same "source: path" prefix, followed by the exception message.
        return new ProbeResult(tool, false, Version: null, Details: $"{resolution.Source}: {resolution.Resolved} | {ex.Message}");
    }
}

    /// <summary>
    /// Shape of the helper's JSON reply; Available is false when the key is absent.
    /// </summary>
    private sealed class DiagProbeJson
    {
        public string? Tool { get; init; }
        public bool Available { get; init; }
        public string? Version { get; init; }
        public string? Details { get; init; }
    }
}
