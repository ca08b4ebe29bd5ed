using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norbeLix.Tests;

/// <summary>
/// Temp folders and a fresh registry stand-in file for each test.
/// </summary>
public static class TestEnv
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "norbelix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void FreshRegistry() =>
        Environment.SetEnvironmentVariable("NORBELIX_REGISTRY", Path.Combine(TempDir(), "registry.json"));

    /// <summary>
    /// An executable script at the path.
    /// </summary>
    public static void WriteScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }
}
