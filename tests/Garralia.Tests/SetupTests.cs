/*
 * Checks that env profiles merge inherited values with child overrides, and that the setup wizard
 * fills in recommended defaults without overwriting explicit choices.
 */
using Garralia.Config;
using Garralia.Core;

namespace Garralia.Tests;

public class SetupTests
{
    [Fact]
    public void EnvProfile_ChildOverridesInheritedParents()
    {
        var config = new DevToolConfig
        {
            EnvProfiles = new EnvProfilesConfig
            {
                Active = "dev",
                Profiles =
                [
                    new() { Id = "base", Values = { ["A"] = "base", ["B"] = "base" } },
                    new() { Id = "dev", Inherits = ["base"], Values = { ["B"] = "dev" } },
                    new() { Id = "ci", Inherits = ["dev", "missing"], Values = { ["C"] = "ci" } },
                ],
            },
        };

        // A null profile falls back to Active "dev": base supplies A and B, then dev's own B
        // replaces the inherited one.
        Assert.Equal(new Dictionary<string, string> { ["A"] = "base", ["B"] = "dev" }, EnvProfileService.ResolveEffectiveEnv(config, null));
        // "CI" matches profile ci despite the case; the chain ci, dev, base adds C, and the
        // unknown parent "missing" is passed over instead of failing the lookup.
        Assert.Equal(new Dictionary<string, string> { ["A"] = "base", ["B"] = "dev", ["C"] = "ci" }, EnvProfileService.ResolveEffectiveEnv(config, "CI"));
    }

    [Fact]
    public void Wizard_AddsDefaultsAndKeepsUserSettings()
    {
        var config = new DevToolConfig
        {
            Tooling = new ToolingConfig { DefaultInstallPolicy = InstallPolicy.Never },
            Workflows = [new() { Id = "build", Steps = [new() { Id = "s", Command = "npm" }] }],
            Debug = new DebugConfig { Diagnostics = new DebugDiagnosticsOptions { SensitiveKeyPatterns = [], BundleOnFailure = false } },
        };

        // The workflow's npm step is what leads the wizard to add a tooling entry for npm.
        var result = new SetupWizardConfigService().ApplyRecommendedDefaults(config);

        Assert.Contains("Added default env profiles: dev, ci, release.", result.Changes);
        Assert.Contains("Added tooling entry for 'npm'.", result.Changes);
        Assert.Equal(InstallPolicy.Never, result.Config.Tooling!.DefaultInstallPolicy);
        Assert.Contains("GARRALIA_ENV_PROFILE", result.Config.Env.Select(e => e.Key));
        // An empty SensitiveKeyPatterns list counts as unset and is replaced with defaults, while
        // BundleOnFailure set to false is kept.
        Assert.Equal(new[] { "TOKEN", "SECRET", "PASSWORD", "KEY" }, result.Config.Debug!.Diagnostics.SensitiveKeyPatterns);
        Assert.False(result.Config.Debug.Diagnostics.BundleOnFailure);
    }
}
