namespace Garralia.Core;

/// <summary>
/// Whether a tool is available, with its version text and how it was found or why not.
/// </summary>
public sealed record ProbeResult(
    string Tool,
    bool IsAvailable,
    string? Version,
    string? Details);
