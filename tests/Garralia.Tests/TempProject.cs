[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garralia.Tests;

/// <summary>
/// A project folder in the temp directory, deleted at the end of the test.
/// </summary>
internal sealed class TempProject : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("garralia-").FullName;

    public string Write(string relativePath, string content, bool executable = false)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        if (executable)
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
