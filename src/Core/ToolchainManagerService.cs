/*
 * Probes the tools a config needs and tries to install the missing ones. ProbeConfiguredToolsAsync
 * collects tool names from the toolchains, tooling entries, workflow step requirements and debug
 * profile requirements, then probes them one at a time in sorted order. AutoFixMissingToolsAsync
 * runs that probe, and for each unavailable tool it gets an install plan, asks the caller to
 * confirm, runs the plan's commands in order and probes again to verify. Progress goes out through
 * the optional RunEvent callback, and the result holds one entry per missing tool.
 */
using Garralia.Config;

namespace Garralia.Core;

/// <summary>
/// One probe outcome per tool; Version and Details are passed through from the probe as reported.
/// </summary>
public sealed record ToolchainProbeSummary(
    string Tool,
    bool IsAvailable,
    string? Version,
    string? Details);

/// <summary>
/// Success is true only when every install command succeeded and the re-probe found the tool.
/// </summary>
public sealed record ToolchainAutoFixResult(
    string Tool,
    bool Success,
    string Message);

public sealed class ToolchainManagerService
{
    private readonly IToolProbe _toolProbe;
    private readonly IPrereqInstaller _installer;

    /// <summary>
    /// Null arguments fall back to the default probe and installer implementations.
    /// </summary>
    public ToolchainManagerService(IToolProbe? toolProbe = null, IPrereqInstaller? installer = null)
    {
        _toolProbe = toolProbe ?? new ToolProbeService();
        _installer = installer ?? new PrereqInstallerService();
    }

    public async Task<IReadOnlyList<ToolchainProbeSummary>> ProbeConfiguredToolsAsync(
        DevToolConfig config,
        string projectRoot,
        CancellationToken cancellationToken = default)
    {
        var tools = CollectConfiguredTools(config);
        var results = new List<ToolchainProbeSummary>();

        // Probes run one after another, each awaited before the next, so results follow the sorted
        // tool order.
        foreach (var tool in tools)
        {
            var probe = await _toolProbe.ProbeAsync(tool, projectRoot, config, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            results.Add(new ToolchainProbeSummary(tool, probe.IsAvailable, probe.Version, probe.Details));
        }

        return results;
    }

    public async Task<IReadOnlyList<ToolchainAutoFixResult>> AutoFixMissingToolsAsync(
        DevToolConfig config,
        string projectRoot,
        Func<string, InstallPlan, Task<bool>> confirmInstallAsync,
        Action<string, bool> onOutput,
        Action<RunEvent>? onEvent = null,
        CancellationToken cancellationToken = default)
    {
        var summaries = await ProbeConfiguredToolsAsync(config, projectRoot, cancellationToken)
            .ConfigureAwait(false);

        // Keeps only the unavailable tools, in probe order, and ignores case when removing
        // duplicates.
        var missing = summaries
            .Where(s => !s.IsAvailable)
            .Select(s => s.Tool)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var results = new List<ToolchainAutoFixResult>();

        foreach (var tool in missing)
        {
            onEvent?.Invoke(new RunEvent(
                Category: "toolchain",
                Type: RunEventType.ProbeFailed,
                Message: $"Tool '{tool}' is missing.",
                Tool: tool,
                Success: false));

            var plan = await _installer.GetInstallPlanAsync(tool, projectRoot, config, cancellationToken)
                .ConfigureAwait(false);

            onEvent?.Invoke(new RunEvent(
                Category: "toolchain",
                Type: RunEventType.InstallPlanPrepared,
                Message: plan.Summary,
                Tool: tool,
                Success: plan.Supported));

            // An unsupported plan, or one with no commands, is recorded as a failure without
            // asking the caller to confirm.
            if (!plan.Supported || plan.Commands.Count == 0)
            {
                results.Add(new ToolchainAutoFixResult(tool, false, "No installer plan available."));
                continue;
            }

            // Declining records "Install declined." and skips all commands and the verification
            // probe for that tool.
            var confirm = await confirmInstallAsync(tool, plan).ConfigureAwait(false);
            if (!confirm)
            {
                results.Add(new ToolchainAutoFixResult(tool, false, "Install declined."));
                continue;
            }

            var allSucceeded = true;
            foreach (var command in plan.Commands)
            {
                onEvent?.Invoke(new RunEvent(
                    Category: "toolchain",
                    Type: RunEventType.InstallCommandStarted,
                    Message: $"{command.Command} {string.Join(" ", command.Args)}",
                    Tool: tool));

                // Command output is streamed to onOutput as the installer reports it.
                var run = await _installer.RunInstallAsync(command, projectRoot, onOutput, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                onEvent?.Invoke(new RunEvent(
                    Category: "toolchain",
                    Type: RunEventType.InstallCommandCompleted,
                    Message: $"Install command exited {run.ExitCode}.",
                    Tool: tool,
                    Success: run.Success,
                    ExitCode: run.ExitCode));

                // Execution stops at the first failing command, and the remaining commands in the
                // plan are skipped.
                if (!run.Success)
                {
                    allSucceeded = false;
                    break;
                }
            }

            // The tool is probed again even after a failed command. If a command failed but the
            // tool is now found, the result is still a failure.
            var verify = await _toolProbe.ProbeAsync(tool, projectRoot, config, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            if (allSucceeded && verify.IsAvailable)
            {
                results.Add(new ToolchainAutoFixResult(tool, true, "Installed and verified."));
            }
            else
            {
                results.Add(new ToolchainAutoFixResult(tool, false, "Install attempted but verification failed."));
            }
        }

        return results;
    }

    /// <summary>
    /// Builds a case-insensitive set from the toolchains (Node adds its package manager), existing
    /// tooling entries, each step's declared Requires and each debug profile's Requires, then
    /// returns it sorted.
    /// </summary>
    private static IReadOnlyList<string> CollectConfiguredTools(DevToolConfig config)
    {
        var tools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (config.Toolchains?.Python is not null)
        {
            tools.Add("python");
        }

        if (config.Toolchains?.Node is not null)
        {
            tools.Add("node");
            tools.Add(config.Toolchains.Node.PackageManager);
        }

        foreach (var entry in config.Tooling?.Tools ?? [])
        {
            tools.Add(entry.Tool);
        }

        foreach (var workflow in config.Workflows)
        {
            foreach (var step in workflow.Steps)
            {
                foreach (var requirement in step.Requires)
                {
                    tools.Add(requirement.Tool);
                }
            }
        }

        foreach (var profile in config.Debug?.Profiles ?? [])
        {
            foreach (var requirement in profile.Requires)
            {
                tools.Add(requirement.Tool);
            }
        }

        // Sorting ignores case, so probing and the result list keep a stable order.
        return tools.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
