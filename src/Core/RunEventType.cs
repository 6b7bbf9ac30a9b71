namespace Garralia.Core;

/// <summary>
/// Kind of a recorded run event.
/// </summary>
public enum RunEventType
{
    WorkflowStarted,
    WorkflowPlanned,
    WorkflowStepStarted,
    WorkflowStepCompleted,
    WorkflowCompleted,
    ProbeChecked,
    ProbeFailed,
    InstallPlanPrepared,
    InstallDeclined,
    InstallCommandStarted,
    InstallCommandCompleted,
    DebugStarted,
    DebugCommandStarted,
    DebugCommandCompleted,
    DebugCompleted
}
