using System.Linq;
using Garralia.Config;
using Garralia.Runner;

namespace Garralia.Core;

/// <summary>
/// Executes workflow steps as either a built-in action or an arbitrary command.
/// </summary>
public sealed class ActionRunner : IActionRunner
{
    /// <summary>
    /// Executes a single workflow step.
    /// </summary>
    /// <param name="step">Workflow step definition.</param>
    /// <param name="projectRoot">Project root directory.</param>
    /// <param name="onOutput">Captured stdout/stderr callback.</param>
    /// <param name="envOverrides">Optional environment variable overrides.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Process result.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the build script cannot be located.</exception>
    public async Task<RunResult> RunStepAsync(
        WorkflowStep step,
        string projectRoot,
        Action<string, bool> onOutput,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default)
    {
        // A non-blank Action takes priority: Command and Args are then ignored entirely, even when
        // both are set.
        if (!string.IsNullOrWhiteSpace(step.Action))
        {
            // The helper script is resolved against the project root, not the step's WorkingDir,
            // and the process also runs in the project root.
            var scriptPath = ScriptLocator.FindHelperScript(projectRoot, "build.py");
            if (scriptPath is null)
                throw new InvalidOperationException(
                    "build.py not found in bundled scripts or project scripts directory.");

            // Order is fixed: script, action name, project root flag, then the step's own
            // ActionArgs appended verbatim.
            var allArgs = new List<string> { scriptPath, step.Action, "--project-root", projectRoot };
            allArgs.AddRange(step.ActionArgs);

            return await ProcessRunner.RunAsync(
                PythonResolver.ResolveExecutable(), allArgs, projectRoot, onOutput, envOverrides, cancellationToken).ConfigureAwait(false);
        }

        // A step with neither an action nor a command is treated as a successful no-op with zero
        // duration.
        if (string.IsNullOrWhiteSpace(step.Command))
            return new RunResult(0, TimeSpan.Zero);

        var workingDir = Path.GetFullPath(Path.Combine(projectRoot, step.WorkingDir));
        // A null result means "run the original command"; a non-null result is final, whether it
        // succeeded or not.
        var translatedResult = await TryRunLegacyPwshScriptViaPythonAsync(
            step,
            projectRoot,
            workingDir,
            onOutput,
            envOverrides,
            cancellationToken).ConfigureAwait(false);
        if (translatedResult is not null)
        {
            return translatedResult;
        }

        return await ProcessRunner.RunAsync(
            step.Command, step.Args, workingDir, onOutput, envOverrides, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the Python shadow script when a target still uses legacy PowerShell.
    /// </summary>
    /// <param name="step">Workflow step definition.</param>
    /// <param name="projectRoot">Project root directory.</param>
    /// <param name="workingDir">Resolved working directory.</param>
    /// <param name="onOutput">Captured stdout/stderr callback.</param>
    /// <param name="envOverrides">Optional environment variable overrides.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Process result when translation was attempted; otherwise null.</returns>
    private static async Task<RunResult?> TryRunLegacyPwshScriptViaPythonAsync(
        WorkflowStep step,
        string projectRoot,
        string workingDir,
        Action<string, bool> onOutput,
        IReadOnlyDictionary<string, string>? envOverrides,
        CancellationToken cancellationToken)
    {
        // Returning null in any of these early checks hands control back to the caller's normal
        // command path unchanged.
        if (!IsPowerShellCommand(step.Command))
        {
            return null;
        }

        var args = step.Args;
        var fileIndex = FindArgIndex(args, "-File");
        // Requires a value after -File; a trailing -File with nothing following is left to
        // PowerShell to reject.
        if (fileIndex < 0 || fileIndex + 1 >= args.Count)
        {
            return null;
        }

        var psScriptArg = args[fileIndex + 1];
        if (!psScriptArg.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var pythonScriptPath = ResolvePythonScriptPath(projectRoot, workingDir, psScriptArg);
        if (pythonScriptPath is null)
        {
            return null;
        }

        // Everything before -File (for example -NoProfile) is dropped; only the script's own
        // parameters are translated.
        var remainingArgs = args.Skip(fileIndex + 2);
        var translatedArgs = TranslatePowerShellArgsToPython(remainingArgs);
        var pythonArgs = new List<string> { pythonScriptPath };
        pythonArgs.AddRange(translatedArgs);

        onOutput($"Legacy PowerShell target detected. Trying Python script first: {Path.GetFileName(pythonScriptPath)}", false);

        var pythonResult = await ProcessRunner.RunAsync(
            PythonResolver.ResolveExecutable(), pythonArgs, workingDir, onOutput, envOverrides, cancellationToken).ConfigureAwait(false);

        // Only success returns straight away; a failure goes on to decide between reporting the
        // Python failure and falling back.
        if (pythonResult.Success)
        {
            return pythonResult;
        }

        // With fallback off, the Python failure is returned as the step's result, so the
        // PowerShell script never runs.
        if (!IsLegacyPowerShellFallbackEnabled())
        {
            onOutput(
                $"Python script failed (exit {pythonResult.ExitCode}). Legacy PowerShell fallback is disabled by default. " +
                "Set GARRALIA_PWSH_LEGACY_FALLBACK=1 to allow temporary fallback.",
                true);
            return pythonResult;
        }

        var legacyScriptPath = ResolveScriptPath(workingDir, psScriptArg);
        // If the .ps1 file itself is missing, falling back could not help, so the Python failure
        // is reported instead.
        if (legacyScriptPath is null || !File.Exists(legacyScriptPath))
        {
            return pythonResult;
        }

        onOutput($"Python script failed (exit {pythonResult.ExitCode}). Falling back to legacy PowerShell script: {psScriptArg}", true);
        // Null here is deliberate: RunStepAsync then executes the original pwsh command with its
        // untranslated arguments.
        return null; // caller continues with original PowerShell execution path
    }

    /// <summary>
    /// Resolves the Python equivalent script path for a legacy PowerShell script argument.
    /// </summary>
    /// <param name="projectRoot">Project root directory.</param>
    /// <param name="workingDir">Resolved working directory.</param>
    /// <param name="psScriptArg">Original PowerShell script argument.</param>
    /// <returns>Absolute Python script path or null.</returns>
    private static string? ResolvePythonScriptPath(
        string projectRoot,
        string workingDir,
        string psScriptArg)
    {
        // For example "scripts/Pack.ps1" becomes "scripts/Pack.py", which is looked up relative to
        // the working directory first.
        var pythonScriptArg = Path.ChangeExtension(psScriptArg, ".py");
        var localCandidate = ResolveScriptPath(workingDir, pythonScriptArg);
        if (localCandidate is not null && File.Exists(localCandidate))
        {
            return localCandidate;
        }

        // Only the file name is passed on, so a helper script with that name is found regardless
        // of the original subfolder.
        var scriptFileName = Path.GetFileName(pythonScriptArg);
        return ScriptLocator.FindHelperScript(projectRoot, scriptFileName);
    }

    /// <summary>
    /// Resolves a script argument against the workflow working directory when relative.
    /// </summary>
    /// <param name="workingDir">Resolved working directory.</param>
    /// <param name="scriptArg">Script path argument.</param>
    /// <returns>Absolute script path or null.</returns>
    private static string? ResolveScriptPath(string workingDir, string scriptArg)
    {
        // Rooted paths are returned unnormalised; relative ones are combined with the working
        // directory and made absolute.
        return Path.IsPathRooted(scriptArg)
            ? scriptArg
            : Path.GetFullPath(Path.Combine(workingDir, scriptArg));
    }

    /// <summary>
    /// Returns true when the command executable is PowerShell (pwsh/powershell).
    /// </summary>
    /// <param name="command">Executable from workflow step.</param>
    /// <returns>True when command looks like PowerShell.</returns>
    private static bool IsPowerShellCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        // Strips directory and extension and lowercases, so "C:\\tools\\PowerShell.exe" and "pwsh"
        // both match.
        var executable = Path.GetFileNameWithoutExtension(command).ToLowerInvariant();
        return executable is "pwsh" or "powershell";
    }

    /// <summary>
    /// Returns true when legacy PowerShell fallback has been explicitly enabled.
    /// </summary>
    /// <returns>True when fallback is enabled.</returns>
    private static bool IsLegacyPowerShellFallbackEnabled()
    {
        var raw = Environment.GetEnvironmentVariable("GARRALIA_PWSH_LEGACY_FALLBACK");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Any other non-blank value, such as "0" or "false", leaves fallback disabled.
        return raw.Equals("1", StringComparison.OrdinalIgnoreCase)
               || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
               || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || raw.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds a case-insensitive argument token index.
    /// </summary>
    /// <param name="args">Argument list.</param>
    /// <param name="name">Argument token.</param>
    /// <returns>Zero-based index or -1 when not found.</returns>
    private static int FindArgIndex(IReadOnlyList<string> args, string name)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Translates PowerShell-style script parameters into Python argparse style.
    /// </summary>
    /// <param name="inputArgs">Original PowerShell script parameters.</param>
    /// <returns>Translated Python argument tokens.</returns>
    private static List<string> TranslatePowerShellArgsToPython(IEnumerable<string> inputArgs)
    {
        var translated = new List<string>();
        var values = inputArgs.ToList();

        for (var i = 0; i < values.Count; i++)
        {
            var token = values[i];
            // Positional values and a lone "-" (conventionally stdin) pass through untouched.
            if (!token.StartsWith("-", StringComparison.Ordinal) || token == "-")
            {
                translated.Add(token);
                continue;
            }

            // "--Name" and "-Name" are treated alike; a token made only of dashes is dropped.
            var key = token.TrimStart('-');
            if (key.Length == 0)
            {
                continue;
            }

            var mapped = MapPowerShellParameter(key);
            // The next token is taken as this switch's value unless it starts with a dash, so a
            // negative number such as "-1" is read as a separate switch.
            var hasValue = i + 1 < values.Count && !values[i + 1].StartsWith("-", StringComparison.Ordinal);
            translated.Add(mapped);

            if (hasValue)
            {
                translated.Add(values[i + 1]);
                i++;
            }
        }

        return translated;
    }

    /// <summary>
    /// Maps a legacy PowerShell parameter key to Python CLI style.
    /// </summary>
    /// <param name="key">Parameter key without dash.</param>
    /// <returns>Mapped CLI option.</returns>
    private static string MapPowerShellParameter(string key)
    {
        // Explicit entries cover keys written without capitals in scripts, where kebab conversion
        // alone would produce e.g. "--projectroot".
        return key.ToLowerInvariant() switch
        {
            "tauribundles" => "--tauri-bundles",
            "projectroot" => "--project-root",
            "reporoot" => "--repo-root",
            "outputzip" => "--output-zip",
            "inputzip" => "--input-zip",
            "workingdir" => "--working-dir",
            "outputdir" => "--output-dir",
            _ => "--" + ToKebabCase(key)
        };
    }

    /// <summary>
    /// Converts a PascalCase key into kebab-case.
    /// </summary>
    /// <param name="value">Input string.</param>
    /// <returns>Kebab-case lowercase value.</returns>
    private static string ToKebabCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value.ToLowerInvariant();
        }

        var chars = new List<char>(value.Length + 4);
        for (var i = 0; i < value.Length; i++)
        {
            var current = value[i];
            // An uppercase letter after the first position gets a dash unless one precedes it; a
            // run of capitals is one word: "TauriBundles" gives "tauri-bundles", "URLPath" "url-path".
            if (char.IsUpper(current) && i > 0 && value[i - 1] != '-'
                && (!char.IsUpper(value[i - 1]) || (i + 1 < value.Length && char.IsLower(value[i + 1]))))
            {
                chars.Add('-');
            }

            chars.Add(char.ToLowerInvariant(current));
        }

        return new string(chars.ToArray());
    }
}
