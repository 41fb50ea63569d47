using PcCleaner.Core.Storage;

namespace PcCleaner.Tests;

public sealed class CleanHistoryTests
{
    [Fact]
    public void Records_add_up_in_the_summary_and_clear()
    {
        CleanHistory.Clear();
        Assert.Equal("Ingen rensning har gjorts ännu.", CleanHistory.SummaryText);

        var last = new DateTime(2026, 3, 4, 5, 6, 0);
        CleanHistory.Add(new CleanRecord(last.AddDays(-1), 1024, 3));
        CleanHistory.Add(new CleanRecord(last, 1024, 2));

        Assert.Equal(2, CleanHistory.Records.Count);
        Assert.Equal(last, CleanHistory.Records[^1].Date);
        Assert.Contains("vid 2 rensningar · senast 2026-03-04 05:06", CleanHistory.SummaryText);
        Assert.Equal(2048, CleanHistory.TotalFreed);

        CleanHistory.Clear();
        Assert.Empty(CleanHistory.Records);
    }

    [Fact]
    public void Only_the_newest_500_records_are_kept()
    {
        CleanHistory.Clear();
        for (int i = 0; i < 501; i++)
            CleanHistory.Add(new CleanRecord(DateTime.Now, i, 1));

        var records = CleanHistory.Records;
        Assert.Equal(500, records.Count);
        Assert.Equal(1, records[0].BytesFreed);
        Assert.Equal(500, records[^1].BytesFreed);
        CleanHistory.Clear();
    }
}
