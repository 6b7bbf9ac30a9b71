/*
 * Runs a workflow together with the workflows it depends on, step by step, stopping at the first
 * failure. WorkflowPlanner orders the workflows so dependencies come first. WorkflowExecutor then,
 * for each step, probes every required tool, installs missing ones according to the requirement's
 * install policy, and runs the step. When a run fails it may find a missing tool in stderr,
 * install it and retry once. Progress goes out through optional RunEvents and output lines, and
 * every outcome returns a WorkflowExecutionResult with a stop reason and the step results gathered
 * so far.
 */
using Garralia.Config;
using Garralia.Runner;
using System.Text.RegularExpressions;

namespace Garralia.Core;

/// <summary>
/// Holds no per-run state: each ExecuteAsync call builds its own results list, and all other
/// behaviour comes from the five injected services.
/// </summary>
public sealed class WorkflowExecutor
{
    private readonly IWorkflowPlanner _planner;
    private readonly IToolProbe _toolProbe;
    private readonly IPrereqInstaller _installer;
    private readonly IActionRunner _actionRunner;
    private readonly IRequirementResolver _requirementResolver;

    public WorkflowExecutor(
        IWorkflowPlanner planner,
        IToolProbe toolProbe,
        IPrereqInstaller installer,
        IActionRunner actionRunner,
        IRequirementResolver requirementResolver)
    {
        _planner = planner;
        _toolProbe = toolProbe;
        _installer = installer;
        _actionRunner = actionRunner;
        _requirementResolver = requirementResolver;
    }

    /// <summary>
    /// onOutput receives each line with a flag that is true for error text. confirmInstallAsync is
    /// awaited only when a policy is not Auto, and its false answer ends or abandons the install.
    /// </summary>
    public async Task<WorkflowExecutionResult> ExecuteAsync(
        WorkflowDefinition rootWorkflow,
        IReadOnlyDictionary<string, WorkflowDefinition> allWorkflows,
        DevToolConfig config,
        string projectRoot,
        Func<string, InstallPlan, Task<bool>> confirmInstallAsync,
        Action<string, bool> onOutput,
        Action<RunEvent>? onEvent = null,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<WorkflowStepResult>();
        // The plan already excludes workflows with no steps, so a count of zero means neither the
        // root nor any reachable dependency has a step.
        var workflows = _planner.ResolvePlan(rootWorkflow, allWorkflows);
        onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowStarted, $"Workflow '{rootWorkflow.Id}' started.", WorkflowId: rootWorkflow.Id));
        onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowPlanned, $"Execution plan contains {workflows.Count} workflow(s).", WorkflowId: rootWorkflow.Id));

        if (workflows.Count == 0)
        {
            onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, "No executable workflow steps were found.", WorkflowId: rootWorkflow.Id, Success: false));
            return new WorkflowExecutionResult(false, ExecutionStopReason.ValidationFailed, "This workflow has no executable steps.", results);
        }

        foreach (var workflow in workflows)
        {
            foreach (var step in workflow.Steps)
            {
                onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowStepStarted, $"Step '{step.Label}' started.", WorkflowId: workflow.Id, StepId: step.Id));
                // Requirements are handled in the order the resolver returns them, each probed
                // before the step runs. The first requirement that can't be satisfied ends the
                // whole run.
                var requirements = _requirementResolver.Resolve(step);
                foreach (var req in requirements)
                {
                    // Probes get the same config, environment overrides and token as the step
                    // itself, so a tool found here is looked up the way the step will see it.
                    var probe = await _toolProbe.ProbeAsync(req.Tool, projectRoot, config, envOverrides, cancellationToken).ConfigureAwait(false);
                    onEvent?.Invoke(new RunEvent("workflow", RunEventType.ProbeChecked, probe.IsAvailable ? $"Tool '{req.Tool}' is available." : $"Tool '{req.Tool}' is missing.", WorkflowId: workflow.Id, StepId: step.Id, Tool: req.Tool, Success: probe.IsAvailable));
                    if (!probe.IsAvailable)
                    {
                        // Probe details are surfaced only for missing tools, both as an output
                        // line and as a ProbeFailed event.
                        if (!string.IsNullOrWhiteSpace(probe.Details))
                        {
                            onOutput($"Probe detail [{req.Tool}]: {probe.Details}", false);
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.ProbeFailed, probe.Details, WorkflowId: workflow.Id, StepId: step.Id, Tool: req.Tool, Success: false));
                        }

                        // Never ends the run as MissingPrereq without asking the installer for a
                        // plan.
                        if (req.InstallPolicy == InstallPolicy.Never)
                        {
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, $"Missing prerequisite '{req.Tool}'.", WorkflowId: rootWorkflow.Id, Tool: req.Tool, Success: false));
                            return new WorkflowExecutionResult(false, ExecutionStopReason.MissingPrereq, $"Missing prerequisite '{req.Tool}' for step '{step.Label}'.", results);
                        }

                        var installPlan = await _installer.GetInstallPlanAsync(req.Tool, projectRoot, config, cancellationToken).ConfigureAwait(false);
                        onEvent?.Invoke(new RunEvent("workflow", RunEventType.InstallPlanPrepared, installPlan.Summary, WorkflowId: workflow.Id, StepId: step.Id, Tool: req.Tool, Success: installPlan.Supported));
                        // A supported plan with no commands is treated like an unsupported one,
                        // and both end the run as MissingPrereq.
                        if (!installPlan.Supported || installPlan.Commands.Count == 0)
                        {
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, $"No installer plan available for '{req.Tool}'.", WorkflowId: rootWorkflow.Id, Tool: req.Tool, Success: false));
                            return new WorkflowExecutionResult(false, ExecutionStopReason.MissingPrereq, $"Missing prerequisite '{req.Tool}' and no installer plan is available.", results);
                        }

                        // Auto installs without prompting. Any remaining policy awaits
                        // confirmInstallAsync, and a false answer ends the run as UserDeclined.
                        var shouldInstall = req.InstallPolicy == InstallPolicy.Auto || await confirmInstallAsync(req.Tool, installPlan).ConfigureAwait(false);
                        if (!shouldInstall)
                        {
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.InstallDeclined, $"Install declined for '{req.Tool}'.", WorkflowId: workflow.Id, StepId: step.Id, Tool: req.Tool, Success: false));
                            return new WorkflowExecutionResult(false, ExecutionStopReason.UserDeclined, $"Install declined for missing prerequisite '{req.Tool}'.", results);
                        }

                        // Commands run in plan order, and the first failing one ends the run as
                        // InstallFailed without running the rest.
                        foreach (var cmd in installPlan.Commands)
                        {
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.InstallCommandStarted, $"{cmd.Command} {string.Join(" ", cmd.Args)}", WorkflowId: workflow.Id, StepId: step.Id, Tool: req.Tool));
                            var installResult = await _installer.RunInstallAsync(cmd, projectRoot, onOutput, envOverrides, cancellationToken).ConfigureAwait(false);
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.InstallCommandCompleted, $"Install command exited {installResult.ExitCode}.", WorkflowId: workflow.Id, StepId: step.Id, Tool: req.Tool, Success: installResult.Success, ExitCode: installResult.ExitCode));
                            if (!installResult.Success)
                            {
                                onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, $"Install failed for '{req.Tool}'.", WorkflowId: rootWorkflow.Id, Tool: req.Tool, Success: false));
                                return new WorkflowExecutionResult(false, ExecutionStopReason.InstallFailed, $"Failed to install prerequisite '{req.Tool}'.", results);
                            }
                        }

                        // The tool is probed again because successful install commands alone don't
                        // show the tool is now found. If it is still missing, the run ends as
                        // InstallFailed.
                        var probeAfter = await _toolProbe.ProbeAsync(req.Tool, projectRoot, config, envOverrides, cancellationToken).ConfigureAwait(false);
                        if (!probeAfter.IsAvailable)
                        {
                            onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, $"Tool '{req.Tool}' still missing after install.", WorkflowId: rootWorkflow.Id, Tool: req.Tool, Success: false));
                            return new WorkflowExecutionResult(false, ExecutionStopReason.InstallFailed, $"Prerequisite '{req.Tool}' is still missing after install attempt.", results);
                        }
                    }
                }

                // retryCount caps auto-recovery at one retry, so a step runs at most twice, and
                // runResult ends up holding the last attempt's result.
                var retryCount = 0;
                RunResult runResult;
                while (true)
                {
                    // A fresh list per attempt collects only stderr lines, while every line,
                    // stdout included, still goes to onOutput as it arrives.
                    var capturedOutput = new List<string>();
                    runResult = await _actionRunner.RunStepAsync(step, projectRoot, (line, isErr) => { onOutput(line, isErr); if (isErr) capturedOutput.Add(line); }, envOverrides, cancellationToken).ConfigureAwait(false);
                    // The loop ends on success or once the single retry has been used, so
                    // detection only ever scans the first attempt's stderr.
                    if (runResult.Success || retryCount >= 1)
                        break;
                    // Check for missing tool error in captured output
                    var missingTool = DetectMissingToolFromOutput(capturedOutput);
                    if (missingTool is null)
                        break;
                    // Recovery uses the config's default install policy, or Prompt when none is
                    // set, not the policy of any declared requirement.
                    var policy = config.Tooling?.DefaultInstallPolicy ?? InstallPolicy.Prompt;
                    if (policy == InstallPolicy.Never)
                    {
                        onOutput($"Auto-recovery for '{missingTool}' skipped due to InstallPolicy.Never.", false);
                        break;
                    }
                    onOutput($"Detected missing tool '{missingTool}' during execution. " + (policy == InstallPolicy.Auto ? "Auto-installing..." : "Prompting for installation..."), false);
                    var installPlan = await _installer.GetInstallPlanAsync(missingTool, projectRoot, config, cancellationToken).ConfigureAwait(false);
                    // Unlike the prerequisite path, every recovery failure only breaks out of the
                    // loop, leaving the failed runResult to be reported below as CommandFailed.
                    if (!installPlan.Supported || installPlan.Commands.Count == 0)
                    {
                        onOutput($"No installer plan available for auto-recovery of '{missingTool}'.", true);
                        break;
                    }
                    var shouldInstall = policy == InstallPolicy.Auto || await confirmInstallAsync(missingTool, installPlan).ConfigureAwait(false);
                    if (!shouldInstall)
                        break;
                    // Recovery installs emit no install events; only output lines report them.
                    bool installSuccess = true;
                    foreach (var cmd in installPlan.Commands)
                    {
                        var installResult = await _installer.RunInstallAsync(cmd, projectRoot, onOutput, envOverrides, cancellationToken).ConfigureAwait(false);
                        if (!installResult.Success)
                        {
                            installSuccess = false;
                            break;
                        }
                    }
                    if (!installSuccess)
                    {
                        onOutput($"Auto-recovery install failed for '{missingTool}'.", true);
                        break;
                    }
                    // After a successful install the loop runs the step again with retryCount at
                    // 1, so a second failure is final.
                    onOutput($"Auto-recovery successful for '{missingTool}'. Retrying step '{step.Label}'...", false);
                    retryCount++;
                }
                // Only the final attempt is recorded, labelled with step.Label, or with step.Id
                // when the label is blank. Events and messages use step.Label as it is.
                results.Add(new WorkflowStepResult(workflow.Id, step.Id, string.IsNullOrWhiteSpace(step.Label) ? step.Id : step.Label, runResult));
                onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowStepCompleted, $"Step '{step.Label}' exited {runResult.ExitCode}.", WorkflowId: workflow.Id, StepId: step.Id, Success: runResult.Success, ExitCode: runResult.ExitCode));

                // The failed step's result is added before returning, so results holds every
                // finished step including the one that failed.
                if (!runResult.Success)
                {
                    onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, $"Step '{step.Label}' failed.", WorkflowId: rootWorkflow.Id, Success: false, ExitCode: runResult.ExitCode));
                    return new WorkflowExecutionResult(false, ExecutionStopReason.CommandFailed, $"Step '{step.Label}' failed with exit code {runResult.ExitCode}.", results);
                }
            }
        }

        onEvent?.Invoke(new RunEvent("workflow", RunEventType.WorkflowCompleted, "Workflow completed successfully.", WorkflowId: rootWorkflow.Id, Success: true));

        return new WorkflowExecutionResult(true, null, "Workflow completed successfully.", results);
    }

    /// <summary>
    /// Returns the lowercased name from the first stderr line matching any of three patterns,
    /// checked per line in the order Python, Windows, Unix, or null when none matches. For example,
    /// "'Node' is not recognized as an internal or external command," gives "node".
    /// </summary>
    private static string? DetectMissingToolFromOutput(List<string> output)
    {
        // Look for common missing tool patterns in stderr output
        foreach (var line in output)
        {
            // Python: ModuleNotFoundError: No module named 'requests' or No module named requests
            if (line.Contains("No module named", StringComparison.OrdinalIgnoreCase))
            {
                // \w+ stops at the first non-word character, so "No module named 'foo.bar'" yields
                // "foo", and the quotes are optional.
                var match = Regex.Match(line, @"No module named '?(\w+)'?", RegexOptions.IgnoreCase);
                if (match.Success)
                    return match.Groups[1].Value.ToLowerInvariant();
            }
            // Windows: '<tool>' is not recognized as an internal or external command
            if (line.Contains("is not recognized as an internal or external command", StringComparison.OrdinalIgnoreCase))
            {
                var match = Regex.Match(line, @"'([^']+)' is not recognized", RegexOptions.IgnoreCase);
                if (match.Success)
                    return match.Groups[1].Value.ToLowerInvariant();
            }
            // Unix: command not found
            if (line.Contains("command not found", StringComparison.OrdinalIgnoreCase))
            {
                // The name must sit directly before ": command not found", so "bash: cargo:
                // command not found" yields "cargo", not "bash".
                var match = Regex.Match(line, @"([^\s:]+):\s*command not found", RegexOptions.IgnoreCase);
                if (match.Success)
                    return match.Groups[1].Value.ToLowerInvariant();
            }
        }
        return null;
    }
}

/// <summary>
/// Orders a workflow and its transitive dependencies depth-first so that each dependency comes
/// before every workflow that depends on it. For example, root A depending on B and C, with B
/// depending on C, gives the plan C, B, A.
/// </summary>
public sealed class WorkflowPlanner : IWorkflowPlanner
{
    public List<WorkflowDefinition> ResolvePlan(
        WorkflowDefinition workflow,
        IReadOnlyDictionary<string, WorkflowDefinition> allWorkflows)
    {
        // Ids are compared ignoring case, so "Build" and "build" count as one workflow and appear
        // in the plan only once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<WorkflowDefinition>();
        Visit(workflow, allWorkflows, visited, plan);
        return plan;
    }

    private static void Visit(
        WorkflowDefinition workflow,
        IReadOnlyDictionary<string, WorkflowDefinition> allWorkflows,
        HashSet<string> visited,
        List<WorkflowDefinition> plan)
    {
        // Marking a workflow before recursing is what ends dependency cycles. For A depending on B
        // and B on A, visiting A marks A, B then skips A, and the plan becomes B, A.
        if (!visited.Add(workflow.Id))
            return;

        // Dependency ids with no entry in allWorkflows are skipped silently.
        foreach (var depId in workflow.DependsOn)
        {
            if (allWorkflows.TryGetValue(depId, out var dependency))
            {
                Visit(dependency, allWorkflows, visited, plan);
            }
        }

        // Workflows with no steps are left out of the plan, but their dependencies have already
        // been added by this point.
        if (workflow.Steps.Count > 0)
        {
            plan.Add(workflow);
        }
    }
}
