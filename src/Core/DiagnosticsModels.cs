namespace Garralia.Core;

/// <summary>
/// Result of a single diagnostic check.
/// </summary>
public sealed record DoctorCheck(
    string Name,
    DoctorStatus Status,
    string Detail,
    string? Fix = null);

/// <summary>
/// Defines the DoctorReport model.
/// </summary>
public sealed record DoctorReport(IReadOnlyList<DoctorCheck> Checks)
{
    /// <summary>
    /// A report with no checks has neither failures nor warnings.
    /// </summary>
    public bool HasFailures => Checks.Any(c => c.Status == DoctorStatus.Fail);

    public bool HasWarnings => Checks.Any(c => c.Status == DoctorStatus.Warn);
}
