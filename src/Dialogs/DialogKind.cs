namespace PcCleaner.Dialogs;

/// <summary>Which kind of message a dialog shows.</summary>
public enum DialogKind
{
    /// <summary>
    /// The kinds of message a dialog can show.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
    Question
}
