/*
 * Holds one run event as an immutable record. The raw context fields are hidden from JSON and
 * exposed again through snake_case getters. A default version string applies, and both local and
 * UTC timestamps are kept.
 */
using System.Text.Json.Serialization;

namespace Garralia.Core;

public sealed record RunEvent(
    string Category,
    RunEventType Type,
    string Message,
    string? WorkflowId = null,
    string? StepId = null,
    string? Tool = null,
    bool? Success = null,
    int? ExitCode = null,
    [property: JsonIgnore]
    DateTimeOffset? Timestamp = null,
    [property: JsonIgnore]
    string? RunId = null,
    [property: JsonIgnore]
    string? ProjectRoot = null,
    [property: JsonIgnore]
    string? EnvProfile = null,
    [property: JsonIgnore]
    string? RunEventVersion = null)
{
    /// <summary>
    /// When no Timestamp is given, this and TimestampUtc each read the clock on their own, so the
    /// two can differ slightly.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = Timestamp ?? DateTimeOffset.Now;

    [JsonPropertyName("run_event_version")]
    public string EventVersion => string.IsNullOrWhiteSpace(RunEventVersion) ? "1.0" : RunEventVersion;

    [JsonPropertyName("run_id")]
    public string? EventRunId => RunId;

    [JsonPropertyName("project_root")]
    public string? EventProjectRoot => ProjectRoot;

    [JsonPropertyName("env_profile")]
    public string? EventEnvProfile => EnvProfile;

    [JsonPropertyName("timestamp_utc")]
    public DateTimeOffset TimestampUtc { get; init; } = (Timestamp ?? DateTimeOffset.UtcNow).ToUniversalTime();

    [JsonPropertyName("event_type")]
    public string EventType => Type.ToString();

}
