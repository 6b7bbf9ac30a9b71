namespace Garralia.Core;

/// <summary>
/// Outcome of a single doctor check.
/// </summary>
public enum DoctorStatus
{
    Pass,
    Warn,
    Fail
}
