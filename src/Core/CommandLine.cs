namespace PcCleaner.Core;

/// <summary>A command line split into the program and what follows it.</summary>
public sealed record CommandLineParts(string File, string Arguments);

/// <summary>Splits command lines as Windows stores them in the registry and in shortcuts.</summary>
public static class CommandLine
{
    /// <summary>
    /// The program part is the text inside leading quotes; else everything up to and including
    /// ".exe", so that an unquoted path with spaces stays whole; else the first word. The rest,
    /// trimmed, is the arguments. Throws ArgumentException when there is no program part.
    /// </summary>
    public static CommandLineParts Split(string commandLine)
    {
        var text = commandLine.Trim();
        int end;
        string file;
        if (text.StartsWith('"'))
        {
            // An unclosed quote takes the rest of the line as the program.
            end = text.IndexOf('"', 1);
            if (end < 0) end = text.Length;
            file = text[1..end];
            end = Math.Min(end + 1, text.Length);
        }
        else
        {
            int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            end = exe >= 0 ? exe + 4 : text.IndexOf(' ');
            if (end < 0) end = text.Length;
            file = text[..end];
        }

        file = file.Trim();
        if (file.Length == 0)
            throw new ArgumentException("Kommandoraden saknar program.", nameof(commandLine));
        return new CommandLineParts(file, text[end..].Trim());
    }
}
