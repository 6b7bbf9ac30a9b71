namespace Garralia.Core;

public static class PythonResolver
{
    /// <summary>
    /// "python" on Windows, "python3" elsewhere.
    /// </summary>
    public static string ResolveExecutable() => OperatingSystem.IsWindows() ? "python" : "python3";
}
