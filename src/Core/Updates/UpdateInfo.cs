namespace PcCleaner.Core.Updates;

/// <summary>A newer version of PcCleaner, as the version file or GitHub Releases describes it.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";

    /// <summary>The https address of the setup file.</summary>
    public string DownloadUrl { get; init; } = "";

    /// <summary>The release notes, often Markdown.</summary>
    public string Notes { get; init; } = "";

    /// <summary>The release's web page, or "" when there is none.</summary>
    public string PageUrl { get; init; } = "";
}
