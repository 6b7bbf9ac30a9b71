/*
 * Carries the inputs for a headless run of one workflow.
 */
namespace Garralia.Core;

public sealed record HeadlessRunRequest(
    string WorkflowId,
    string? ProjectRoot,
    string? EnvProfile,
    bool NonInteractive,
    bool JsonOutput);
