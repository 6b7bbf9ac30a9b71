/*
 * Runs a debug profile's command only after checking each required tool. Requirements come from
 * the profile, or are inferred from its type. A missing tool either stops the run, or gets an
 * install plan that is approved (automatically or by the caller) and executed command by command;
 * the first failure returns a failed result with a stop reason. Once every requirement passes, the
 * caller's environment overrides are merged with the profile's env and the command runs through
 * ProcessRunner. Probe results and prefixed output lines go into every result, while RunEvents
 * report each step to the optional callback.
 */
using Garralia.Config;
using Garralia.Runner;

namespace Garralia.Core.Debug;

/// <summary>
/// Executes debuggable profiles with prereq probe/install flow first.
/// </summary>
public sealed class DebugProfileRunner : IDebugProfileRunner
{
    /// <summary>
    /// Probing and install-plan lookup or execution are delegated to these two, so this class
    /// decides only the order of steps and what each outcome means.
    /// </summary>
    private readonly IToolProbe _toolProbe;
    private readonly IPrereqInstaller _installer;

    /// <summary>
    /// Creates a debug profile runner.
    /// </summary>
    public DebugProfileRunner(IToolProbe toolProbe, IPrereqInstaller installer)
    {
        _toolProbe = toolProbe;
        _installer = installer;
    }

    /// <summary>
    /// Runs the debug profile with prerequisite checks.
    /// </summary>
    public async Task<DebugRunResult> RunAsync(
        DebugProfileDefinition profile,
        DevToolConfig config,
        string projectRoot,
        bool verbose,
        Func<string, InstallPlan, Task<bool>> confirmInstallAsync,
        Action<string, bool> onOutput,
        Action<RunEvent>? onEvent = null,
        IReadOnlyDictionary<string, string?>? envOverrides = null,
        CancellationToken cancellationToken = default)
    {
        // Holds one entry per requirement probed, including the one that caused an early stop, so
        // a caller can see how far the check got.
        var probes = new List<ProbeResult>();
        // Collects lines prefixed "OUT: " or "ERR: " whether or not verbose is set; verbose only
        // decides if onOutput also gets them live. Install command output goes to onOutput through
        // RunInstallAsync and is not added here.
        var output = new List<string>();

        onEvent?.Invoke(new RunEvent(
            Category: "debug",
            Type: RunEventType.DebugStarted,
            Message: $"Debug profile '{profile.Id}' started."));

        // A non-empty Requires list replaces inference entirely, so a profile listing one tool
        // does not also get its type's defaults.
        var requirements = profile.Requires.Count > 0
            ? profile.Requires
            : InferRequirements(profile);

        // Requirements are handled in order and the method returns on the first one that cannot be
        // satisfied, so later tools are never probed in that case.
        foreach (var req in requirements)
        {
            var p = await _toolProbe.ProbeAsync(req.Tool, projectRoot, config, envOverrides, cancellationToken)
                .ConfigureAwait(false);
            probes.Add(p);
            onEvent?.Invoke(new RunEvent(
                Category: "debug",
                Type: RunEventType.ProbeChecked,
                Message: p.IsAvailable
                    ? $"Tool '{req.Tool}' is available."
                    : $"Tool '{req.Tool}' is missing.",
                Tool: req.Tool,
                Success: p.IsAvailable));

            if (p.IsAvailable)
            {
                continue;
            }

            // Details are recorded only for missing tools; available tools continue above before
            // reaching this point.
            if (!string.IsNullOrWhiteSpace(p.Details))
            {
                var detailLine = $"Probe detail [{req.Tool}]: {p.Details}";
                output.Add($"OUT: {detailLine}");
                if (verbose)
                {
                    onOutput(detailLine, false);
                }
            }

            // With policy Never, no install plan is requested; the run stops at once with
            // MissingPrereq.
            if (req.InstallPolicy == InstallPolicy.Never)
            {
                onEvent?.Invoke(new RunEvent(
                    Category: "debug",
                    Type: RunEventType.DebugCompleted,
                    Message: $"Missing prerequisite '{req.Tool}'.",
                    Tool: req.Tool,
                    Success: false));
                return new DebugRunResult(
                    false,
                    ExecutionStopReason.MissingPrereq,
                    $"Missing prerequisite '{req.Tool}' for debug profile '{profile.Label}'.",
                    profile,
                    null,
                    output,
                    probes);
            }

            var installPlan = await _installer.GetInstallPlanAsync(req.Tool, projectRoot, config, cancellationToken)
                .ConfigureAwait(false);
            onEvent?.Invoke(new RunEvent(
                Category: "debug",
                Type: RunEventType.InstallPlanPrepared,
                Message: installPlan.Summary,
                Tool: req.Tool,
                Success: installPlan.Supported));

            // An unsupported plan and a plan with zero commands both count as having no plan.
            // Without the count check, an empty plan would run no commands and the requirement
            // would pass with nothing installed.
            if (!installPlan.Supported || installPlan.Commands.Count == 0)
            {
                onEvent?.Invoke(new RunEvent(
                    Category: "debug",
                    Type: RunEventType.DebugCompleted,
                    Message: $"No installer plan available for '{req.Tool}'.",
                    Tool: req.Tool,
                    Success: false));
                return new DebugRunResult(
                    false,
                    ExecutionStopReason.MissingPrereq,
                    $"Missing prerequisite '{req.Tool}' and no installer plan is available.",
                    profile,
                    null,
                    output,
                    probes);
            }

            // Auto short-circuits the ||, so confirmInstallAsync is called only for requirements
            // whose policy is neither Never nor Auto.
            var approved = req.InstallPolicy == InstallPolicy.Auto
                || await confirmInstallAsync(req.Tool, installPlan).ConfigureAwait(false);
            if (!approved)
            {
                onEvent?.Invoke(new RunEvent(
                    Category: "debug",
                    Type: RunEventType.InstallDeclined,
                    Message: $"Install declined for '{req.Tool}'.",
                    Tool: req.Tool,
                    Success: false));
                return new DebugRunResult(
                    false,
                    ExecutionStopReason.UserDeclined,
                    $"Install declined for missing prerequisite '{req.Tool}'.",
                    profile,
                    null,
                    output,
                    probes);
            }

            // When every command succeeds, the tool is not probed again; the loop moves on to the
            // next requirement, trusting the install.
            foreach (var installCmd in installPlan.Commands)
            {
                onEvent?.Invoke(new RunEvent(
                    Category: "debug",
                    Type: RunEventType.InstallCommandStarted,
                    Message: $"{installCmd.Command} {string.Join(" ", installCmd.Args)}",
                    Tool: req.Tool));
                var installRes = await _installer.RunInstallAsync(installCmd, projectRoot, onOutput, envOverrides, cancellationToken)
                    .ConfigureAwait(false);
                onEvent?.Invoke(new RunEvent(
                    Category: "debug",
                    Type: RunEventType.InstallCommandCompleted,
                    Message: $"Install command exited {installRes.ExitCode}.",
                    Tool: req.Tool,
                    Success: installRes.Success,
                    ExitCode: installRes.ExitCode));
                // The first failing command ends the run and skips the rest of the plan. The
                // result carries that install result instead of a debug command result.
                if (!installRes.Success)
                {
                    onEvent?.Invoke(new RunEvent(
                        Category: "debug",
                        Type: RunEventType.DebugCompleted,
                        Message: $"Install failed for '{req.Tool}'.",
                        Tool: req.Tool,
                        Success: false,
                        ExitCode: installRes.ExitCode));
                    return new DebugRunResult(
                        false,
                        ExecutionStopReason.InstallFailed,
                        $"Failed to install prerequisite '{req.Tool}'.",
                        profile,
                        installRes,
                        output,
                        probes);
                }
            }
        }

        // If WorkingDir is absolute, Path.Combine returns it unchanged and projectRoot is ignored;
        // GetFullPath then resolves any ".." segments.
        var workingDirectory = Path.GetFullPath(Path.Combine(projectRoot, profile.WorkingDir));
        // Stays null when neither the overrides nor the profile have entries, so ProcessRunner
        // receives null rather than an empty dictionary.
        Dictionary<string, string?>? mergedEnv = null;
        if (envOverrides is not null && envOverrides.Count > 0)
        {
            // The copy uses case-insensitive keys, so the profile values below replace overrides
            // that differ only in case.
            mergedEnv = new Dictionary<string, string?>(envOverrides, StringComparer.OrdinalIgnoreCase);
        }
        if (profile.Env.Count > 0)
        {
            mergedEnv ??= new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Profile values are applied after the caller's overrides, so the profile wins on a
            // clash. For example, an override PATH=a and a profile entry path=b leave one key with
            // value b.
            foreach (var kv in profile.Env)
            {
                mergedEnv[kv.Key] = kv.Value;
            }
        }

        onEvent?.Invoke(new RunEvent(
            Category: "debug",
            Type: RunEventType.DebugCommandStarted,
            Message: $"{profile.Command} {string.Join(" ", profile.Args)}"));
        var result = await ProcessRunner.RunAsync(
                profile.Command,
                profile.Args,
                workingDirectory,
                (line, isErr) =>
                {
                    // The same line is stored with a prefix and, in verbose mode, forwarded raw
                    // with its stream flag.
                    output.Add(isErr ? $"ERR: {line}" : $"OUT: {line}");
                    if (verbose)
                    {
                        onOutput(line, isErr);
                    }
                },
                mergedEnv,
                cancellationToken)
            .ConfigureAwait(false);

        onEvent?.Invoke(new RunEvent(
            Category: "debug",
            Type: RunEventType.DebugCommandCompleted,
            Message: $"Debug command exited {result.ExitCode}.",
            Success: result.Success,
            ExitCode: result.ExitCode));
        // A DebugCompleted event follows the command-completed event, matching the DebugCompleted
        // events sent on each early return, so every run ends with one.
        onEvent?.Invoke(new RunEvent(
            Category: "debug",
            Type: RunEventType.DebugCompleted,
            Message: result.Success ? "Debug run completed." : "Debug run failed.",
            Success: result.Success,
            ExitCode: result.ExitCode));

        // The stop reason is null on success and CommandFailed otherwise; the process result is
        // included either way.
        return new DebugRunResult(
            result.Success,
            result.Success ? null : ExecutionStopReason.CommandFailed,
            result.Success
                ? $"Debug profile '{profile.Label}' completed."
                : $"Debug profile '{profile.Label}' exited with code {result.ExitCode}.",
            profile,
            result,
            output,
            probes);
    }

    /// <summary>
    /// Builds default requirements from the profile type when none are declared. The type is
    /// compared in lowercase, so "Node" yields node and npm. An unknown type with Command "make"
    /// yields a single requirement for "make". An unknown type with a blank command yields an empty
    /// list, so nothing is probed and the command runs directly.
    /// </summary>
    private static List<ToolRequirement> InferRequirements(DebugProfileDefinition profile)
    {
        var type = profile.Type.ToLowerInvariant();
        return type switch
        {
            "dotnet" => [new ToolRequirement { Tool = "dotnet" }],
            "node" => [new ToolRequirement { Tool = "node" }, new ToolRequirement { Tool = "npm" }],
            "python" => [new ToolRequirement { Tool = "python" }],
            _ when !string.IsNullOrWhiteSpace(profile.Command) => [new ToolRequirement { Tool = profile.Command }],
            _ => []
        };
    }
}
