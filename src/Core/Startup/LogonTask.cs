namespace PcCleaner.Core.Startup;

/// <summary>A scheduled task that starts at logon, with the command of its first program action.</summary>
/// <param name="Path">The task's full path in the Task Scheduler, e.g. \Folder\Name.</param>
/// <param name="ProgramFile">The program with quotes removed and variables expanded.</param>
public sealed record LogonTask(string Name, string Path, bool Enabled, string Command, string? ProgramFile);
