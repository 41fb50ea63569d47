using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PcCleaner.Core;

/// <summary>
/// Facts about this build of PcCleaner, read from the assembly attributes that the project file
/// sets, and the folder where the program keeps its own data.
/// </summary>
public static class AppInfo
{
    private static readonly Assembly Assembly = typeof(AppInfo).Assembly;

    private static readonly Lazy<string> Data = new(() =>
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCleaner");
        Directory.CreateDirectory(folder);
        return folder;
    });

    /// <summary>The version as major.minor.build, e.g. "1.0.0".</summary>
    public static string Version { get; } = Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "0.0.0";

    /// <summary>The date the project file stamped into the build; MinValue when it is missing.</summary>
    public static DateTime BuildDate { get; } = DateTime.TryParseExact(
        Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value,
        "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date
        : DateTime.MinValue;

    public static string Description =>
        Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

    public static string Copyright =>
        Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>The .NET runtime and the process architecture, e.g. ".NET 10.0.0 (x64)".</summary>
    public static string Runtime =>
        $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()})";

    /// <summary>%LOCALAPPDATA%\PcCleaner, made on first use.</summary>
    public static string DataFolder => Data.Value;
}
