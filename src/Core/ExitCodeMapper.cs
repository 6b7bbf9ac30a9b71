/*
 * Maps a workflow outcome to a process exit code: 0 on success, 10 to 14 for known stop reasons,
 * and 1 when the reason is null or unmapped.
 */
namespace Garralia.Core;

public static class ExitCodeMapper
{
    public static int FromResult(bool success, ExecutionStopReason? stopReason)
    {
        if (success)
        {
            return 0;
        }

        if (stopReason is null)
        {
            return 1;
        }

        return stopReason switch
        {
            ExecutionStopReason.MissingPrereq => 10,
            ExecutionStopReason.InstallFailed => 11,
            ExecutionStopReason.CommandFailed => 12,
            ExecutionStopReason.ValidationFailed => 13,
            ExecutionStopReason.UserDeclined => 14,
            _ => 1
        };
    }
}
