using PcCleaner.Core.Cleaning;

namespace PcCleaner.Tests;

public sealed class CleanTargetsTests
{
    [Fact]
    public void Temporary_files_are_cleaned_when_older_than_a_day()
    {
        var temp = TestSetup.NewFolder();
        var old = TestSetup.WriteFile(temp, "old.tmp", 300, TimeSpan.FromDays(2));
        var recent = TestSetup.WriteFile(temp, "new.tmp", 500);
        var saved = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try
        {
            var target = CleanTargets.CreateDefault().First(t => t.Name == "Tillfälliga filer");

            Assert.True(target.IsAvailable);
            Assert.Equal(new ScanResult(300, 1), target.Scan(CancellationToken.None));
            Assert.Equal(new CleanResult(300, 1, 0), target.Clean(null, CancellationToken.None));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", saved);
        }
    }
}
