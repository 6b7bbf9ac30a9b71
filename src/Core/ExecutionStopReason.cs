namespace Garralia.Core;

/// <summary>
/// Why a workflow or debug run stopped before it succeeded.
/// </summary>
public enum ExecutionStopReason
{
    MissingPrereq,
    InstallFailed,
    CommandFailed,
    ValidationFailed,
    UserDeclined
}
