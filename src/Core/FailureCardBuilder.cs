/*
 * Builds a four-part failure summary for a named target, with a suggested fix command and a retry
 * command. An optional project root and env profile become quoted flags on the re-run commands.
 */
namespace Garralia.Core;

public sealed record FailureCard(string WhatFailed, string Why, string ExactFixCommand, string RetryInstruction);

public static class FailureCardBuilder
{
    public static FailureCard Build(
        ExecutionStopReason? stopReason,
        string message,
        string targetKind,
        string targetId,
        string? projectRoot = null,
        string? envProfile = null)
    {
        // Blank values add nothing; others are wrapped in double quotes, so a root such as C:\My
        // App stays one argument.
        var projectRootArg = string.IsNullOrWhiteSpace(projectRoot) ? string.Empty : $" --project-root \"{projectRoot}\"";
        var envProfileArg = string.IsNullOrWhiteSpace(envProfile) ? string.Empty : $" --env-profile \"{envProfile}\"";

        // Missing prerequisites, failed installs and declined prompts point back to init; any
        // other reason, null included, suggests re-running the target with JSON output.
        var fix = stopReason switch
        {
            ExecutionStopReason.MissingPrereq => "garralia --init",
            ExecutionStopReason.InstallFailed => "garralia --init",
            ExecutionStopReason.UserDeclined => "garralia --init",
            ExecutionStopReason.CommandFailed => $"garralia {targetKind} {targetId} --json{projectRootArg}{envProfileArg}",
            _ => $"garralia {targetKind} {targetId} --json{projectRootArg}{envProfileArg}"
        };

        return new FailureCard(
            WhatFailed: $"{targetKind} '{targetId}' failed",
            Why: message,
            ExactFixCommand: fix,
            RetryInstruction: $"Re-run: garralia {targetKind} {targetId} --json{projectRootArg}{envProfileArg}");
    }
}
