/*
 * Carries the inputs for a headless debug run of one profile.
 */
namespace Garralia.Core;

public sealed record HeadlessDebugRequest(
    string ProfileId,
    string? ProjectRoot,
    string? EnvProfile,
    bool NonInteractive,
    bool JsonOutput);
