namespace PcCleaner.Core;

/// <summary>Sizes in a readable form.</summary>
public static class ByteSize
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// The size in the largest 1024-based unit that keeps it at 1 or more, with at most one
    /// decimal in the current culture: 1610612736 gives "1,5 GB" under sv-SE.
    /// </summary>
    public static string Format(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value:0.#} {Units[unit]}";
    }
}
