using PcCleaner.Core.Programs;

namespace PcCleaner.ViewModels;

/// <summary>
/// ToString returns the title so that a list or combo box bound to the filters shows their names.
/// </summary>
public sealed record ProgramFilter(string Title, Func<InstalledProgram, bool> Matches)
{
    public override string ToString() => Title;
}
