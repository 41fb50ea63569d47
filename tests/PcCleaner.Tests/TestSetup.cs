using System.Runtime.CompilerServices;

// Several tests point process-wide variables (TMPDIR, PATH) at their own folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcCleaner.Tests;

internal static class TestSetup
{
    /// <summary>
    /// On Linux .NET takes LocalApplicationData from XDG_DATA_HOME, so the program's data folder
    /// lands in a temporary folder instead of the home folder.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepDataOutOfHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    internal static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pccleaner-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static string WriteFile(string folder, string relative, int bytes, TimeSpan age = default)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }
}
