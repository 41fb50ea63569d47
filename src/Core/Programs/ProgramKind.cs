namespace PcCleaner.Core.Programs;

/// <summary>How an installed program was delivered.</summary>
public enum ProgramKind
{
    /// <summary>
    /// A classic installed desktop program.
    /// </summary>
    Desktop,
    Store
}
