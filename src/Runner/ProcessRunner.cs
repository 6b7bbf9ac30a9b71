using System.Diagnostics;

namespace Garralia.Runner;

public static class ProcessRunner
{
    /// <summary>
    /// Runs a command with its argument list in a folder and passes every stdout and stderr line to
    /// onOutput as it comes. An override with a null value removes that variable. Cancellation kills
    /// the process tree. A command that cannot be started gives exit code -1 and its reason as an
    /// error line.
    /// </summary>
    public static async Task<RunResult> RunAsync(
        string command,
        IEnumerable<string> args,
        string workingDir,
        Action<string, bool> onOutput,
        IReadOnlyDictionary<string, string?>? envOverrides = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var startInfo = new ProcessStartInfo
        {
            FileName = command,
            WorkingDirectory = workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        foreach (var kv in envOverrides ?? new Dictionary<string, string?>())
        {
            if (kv.Value is null)
                startInfo.Environment.Remove(kv.Key);
            else
                startInfo.Environment[kv.Key] = kv.Value;
        }

        // Both streams call back from their own reader, so the callback is serialized.
        var gate = new object();
        void Emit(string line, bool isError)
        {
            lock (gate)
            {
                onOutput(line, isError);
            }
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            Emit(ex.Message, true);
            return new RunResult(-1, stopwatch.Elapsed);
        }

        using var registration = KillOnCancel(process, cancellationToken);
        await Task.WhenAll(
            PumpAsync(process.StandardOutput, false, Emit),
            PumpAsync(process.StandardError, true, Emit)).ConfigureAwait(false);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        return new RunResult(process.ExitCode, stopwatch.Elapsed);
    }

    /// <summary>
    /// Kills the started process and its children when the token is cancelled, until the
    /// registration is disposed.
    /// </summary>
    public static CancellationTokenRegistration KillOnCancel(Process process, CancellationToken cancellationToken) =>
        cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        });

    private static async Task PumpAsync(StreamReader reader, bool isError, Action<string, bool> emit)
    {
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            emit(line, isError);
        }
    }
}
