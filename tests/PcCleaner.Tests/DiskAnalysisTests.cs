using PcCleaner.Core.DiskAnalysis;

namespace PcCleaner.Tests;

public sealed class DiskAnalysisTests
{
    private sealed class Reports : IProgress<DiskScanProgress>
    {
        public List<DiskScanProgress> Seen { get; } = [];
        public void Report(DiskScanProgress value) => Seen.Add(value);
    }

    [Fact]
    public void Scan_adds_up_every_level_and_subtract_lowers_the_folders_above()
    {
        var root = TestSetup.NewFolder();
        TestSetup.WriteFile(root, "a.bin", 100);
        TestSetup.WriteFile(root, Path.Combine("x", "b.bin"), 300);
        var deepFile = TestSetup.WriteFile(root, Path.Combine("x", "y", "c.bin"), 50);
        TestSetup.WriteFile(root, Path.Combine("z", "d.bin"), 200);
        var reports = new Reports();

        var result = DiskScanner.Scan(root, reports, CancellationToken.None);

        Assert.Equal((650L, 4), (result.Root.Size, result.Root.Files));
        var x = result.Root.Children.Single(c => c.Name == "x");
        Assert.Equal((350L, 2), (x.Size, x.Files));
        var z = result.Root.Children.Single(c => c.Name == "z");
        Assert.Equal((200L, 1), (z.Size, z.Files));
        Assert.Equal([300L, 200, 100, 50], result.LargestFiles.Select(f => f.Bytes));
        Assert.Equal(0, result.InaccessibleFolders);
        Assert.Equal((4, 4, 650L), (reports.Seen[^1].Folders, reports.Seen[^1].Files, reports.Seen[^1].Bytes));

        var y = result.Root.Find(Path.GetDirectoryName(deepFile)!.ToUpperInvariant());
        Assert.NotNull(y);
        Assert.Same(x, y.Parent);
        y.Subtract(50, 1);
        Assert.Equal((0L, 0), (y.Size, y.Files));
        Assert.Equal((300L, 1), (x.Size, x.Files));
        Assert.Equal((600L, 3), (result.Root.Size, result.Root.Files));
    }

    [Fact]
    public void A_cancelled_scan_throws()
    {
        var root = TestSetup.NewFolder();
        Assert.Throws<OperationCanceledException>(() =>
            DiskScanner.Scan(root, new Reports(), new CancellationToken(true)));
    }

    [Fact]
    public void Protected_paths_refuse_the_root_and_the_profile()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        Assert.NotNull(ProtectedPaths.WhyProtected(Path.GetPathRoot(profile)!));
        Assert.NotNull(ProtectedPaths.WhyProtected(profile));
        Assert.Null(ProtectedPaths.WhyProtected(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Projekt")));
    }

    [Fact]
    public void IsInAppData_tells_local_application_data_from_other_folders()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        Assert.True(ProtectedPaths.IsInAppData(Path.Combine(local, "Program", "Cache")));
        Assert.False(ProtectedPaths.IsInAppData(TestSetup.NewFolder()));
    }
}
