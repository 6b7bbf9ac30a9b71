using Garralia.Config;
using Garralia.Core;

namespace Garralia.Tests;

public class ConfigTests
{
    [Fact]
    public void FindAndLoad_WalksUpMergesDefaultsAndEnforcesStrictMode()
    {
        using var workspace = new TempProject();
        workspace.Write("garralia-workspace.json", "{}");
        // The defaults file has a trailing comma and a line comment, so the loader has to accept
        // both.
        workspace.Write("garralia-defaults.json", """{ "name": "Default", "version": "9.9.9", } // shared""");
        var project = Path.Combine(workspace.Root, "app");
        workspace.Write("app/devtool.json", """{ /* own */ "name": "App", "workflows": [ { "id": "build" }, ] }""");
        Directory.CreateDirectory(Path.Combine(project, "src", "deep"));

        // The search starts two levels below the project, so it has to walk up to find
        // app/devtool.json.
        var loaded = ConfigLoader.FindAndLoad(Path.Combine(project, "src", "deep"))!;

        Assert.Equal(project, loaded.ProjectRoot);
        Assert.Equal("App", loaded.Config.Name);
        // Version comes from the workspace defaults because the project file sets none.
        Assert.Equal("9.9.9", loaded.Config.Version);

        // A project file with only legacy targets is rejected in strict mode, yet a generated
        // workflows file is still written beside it.
        workspace.Write("app/devtool.json", """{ "targets": [ { "id": "old", "command": "make" } ] }""");
        Assert.Throws<InvalidOperationException>(() => ConfigLoader.FindAndLoad(project));
        Assert.True(File.Exists(Path.Combine(project, "devtool.generated.workflows.json")));

        // The legacy mode variable is process-wide, so it is cleared in finally to keep later
        // tests in strict mode.
        Environment.SetEnvironmentVariable("GARRALIA_LEGACY_MODE", "compat");
        try
        {
            Assert.Single(ConfigLoader.FindAndLoad(project)!.Config.Targets);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GARRALIA_LEGACY_MODE", null);
        }
    }

    [Fact]
    public void FindConfigPath_TakesSdtconfigFilesInNameOrderIgnoringCase()
    {
        using var project = new TempProject();
        // In ordinal order 'B' and 'D' sort before 'a', so 'a' wins only if the ordering ignores
        // case.
        foreach (var name in new[] { "sdtconfig-c.json", "sdtconfig-B.json", "sdtconfig-a.json", "sdtconfig-D.json" })
            project.Write(name, "{}");

        Assert.Equal("sdtconfig-a.json", Path.GetFileName(ConfigLoader.FindConfigPath(project.Root)));
    }

    [Fact]
    public void DoctorAutoFix_CreatesMissingDirsAndMigratesTargetsKeepingWorkflows()
    {
        using var project = new TempProject();
        var configPath = project.Write("devtool.json", """
            {
              "workflows": [ { "id": "build", "steps": [ { "id": "s", "command": "sh", "workingDir": "out/gen" } ] } ],
              "targets": [ { "id": "pack", "command": "mvn", "args": ["package"] } ]
            }
            """);
        var doctor = new ConfigDoctorAutoFixService();

        var missing = doctor.FindMissingWorkingDirectories(ConfigLoader.FindAndLoad(project.Root)!.Config, project.Root);
        // The step's relative workingDir is reported as a path resolved against the project root.
        Assert.Equal(new[] { Path.Combine(project.Root, "out", "gen") }, missing);
        Assert.Equal(1, doctor.CreateMissingWorkingDirectories(missing).CreatedDirectories);
        Assert.True(Directory.Exists(missing[0]));

        var migration = doctor.ApplyLegacyMigration(project.Root);

        Assert.True(migration.Success, migration.Message);
        Assert.True(File.Exists(migration.BackupPath));
        var migrated = ConfigLoader.FindAndLoad(project.Root)!.Config;
        Assert.Empty(migrated.Targets);
        // Migrated targets are appended after the existing workflows, and the mvn step gains a
        // maven requirement.
        Assert.Equal(new[] { "build", "pack" }, migrated.Workflows.Select(w => w.Id));
        var step = migrated.Workflows[1].Steps.Single();
        Assert.Equal(("mvn", "maven"), (step.Command, step.Requires.Single().Tool));
    }
}
