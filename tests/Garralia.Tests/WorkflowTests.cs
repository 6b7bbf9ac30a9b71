/*
 * Runs workflows, action steps and build-target planning end to end with sh and Python in a
 * temporary project. ExecuteAsync wires a WorkflowExecutor from real services, declines every
 * consent prompt and gathers each output line, so any install here must happen without asking. The
 * tests cover dependency order, stopping at the first failing step, automatic installs, mapping
 * action names and PowerShell calls onto Python scripts, and target plan order.
 */
using Garralia.Config;
using Garralia.Core;
using Garralia.Runner;

namespace Garralia.Tests;

public class WorkflowTests
{
    /// <summary>
    /// Wraps a script as sh -c, reusing the id as label; requirements attach tool checks to the
    /// step.
    /// </summary>
    private static WorkflowStep Sh(string id, string script, params ToolRequirement[] requires) =>
        new() { Id = id, Label = id, Command = "sh", Args = ["-c", script], Requires = [.. requires] };

    private static async Task<(WorkflowExecutionResult Result, List<string> Output)> ExecuteAsync(
        DevToolConfig config, string root, string workflowId)
    {
        var output = new List<string>();
        var executor = new WorkflowExecutor(new WorkflowPlanner(), new ToolProbeService(), new PrereqInstallerService(), new ActionRunner(), new RequirementResolver());
        var result = await executor.ExecuteAsync(
            config.Workflows.Single(w => w.Id == workflowId),
            config.Workflows.ToDictionary(w => w.Id),
            config,
            root,
            (_, _) => Task.FromResult(false),
            (line, _) => output.Add(line));
        return (result, output);
    }

    [Fact]
    public async Task Executor_RunsDependenciesFirstAndStopsAtFailingStep()
    {
        using var project = new TempProject();
        var config = new DevToolConfig
        {
            Workflows =
            [
                new() { Id = "build", Steps = [Sh("compile", "echo compiled")] },
                new() { Id = "test", DependsOn = ["build"], Steps = [Sh("unit", "echo tested")] },
                new() { Id = "broken", Steps = [Sh("fail", "exit 4"), Sh("never", "echo never")] },
            ],
        };

        // Running "test" pulls in "build" through DependsOn, so compile's output must come first.
        var (ok, output) = await ExecuteAsync(config, project.Root, "test");
        var (failed, _) = await ExecuteAsync(config, project.Root, "broken");

        Assert.True(ok.Success);
        Assert.Equal(new[] { "compiled", "tested" }, output);
        Assert.Equal(ExecutionStopReason.CommandFailed, failed.StopReason);
        // Only the failing step is recorded; "never" does not run after exit code 4.
        Assert.Equal(4, failed.Steps.Single().RunResult.ExitCode);
    }

    [Fact]
    public async Task Executor_InstallsMissingToolWithAutoPolicyThenRunsStep()
    {
        using var project = new TempProject();
        var tool = Path.Combine(project.Root, "bin", "mytool");
        var config = new DevToolConfig
        {
            Tooling = new ToolingConfig
            {
                Tools =
                [
                    new()
                    {
                        Tool = "mytool",
                        Executables = [tool],
                        PreferredInstallCommands = ["sh -c \"mkdir -p bin && printf '#!/bin/sh\\necho 1.0\\n' > bin/mytool && chmod +x bin/mytool\""],
                    },
                ],
            },
            Workflows = [new() { Id = "use", Steps = [Sh("run", "./bin/mytool", new ToolRequirement { Tool = "mytool", InstallPolicy = InstallPolicy.Auto })] }],
        };

        var (result, output) = await ExecuteAsync(config, project.Root, "use");

        Assert.True(result.Success, result.Message);
        Assert.Equal("1.0", output.Last());
    }

    [Fact]
    public async Task ActionRunner_RunsBuildPyAndPythonShadowOfPwshScript()
    {
        using var project = new TempProject();
        const string echoArgs = "import sys; print(' '.join(sys.argv[1:]))";
        project.Write("scripts/build.py", echoArgs);
        project.Write("scripts/Pack.py", echoArgs);
        var runner = new ActionRunner();
        var output = new List<string>();

        // BUILD_ALL maps to scripts/build.py, which receives the action name, then --project-root,
        // then ActionArgs.
        var action = await runner.RunStepAsync(
            new WorkflowStep { Action = "BUILD_ALL", ActionArgs = ["--fast"] }, project.Root, (line, _) => output.Add(line));
        // scripts/Pack.ps1 does not exist; the runner is expected to run scripts/Pack.py instead,
        // dropping -NoProfile and -File and turning -OutputDir and -URLPath into kebab-case long
        // options.
        var pwsh = await runner.RunStepAsync(
            new WorkflowStep { Command = "pwsh", Args = ["-NoProfile", "-File", "scripts/Pack.ps1", "-OutputDir", "x", "-URLPath", "u"] },
            project.Root,
            (line, _) => output.Add(line));

        Assert.True(action.Success && pwsh.Success);
        Assert.Equal($"BUILD_ALL --project-root {project.Root} --fast", output[0]);
        Assert.Equal("--output-dir x --url-path u", output[^1]);
    }

    [Fact]
    public void TargetRunner_PlansDependenciesBeforeTargetAndSkipsAggregates()
    {
        var targets = new[]
        {
            new BuildTarget { Id = "all", DependsOn = ["test", "lint"] },
            new BuildTarget { Id = "test", Command = "make", DependsOn = ["build"] },
            new BuildTarget { Id = "build", Command = "make" },
            new BuildTarget { Id = "lint", Command = "make", DependsOn = ["build"] },
        }.ToDictionary(t => t.Id);

        // "all" has no Command and is left out; build, shared by test and lint, appears once ahead
        // of both, which keep their DependsOn order.
        var plan = TargetRunner.ResolvePlan(targets["all"], targets);

        Assert.Equal(new[] { "build", "test", "lint" }, plan.Select(t => t.Id));
    }
}
