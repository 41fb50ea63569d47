using PcCleaner.Core.Cleaning;

namespace PcCleaner.Tests;

public sealed class FolderContentsTargetTests
{
    [Fact]
    public void Clean_deletes_what_scan_counted_and_keeps_the_root()
    {
        var root = TestSetup.NewFolder();
        TestSetup.WriteFile(root, "a.tmp", 100);
        TestSetup.WriteFile(root, Path.Combine("sub", "deep", "b.tmp"), 250);
        var target = new FolderContentsTarget("Test", "", () => [root]);

        Assert.Equal(new ScanResult(350, 2), target.Scan(CancellationToken.None));
        Assert.Equal(new CleanResult(350, 2, 0), target.Clean(null, CancellationToken.None));

        Assert.True(Directory.Exists(root));
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void Minimum_age_keeps_recent_files()
    {
        var root = TestSetup.NewFolder();
        var old = TestSetup.WriteFile(root, "old.tmp", 10, TimeSpan.FromDays(2));
        var recent = TestSetup.WriteFile(root, "new.tmp", 20);
        var target = new FolderContentsTarget("Test", "", () => [root], minAge: TimeSpan.FromDays(1));

        Assert.Equal(new ScanResult(10, 1), target.Scan(CancellationToken.None));
        target.Clean(null, CancellationToken.None);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public void An_unsafe_root_yields_nothing()
    {
        var target = new FolderContentsTarget("Test", "", () => [Path.GetPathRoot(Path.GetTempPath())!]);

        Assert.Empty(target.Locations);
        Assert.Equal(new ScanResult(0, 0), target.Scan(CancellationToken.None));
    }
}
