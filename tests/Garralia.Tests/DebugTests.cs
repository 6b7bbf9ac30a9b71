using System.IO.Compression;
using Garralia.Config;
using Garralia.Core;
using Garralia.Core.Debug;
using Garralia.Runner;

namespace Garralia.Tests;

public class DebugTests
{
    /// <summary>
    /// Runs against an empty config with a prompt that always consents and a sink that drops output
    /// lines.
    /// </summary>
    private static Task<DebugRunResult> RunAsync(DebugProfileDefinition profile, string root, IReadOnlyDictionary<string, string?>? env = null) =>
        new DebugProfileRunner(new ToolProbeService(), new PrereqInstallerService())
            .RunAsync(profile, new DevToolConfig(), root, false, (_, _) => Task.FromResult(true), (_, _) => { }, envOverrides: env);

    [Fact]
    public async Task Profile_RunsWithCallerAndProfileEnv()
    {
        using var project = new TempProject();
        var profile = new DebugProfileDefinition
        {
            Id = "app",
            Type = "python",
            Command = "python3",
            Args = ["-c", "import os; print(os.environ['MODE'], os.environ['SHARED'])"],
            Env = { ["MODE"] = "profile" },
        };

        // The caller supplies SHARED, but the profile's own MODE has to win over the caller's
        // value.
        var result = await RunAsync(profile, project.Root, new Dictionary<string, string?> { ["MODE"] = "caller", ["SHARED"] = "caller" });

        Assert.True(result.Success, result.Message);
        // Captured output lines carry an OUT prefix.
        Assert.Equal("OUT: profile caller", result.OutputLines.Single());
    }

    [Fact]
    public async Task Profile_StopsOnMissingToolWithNeverPolicy()
    {
        using var project = new TempProject();
        var profile = new DebugProfileDefinition
        {
            Id = "app",
            Command = "sh",
            Requires = [new ToolRequirement { Tool = "no-such-tool-x", InstallPolicy = InstallPolicy.Never }],
        };

        // Under the Never policy a missing tool stops the run before any process starts, so there
        // is no run result.
        var result = await RunAsync(profile, project.Root);

        Assert.Equal(ExecutionStopReason.MissingPrereq, result.StopReason);
        Assert.Null(result.RunResult);
    }

    [Fact]
    public async Task Bundle_MasksSensitiveValuesAndZipsUnderGarraliaByDefault()
    {
        using var project = new TempProject();
        Environment.SetEnvironmentVariable("GARRALIA_TEST_API_TOKEN", "s3cret");
        Environment.SetEnvironmentVariable("GARRALIA_TEST_PLAIN", "visible");
        // Only keys listed in CaptureEnvKeys go into env.json, and only the first name matches a
        // sensitive pattern.
        var options = new DebugDiagnosticsOptions { CaptureEnvKeys = ["GARRALIA_TEST_API_TOKEN", "GARRALIA_TEST_PLAIN"] };
        var request = new DiagnosticsBundleRequest(
            "workflow", project.Root, "failed", ["OUT: login password=hunter2 ok"], [], [], options, new DevToolConfig(), ExecutionStopReason.CommandFailed);
        var service = new DiagnosticsBundleService();

        var first = await service.WriteBundleAsync(request);
        // Writing the same request twice has to give two distinct zip paths, so the second bundle
        // does not overwrite the first.
        var second = await service.WriteBundleAsync(request);

        Assert.True(first.Success, first.Message);
        Assert.StartsWith(Path.Combine(project.Root, ".garralia", "diagnostics", "workflow-"), first.ZipPath);
        Assert.NotEqual(first.ZipPath, second.ZipPath);
        using var zip = ZipFile.OpenRead(first.ZipPath!);
        var env = new StreamReader(zip.GetEntry("env.json")!.Open()).ReadToEnd();
        var output = new StreamReader(zip.GetEntry("output.log")!.Open()).ReadToEnd();
        Assert.Contains("***REDACTED***", env);
        Assert.DoesNotContain("s3cret", env);
        Assert.Contains("visible", env);
        // Masking also applies inside free-form output: the value after 'password=' is replaced
        // and the rest of the line is kept.
        Assert.Equal("OUT: login password= ***REDACTED*** ok", output.Trim());
    }
}
