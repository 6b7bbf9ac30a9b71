/*
 * Writes a diagnostics bundle for one run. It creates a timestamped folder under the project root
 * holding the steps, the probe results, the captured environment, the redacted output and a
 * summary, then zips that folder beside it. Environment capture follows the options: the whole
 * process environment, a named allowlist, or nothing, with sensitive keys masked when redaction is
 * on. Output lines are masked by two regex passes. Any exception, including cancellation, is
 * caught and returned as a failed result carrying its message.
 */
using System.IO.Compression;
using System.Text.Json;
using Garralia.Config;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garralia.Core.Debug;

public sealed class DiagnosticsBundleService : IDiagnosticsBundleService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task<DiagnosticsBundleResult> WriteBundleAsync(DiagnosticsBundleRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Millisecond resolution, so two bundles of the same category within one second get
            // folders of their own.
            var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff");
            // An absolute OutputDir makes Path.Combine ignore ProjectRoot entirely; a null one means
            // .garralia/diagnostics under the project root.
            var root = Path.GetFullPath(Path.Combine(request.ProjectRoot, request.DiagnosticsOptions.OutputDir ?? Path.Combine(".garralia", "diagnostics")));
            var bundleDir = Path.Combine(root, $"{request.Category}-{stamp}");
            Directory.CreateDirectory(bundleDir);

            var stepsPath = Path.Combine(bundleDir, "steps.json");
            var toolsPath = Path.Combine(bundleDir, "tools.json");
            var envPath = Path.Combine(bundleDir, "env.json");
            var outputPath = Path.Combine(bundleDir, "output.log");
            var summaryPath = Path.Combine(bundleDir, "summary.json");

            await File.WriteAllTextAsync(stepsPath, JsonSerializer.Serialize(request.WorkflowSteps, JsonOptions), cancellationToken);
            await File.WriteAllTextAsync(toolsPath, JsonSerializer.Serialize(request.Probes, JsonOptions), cancellationToken);
            await File.WriteAllTextAsync(envPath, JsonSerializer.Serialize(CaptureEnvironment(request.DiagnosticsOptions), JsonOptions), cancellationToken);
            await File.WriteAllLinesAsync(outputPath, RedactOutputLines(request.OutputLines, request.DiagnosticsOptions), cancellationToken);

            // Default options write null members as JSON null, so a missing stop reason, profile
            // or run still appears as a key.
            var summary = new
            {
                category = request.Category,
                stopReason = request.StopReason?.ToString(),
                summary = request.SummaryMessage,
                generatedAt = DateTimeOffset.Now,
                configHash = HashConfig(request.Config),
                profileId = request.DebugProfile?.Id,
                runExitCode = request.DebugRun?.ExitCode,
                envCapture = BuildEnvCaptureSummary(request.DiagnosticsOptions)
            };

            await File.WriteAllTextAsync(summaryPath, JsonSerializer.Serialize(summary, JsonOptions), cancellationToken);

            // The zip sits next to the folder, not inside it, so it cannot include itself.
            // CreateFromDirectory throws if that zip already exists, which becomes a failed
            // result.
            var zipPath = bundleDir + ".zip";
            ZipFile.CreateFromDirectory(bundleDir, zipPath);
            return new DiagnosticsBundleResult(true, bundleDir, zipPath, Message: "Diagnostics bundle generated.");
        }
        catch (Exception ex)
        {
            // Files already written before the exception stay on disk, but the result reports no
            // directory and no zip.
            return new DiagnosticsBundleResult(false, string.Empty, ZipPath: null, Message: ex.Message);
        }
    }

    private static Dictionary<string, string> CaptureEnvironment(DebugDiagnosticsOptions options)
    {
        // IncludeAllEnv takes precedence over the allowlist, and BuildEnvCaptureSummary checks the
        // same branches in the same order.
        if (options.IncludeAllEnv)
        {
            var full = Environment.GetEnvironmentVariables()
                .Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => e.Key?.ToString() ?? "", e => e.Value?.ToString() ?? "", StringComparer.OrdinalIgnoreCase);

            return options.RedactSensitive ? RedactEnvironmentMap(full, options) : full;
        }

        if (options.CaptureEnvKeys.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in options.CaptureEnvKeys)
        {
            // A listed variable that is unset is recorded as an empty string, so every allowlisted
            // key appears in env.json.
            values[key] = Environment.GetEnvironmentVariable(key) ?? string.Empty;
        }

        return options.RedactSensitive ? RedactEnvironmentMap(values, options) : values;
    }

    private static string BuildEnvCaptureSummary(DebugDiagnosticsOptions options)
    {
        if (options.IncludeAllEnv)
        {
            return "full";
        }

        // For example, three allowlisted keys give "allowlist (3 keys)".
        return options.CaptureEnvKeys.Count == 0
            ? "allowlist-empty (intentional minimal capture)"
            : $"allowlist ({options.CaptureEnvKeys.Count} keys)";
    }

    private static string HashConfig(object config)
    {
        // The serializer uses the runtime type with default, non-indented options, and the result
        // is 64 uppercase hex characters.
        var raw = JsonSerializer.Serialize(config);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes);
    }

    private static Dictionary<string, string> RedactEnvironmentMap(Dictionary<string, string> input, DebugDiagnosticsOptions options)
    {
        // Values are masked on a copy, so the caller's dictionary keeps its original values.
        var redacted = new Dictionary<string, string>(input, StringComparer.OrdinalIgnoreCase);
        foreach (var key in input.Keys.ToList())
        {
            if (IsSensitiveKey(key, options))
            {
                redacted[key] = "***REDACTED***";
            }
        }

        return redacted;
    }

    private static IReadOnlyList<string> RedactOutputLines(IReadOnlyList<string> lines, DebugDiagnosticsOptions options)
    {
        if (!options.RedactSensitive)
        {
            return lines.ToList();
        }

        var redacted = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            var value = line;
            // Group 1 keeps the "Bearer " prefix, so "Authorization: Bearer abc.def" becomes
            // "Authorization: Bearer ***REDACTED***".
            value = Regex.Replace(value, @"(?i)\b(bearer\s+)[A-Za-z0-9._\-]+", "$1***REDACTED***");
            // The value runs up to the next whitespace or semicolon, so "password=abc;x" becomes
            // "password= ***REDACTED***;x".
            value = Regex.Replace(
                value,
                @"(?i)\b(token|secret|password|api[_-]?key|access[_-]?key|private[_-]?key)\s*[:=]\s*[^\s;]+",
                m =>
                {
                    // The pattern requires ':' or '=', and the keywords contain neither, so the
                    // first match is the separator and any spacing before it is kept.
                    var separatorIndex = m.Value.IndexOfAny(new[] { ':', '=' });
                    if (separatorIndex < 0)
                    {
                        return m.Value;
                    }

                    return m.Value[..(separatorIndex + 1)] + " ***REDACTED***";
                });
            redacted.Add(value);
        }

        return redacted;
    }

    private static bool IsSensitiveKey(string key, DebugDiagnosticsOptions options)
    {
        // The allowlist is an exact case-insensitive match and beats any pattern, while patterns
        // are case-insensitive substring matches.
        if (options.RedactionAllowKeys.Any(allowed => string.Equals(allowed, key, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        foreach (var pattern in options.SensitiveKeyPatterns)
        {
            // A blank pattern would be contained in every key and mask them all.
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            if (key.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
