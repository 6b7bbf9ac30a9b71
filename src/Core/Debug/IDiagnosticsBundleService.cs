namespace Garralia.Core.Debug;

/// <summary>
/// Writes a diagnostics bundle for a failed run.
/// </summary>
public interface IDiagnosticsBundleService
{
    Task<DiagnosticsBundleResult> WriteBundleAsync(DiagnosticsBundleRequest request, CancellationToken cancellationToken = default);
}
