using PcCleaner.Core;

namespace PcCleaner.Tests;

public sealed class CommandLineTests
{
    [Theory]
    [InlineData("\"C:\\Program Files\\App\\app.exe\" --tray", "C:\\Program Files\\App\\app.exe", "--tray")]
    [InlineData("C:\\Program Files\\App\\app.exe /S /x", "C:\\Program Files\\App\\app.exe", "/S /x")]
    [InlineData("rundll32 shell32.dll,Control_RunDLL", "rundll32", "shell32.dll,Control_RunDLL")]
    public void Split_finds_the_program_part(string commandLine, string file, string arguments) =>
        Assert.Equal(new CommandLineParts(file, arguments), CommandLine.Split(commandLine));

    [Theory]
    [InlineData("   ")]
    [InlineData("\"\" --x")]
    public void Split_refuses_a_line_with_no_program(string commandLine) =>
        Assert.Throws<ArgumentException>(() => CommandLine.Split(commandLine));
}
