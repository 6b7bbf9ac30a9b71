/*
 * Reads per-run JSON Lines event logs from a project's .garralia/events folder and turns them into
 * RunEvent lists and short run summaries. ListEventFiles finds the log files, newest first.
 * ReadEvents parses one file line by line through TryParseLine. ListRunHistory combines the two,
 * taking a run's identity from the first valid event in each file and its outcome from the last.
 * No state is kept between calls, so each call reads the disk again.
 */
using System.Text.Json;

namespace Garralia.Core;

/// <summary>Discovered `.garralia/events/*.jsonl` log file under a project.</summary>
public sealed record RunEventLogFile(
    string Path,
    string Name,
    DateTimeOffset LastWriteTime,
    long SizeBytes);

/// <summary>Single run summary for the history view.</summary>
public sealed record RunHistoryItem(
    string FilePath,
    DateTimeOffset LastWriteTime,
    string Category,
    string? RunId,
    string? ProjectRoot,
    string? EnvProfile,
    string? TargetId,
    bool? Success,
    int? ExitCode,
    string? Message);

public sealed class RunEventLogReader
{
    public IReadOnlyList<RunEventLogFile> ListEventFiles(string projectRoot)
    {
        var eventsDir = Path.Combine(projectRoot, ".garralia", "events");
        if (!Directory.Exists(eventsDir))
            return Array.Empty<RunEventLogFile>();

        // Only the top level of the folder is searched. Sorting by LastWriteTime, newest first, is
        // what lets the maxItems limit in ListRunHistory keep the most recent runs.
        return Directory.EnumerateFiles(eventsDir, "*.jsonl", SearchOption.TopDirectoryOnly)
            .Select(path =>
            {
                var info = new FileInfo(path);
                return new RunEventLogFile(
                    Path: path,
                    Name: info.Name,
                    LastWriteTime: info.LastWriteTime,
                    SizeBytes: info.Length);
            })
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();
    }

    public IReadOnlyList<RunEvent> ReadEvents(string filePath)
    {
        var events = new List<RunEvent>();
        // A missing file gives an empty list, and ListRunHistory skips files with no events.
        if (!File.Exists(filePath))
            return events;

        foreach (var line in File.ReadLines(filePath))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // Lines that fail to parse are dropped without notice, so a partly corrupt log still
            // yields its valid events. evt is non-null whenever TryParseLine returns true.
            if (TryParseLine(line, out var evt))
                events.Add(evt!);
        }
        return events;
    }

    public IReadOnlyList<RunHistoryItem> ListRunHistory(
        string projectRoot,
        int maxItems = 50)
    {
        // maxItems limits history items; files with no parseable events are skipped and do not
        // count.
        var files = ListEventFiles(projectRoot);

        var items = new List<RunHistoryItem>();
        foreach (var file in files)
        {
            // The limit is checked before each file is read, so at most maxItems summaries come
            // back. If maxItems is 0 or less, the result is empty and no file is read.
            if (items.Count >= maxItems)
                break;
            var lines = ReadEvents(file.Path);
            if (lines.Count == 0)
                continue;

            // If the file's final line failed to parse, last is the latest valid event instead,
            // and its Success, ExitCode and Message describe that event.
            var first = lines[0];
            var last = lines[^1];
            var category = first.Category;
            string? targetId = null;
            // The category comes from the first event and is compared ignoring case. Workflow runs
            // take the WorkflowId of the first WorkflowStarted event, and debug runs take the
            // quoted name from the DebugStarted message. Any other category, or a missing start
            // event, leaves TargetId null.
            if (string.Equals(category, "workflow", StringComparison.OrdinalIgnoreCase))
                targetId = lines.FirstOrDefault(e => e.Type == RunEventType.WorkflowStarted)?.WorkflowId;
            else if (string.Equals(category, "debug", StringComparison.OrdinalIgnoreCase))
                targetId = ParseDebugProfileId(lines.FirstOrDefault(e => e.Type == RunEventType.DebugStarted)?.Message);

            items.Add(new RunHistoryItem(
                FilePath: file.Path,
                LastWriteTime: file.LastWriteTime,
                Category: category,
                RunId: first.EventRunId,
                ProjectRoot: first.EventProjectRoot,
                EnvProfile: first.EventEnvProfile,
                TargetId: targetId,
                Success: last.Success,
                ExitCode: last.ExitCode,
                Message: last.Message));
        }

        return items;
    }

    internal static bool TryParseLine(string jsonLine, out RunEvent? evt)
    {
        evt = null;
        try
        {
            // Malformed JSON, a root that is not an object, or a wrongly typed value throws. The
            // catch below turns that into a failed line rather than a failed read.
            using var doc = JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;

            var category = root.TryGetProperty("category", out var cat) ? cat.GetString() : null;
            var typeStr = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            // "type" wins, and "event_type" is used only when "type" is absent, null or
            // whitespace.
            if (string.IsNullOrWhiteSpace(typeStr) && root.TryGetProperty("event_type", out var et))
                typeStr = et.GetString();
            var message = root.TryGetProperty("message", out var msg) ? msg.GetString() : null;

            var workflowId = root.TryGetProperty("workflowId", out var wf) ? wf.GetString() : null;
            var stepId = root.TryGetProperty("stepId", out var step) ? step.GetString() : null;
            var tool = root.TryGetProperty("tool", out var tl) ? tl.GetString() : null;
            // An explicit JSON null gives null here. Any other non-boolean value throws, so the
            // whole line is rejected.
            bool? success = root.TryGetProperty("success", out var s) && s.ValueKind != JsonValueKind.Null
                ? s.GetBoolean()
                : null;
            // GetInt32 throws for fractional or out-of-range numbers, which rejects the line.
            int? exitCode = root.TryGetProperty("exitCode", out var ec) && ec.ValueKind != JsonValueKind.Null
                ? ec.GetInt32()
                : null;

            var eventRunId = root.TryGetProperty("run_id", out var eri) ? eri.GetString() : null;
            var eventProjectRoot = root.TryGetProperty("project_root", out var erp) ? erp.GetString() : null;
            var eventEnvProfile = root.TryGetProperty("env_profile", out var erep) ? erep.GetString() : null;
            var eventVersion = root.TryGetProperty("run_event_version", out var rev) ? rev.GetString() : null;
            DateTimeOffset? occurredAt = null;
            if (root.TryGetProperty("occurredAt", out var oa) &&
                oa.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(oa.GetString(), out var parsed))
            {
                occurredAt = parsed;
            }
            // timestamp_utc is a fallback, used only when occurredAt is absent, not a string, or
            // not parseable.
            if (!occurredAt.HasValue &&
                root.TryGetProperty("timestamp_utc", out var tUtc) &&
                tUtc.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(tUtc.GetString(), out var parsedUtc))
            {
                occurredAt = parsedUtc;
            }

            // Category, type and message are required. The type must name a RunEventType member,
            // ignoring case; for example "workflowstarted" matches WorkflowStarted. Optional
            // fields are read first, so a badly typed optional field rejects the line even when
            // the required ones are fine.
            if (string.IsNullOrWhiteSpace(category) ||
                string.IsNullOrWhiteSpace(typeStr) ||
                string.IsNullOrWhiteSpace(message) ||
                !Enum.TryParse<RunEventType>(typeStr, ignoreCase: true, out var evtType))
            {
                return false;
            }

            evt = new RunEvent(
                Category: category,
                Type: evtType,
                Message: message,
                WorkflowId: workflowId,
                StepId: stepId,
                Tool: tool,
                Success: success,
                ExitCode: exitCode,
                Timestamp: occurredAt,
                RunId: eventRunId,
                ProjectRoot: eventProjectRoot,
                EnvProfile: eventEnvProfile,
                RunEventVersion: eventVersion);
            return true;
        }
        catch
        {
            // Every exception from parsing becomes a plain false, with no detail kept.
            return false;
        }
    }

    /// <summary>
    /// Returns the text between the first two single quotes. For example, "start 'api-local' now"
    /// gives "api-local". A missing closing quote or an empty pair '' gives null.
    /// </summary>
    private static string? ParseDebugProfileId(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var first = message.IndexOf('\'', StringComparison.Ordinal);
        if (first < 0)
            return null;
        var second = message.IndexOf('\'', first + 1);
        if (second <= first + 1)
            return null;

        return message[(first + 1)..second];
    }
}
