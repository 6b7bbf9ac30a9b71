using System.Text.Json;
using Garralia.Cli;
using Garralia.Core;

namespace Garralia.Tests;

/// <summary>
/// Each test gets a fresh project holding the shared config, and the project is deleted on dispose.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private readonly TempProject _project = new();

    private const string Config = """
        {
          "workflows": [
            { "id": "build", "steps": [ { "id": "compile", "command": "sh", "args": ["-c", "echo compiling $TARGET"] } ] },
            { "id": "test", "dependsOn": ["build"], "steps": [ { "id": "unit", "command": "sh", "args": ["-c", "echo testing"] } ] },
            { "id": "broken", "steps": [ { "id": "fail", "label": "Fail", "command": "sh", "args": ["-c", "exit 2"] } ] },
            { "id": "needs", "steps": [ { "id": "x", "command": "sh", "requires": [ { "tool": "no-such-tool-x" } ] } ] }
          ],
          "envProfiles": { "active": "dev", "profiles": [ { "id": "dev", "values": { "TARGET": "debug" } } ] },
          "tooling": { "defaultInstallPolicy": "Never" },
          "debug": { "profiles": [ { "id": "app", "type": "python", "command": "python3", "args": ["-c", "import os; print('debugging', os.environ['TARGET'])"] } ] }
        }
        """;

    public ProgramTests() => _project.Write("devtool.json", Config);

    public void Dispose() => _project.Dispose();

    private async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        // The project root is appended after the test's own arguments, and stdin is empty so no
        // prompt can be answered.
        var code = await Program.RunAsync([.. args, "--project-root", _project.Root], stdout, stderr, new StringReader(""));
        return (code, stdout.ToString(), stderr.ToString());
    }

    [Fact]
    public async Task Workflow_RunsDependencyAndShowsInHistory()
    {
        // Workflow ids match regardless of case, so 'TEST' runs build first, with TARGET taken
        // from the active dev profile.
        var (code, stdout, _) = await RunAsync("workflow", "TEST");

        Assert.Equal(0, code);
        // StartsWith allows further output after the two step lines.
        Assert.StartsWith("compiling debug\ntesting\n", stdout.ReplaceLineEndings("\n"));
        var run = Assert.Single(new RunEventLogReader().ListRunHistory(_project.Root));
        Assert.Equal(("test", true, "dev", _project.Root), (run.TargetId, run.Success, run.EnvProfile, run.ProjectRoot));
    }

    [Fact]
    public async Task Workflow_FailingStepPrintsCardAndWritesBundle()
    {
        var (code, _, stderr) = await RunAsync("workflow", "broken");

        // Exit code 12 marks a failed command. The card names the step by its label and offers a
        // JSON re-run line.
        Assert.Equal(12, code);
        Assert.Contains("workflow 'broken' failed: Step 'Fail' failed with exit code 2.", stderr);
        Assert.Contains($"Re-run: garralia workflow broken --json --project-root \"{_project.Root}\"", stderr);
        // One failed run leaves exactly one bundle.
        Assert.Single(Directory.GetFiles(Path.Combine(_project.Root, ".garralia", "diagnostics"), "workflow-*.zip"));
    }

    [Fact]
    public async Task Json_PrintsOneObject()
    {
        var (code, stdout, _) = await RunAsync("workflow", "test", "--json");

        // Parsing fails if anything besides a single JSON object reaches stdout.
        using var json = JsonDocument.Parse(stdout);
        Assert.Equal(0, code);
        Assert.True(json.RootElement.GetProperty("success").GetBoolean());
        // Both the dependency's step and the workflow's own step are reported.
        Assert.Equal(2, json.RootElement.GetProperty("steps").GetArrayLength());
    }

    [Fact]
    public async Task Debug_RunsProfileAndCapturesOutput()
    {
        var (code, stdout, _) = await RunAsync("debug", "app");

        Assert.Equal(0, code);
        Assert.Contains("debugging debug", stdout);
    }

    [Fact]
    public async Task MissingToolNonInteractive_ExitsDeclined()
    {
        var (code, _, stderr) = await RunAsync("workflow", "needs", "--non-interactive");

        // Exit code 14 means a declined install: with the Never default and no prompt, the missing
        // tool is not installed.
        Assert.Equal(14, code);
        Assert.Contains("Fix: garralia --init", stderr);
    }

    [Fact]
    public async Task Init_WritesDefaultsAndSetupState()
    {
        var (code, stdout, _) = await RunAsync("--init", "--non-interactive");

        // Init exits with 10 here because one tool was declined, and it still writes the defaults
        // and setup state.
        Assert.Equal(10, code);
        Assert.Contains("no-such-tool-x: Install declined.", stdout);
        var written = File.ReadAllText(Path.Combine(_project.Root, "devtool.json"));
        Assert.Contains("GARRALIA_LOG_LEVEL", written);
        // The user's Never policy has to survive the rewrite.
        Assert.Contains("\"defaultInstallPolicy\": \"Never\"", written);
        Assert.True(File.Exists(Path.Combine(_project.Root, ".garralia", "setup-state.json")));
    }

    [Fact]
    public async Task UnknownWorkflow_ExitsValidationFailed()
    {
        var (code, _, stderr) = await RunAsync("workflow", "nope");

        // An unknown id exits with 13 and prints usage.
        Assert.Equal(13, code);
        Assert.Contains("Usage:", stderr);
    }
}
