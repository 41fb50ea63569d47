using PcCleaner.Core.Programs;

namespace PcCleaner.Tests;

/// <summary>Runs against stubs/winget, put first on PATH, with a package list written here.</summary>
public sealed class WingetTests : IDisposable
{
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public WingetTests()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "winget"))) folder = folder.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder.FullName, "stubs") + Path.PathSeparator + _path);

        var packages = Path.Combine(TestSetup.NewFolder(), "packages.tsv");
        File.WriteAllLines(packages,
        [
            "Mozilla Firefox (x64 sv-SE)\tMozilla.Firefox\t120.0\t121.0.1",
            "Git\tGit.Git\t2.43.0\t2.43.0",
            "Språkövning för ölkännare\tExample.Ol\t1.0\t1.2",
        ]);
        Environment.SetEnvironmentVariable("WINGET_STUB_PACKAGES", packages);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    [Fact]
    public async Task Upgrades_are_listed_and_installed()
    {
        Assert.Equal(
        [
            new PackageUpdate("Mozilla Firefox (x64 sv-SE)", "Mozilla.Firefox", "120.0", "121.0.1"),
            new PackageUpdate("Språkövning för ölkännare", "Example.Ol", "1.0", "1.2"),
        ], await Winget.GetUpdatesAsync(CancellationToken.None));

        var firefox = new PackageUpdate("Mozilla Firefox (x64 sv-SE)", "Mozilla.Firefox", "120.0", "121.0.1");
        Assert.Equal(new UpgradeResult(true, "Uppdaterad till 121.0.1"),
            await Winget.UpgradeAsync(firefox, CancellationToken.None));

        Assert.Equal(["Example.Ol"], (await Winget.GetUpdatesAsync(CancellationToken.None)).Select(p => p.Id));
    }

    [Fact]
    public async Task An_unknown_package_fails()
    {
        var result = await Winget.UpgradeAsync(new PackageUpdate("Okänd", "No.Such", "1", "2"), CancellationToken.None);

        Assert.False(result.Success);
        Assert.StartsWith("Misslyckades", result.Message);
    }
}
