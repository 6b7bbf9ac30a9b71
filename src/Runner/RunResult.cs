namespace Garralia.Runner;

/// <summary>
/// Exit code and duration of one process run; only exit code 0 is a success.
/// </summary>
public sealed record RunResult(int ExitCode, TimeSpan Duration)
{
    public bool Success => ExitCode == 0;
}
