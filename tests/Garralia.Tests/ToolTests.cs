/*
 * Exercises install planning, tool probing, cancellation and consented auto-fixing against real
 * processes: shell stubs written into a temporary project and a scripts/diag.py helper run by
 * Python. Most helpers flood stderr with 300000 bytes before printing, so the tests also show
 * stdout is still read when stderr is never idle. Each call gets a 20-second token so a stalled
 * process ends as cancellation rather than hanging the run.
 */
using Garralia.Config;
using Garralia.Core;

namespace Garralia.Tests;

public class ToolTests
{
    /// <summary>Python that fills the stderr pipe before it prints anything to stdout.</summary>
    private const string NoisyStderr = "import sys, json\nsys.stderr.write('x' * 300000)\n";

    /// <summary>
    /// A new source per call, so each awaited operation gets its own full 20 seconds.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    private static DevToolConfig Tooling(params ToolInstallDefinition[] tools) => new() { Tooling = new ToolingConfig { Tools = [.. tools] } };

    [Fact]
    public async Task InstallPlan_PrefersConfigThenDiagPyThenTemplates()
    {
        using var project = new TempProject();
        // The script reads the tool name after --tool and offers commands only for "helped"; any
        // other name gets Supported false with no commands.
        project.Write("scripts/diag.py", NoisyStderr + """
            tool = sys.argv[sys.argv.index('--tool') + 1]
            if tool == 'helped':
                print(json.dumps({'Tool': tool, 'Supported': True, 'Summary': 'from diag', 'Commands': [{'Command': 'apt-get', 'Args': ['install', tool]}]}))
            else:
                print(json.dumps({'Tool': tool, 'Supported': False, 'Commands': []}))
            """);
        var installer = new PrereqInstallerService();
        var config = Tooling(new ToolInstallDefinition
        {
            Tool = "helped",
            PreferredInstallCommands = ["winget install \"My Pkg\"", "sh -c \"apt install helped\""],
        });

        // The three calls separate the plan sources: a config entry, no config so diag.py answers,
        // and a tool diag.py cannot handle.
        var configured = await installer.GetInstallPlanAsync("helped", project.Root, config, Timeout());
        var fromDiag = await installer.GetInstallPlanAsync("helped", project.Root, null, Timeout());
        var fallback = await installer.GetInstallPlanAsync("unknown-tool", project.Root, null, Timeout());

        // The quoted "My Pkg" stays one argument, and winget gets flags appended so it runs
        // without prompts.
        Assert.Equal(new[] { "install", "My Pkg", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity", "--source", "winget" }, configured.Commands[0].Args);
        // Args[1] is the script after -c; apt gets a noninteractive frontend and -y added.
        Assert.Equal("DEBIAN_FRONTEND=noninteractive apt install -y helped", configured.Commands[1].Args[1]);
        Assert.StartsWith("from diag", fromDiag.Summary);
        Assert.Equal(new[] { "install", "helped", "-y" }, fromDiag.Commands.Single().Args);
        // With no config and no diag.py commands, the plan falls back to a template run through
        // sh.
        Assert.StartsWith("diag.py returned no usable commands", fallback.Summary);
        Assert.Equal("sh", fallback.Commands.Single().Command);
    }

    [Fact]
    public async Task Probe_FindsConfiguredExecutableAndFallsBackToDiagPy()
    {
        using var project = new TempProject();
        // The stub fills stderr before echoing its version, so Version can only be read if stderr
        // is drained alongside stdout.
        var executable = project.Write("bin/mytool", "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' x >&2\necho mytool 2.5\n", executable: true);
        project.Write("scripts/diag.py", NoisyStderr + """
            print(json.dumps({'Tool': 'ghost', 'Available': True, 'Version': '0.1', 'Details': 'found by diag'}))
            """);
        var probe = new ToolProbeService();

        var present = await probe.ProbeAsync("mytool", project.Root, Tooling(new ToolInstallDefinition { Tool = "mytool", Executables = [executable] }), cancellationToken: Timeout());
        var missing = await probe.ProbeAsync("ghost", project.Root, cancellationToken: Timeout());

        Assert.True(present.IsAvailable, present.Details);
        Assert.Equal("mytool 2.5", present.Version);
        Assert.Equal($"config: {executable}", present.Details);
        Assert.Equal(("ghost", true, "found by diag"), (missing.Tool, missing.IsAvailable, missing.Details));
    }

    [Fact]
    public async Task Probe_PassesOnCancellation()
    {
        using var project = new TempProject();
        var slow = project.Write("bin/slow", "#!/bin/sh\nsleep 5\n", executable: true);
        project.Write("scripts/diag.py", "import time\ntime.sleep(5)\n");
        // Both stubs sleep 5 seconds and the token fires after 300 ms, so each probe must abort
        // with an exception instead of waiting.
        CancellationToken Soon() => new CancellationTokenSource(TimeSpan.FromMilliseconds(300)).Token;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ToolProbeService().ProbeAsync(
            "slow", project.Root, Tooling(new ToolInstallDefinition { Tool = "slow", Executables = [slow] }), cancellationToken: Soon()));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ToolProbeService().ProbeAsync("ghost", project.Root, cancellationToken: Soon()));
    }

    [Fact]
    public async Task ToolchainManager_InstallsConsentedToolAndReportsDeclinedOne()
    {
        using var project = new TempProject();
        // The install command writes bin/wanted relative to its working directory, so it lands
        // here only when run from the project root.
        var tool = Path.Combine(project.Root, "bin", "wanted");
        var config = Tooling(
            new ToolInstallDefinition
            {
                Tool = "wanted",
                Executables = [tool],
                PreferredInstallCommands = ["sh -c \"mkdir -p bin && printf '#!/bin/sh\\necho 1\\n' > bin/wanted && chmod +x bin/wanted\""],
            },
            new ToolInstallDefinition { Tool = "refused", PreferredInstallCommands = ["sh -c \"exit 1\""] });
        var asked = new List<string>();

        var results = await new ToolchainManagerService().AutoFixMissingToolsAsync(
            config,
            project.Root,
            (name, _) => { asked.Add(name); return Task.FromResult(name == "wanted"); },
            (_, _) => { });

        // The test expects refused to be asked first, opposite to the config order, and the
        // results follow the same order.
        Assert.Equal(new[] { "refused", "wanted" }, asked);
        Assert.Equal(("refused", false, "Install declined."), (results[0].Tool, results[0].Success, results[0].Message));
        Assert.Equal(("wanted", true, "Installed and verified."), (results[1].Tool, results[1].Success, results[1].Message));
    }
}
