/*
 * Writes three JSONL event logs with staged modification times and checks that RunEventLogReader
 * returns at most maxItems runs, newest log first, built only from lines it can parse and
 * recognise.
 */
using Garralia.Core;

namespace Garralia.Tests;

public class RunEventTests
{
    [Fact]
    public void ListRunHistory_ReadsWorkflowAndDebugRunsSkippingBadLinesAndEmptyFiles()
    {
        using var project = new TempProject();
        // Mixes a non-JSON line and an unknown event type with a completion keyed event_type
        // rather than type; the expected success flag shows both key spellings are read.
        var older = project.Write(".garralia/events/a.jsonl", """
            {"category":"workflow","type":"WorkflowStarted","message":"Workflow 'build' started.","workflowId":"build","run_id":"r1","env_profile":"dev"}
            not json
            {"category":"workflow","type":"NoSuchType","message":"x"}
            {"category":"workflow","event_type":"WorkflowCompleted","message":"done","success":true,"exitCode":0}
            """);
        var newer = project.Write(".garralia/events/b.jsonl", """
            {"category":"debug","type":"DebugStarted","message":"Debug profile 'app' started."}
            {"category":"debug","type":"DebugCompleted","message":"Debug run failed.","success":false,"exitCode":3}
            """);
        // Holds nothing parseable, so although it is the newest log it must add no entry.
        var newest = project.Write(".garralia/events/c.jsonl", "garbage\n");
        File.SetLastWriteTime(older, DateTime.Now.AddMinutes(-3));
        File.SetLastWriteTime(newer, DateTime.Now.AddMinutes(-2));
        File.SetLastWriteTime(newest, DateTime.Now.AddMinutes(-1));

        // With c.jsonl yielding no run, b and then a fill both slots of maxItems 2.
        var history = new RunEventLogReader().ListRunHistory(project.Root, maxItems: 2);

        Assert.Equal(2, history.Count);
        Assert.Equal(("debug", "app", false, 3), (history[0].Category, history[0].TargetId, history[0].Success, history[0].ExitCode));
        Assert.Equal(("workflow", "build", "r1", "dev", true), (history[1].Category, history[1].TargetId, history[1].RunId, history[1].EnvProfile, history[1].Success));
    }
}
