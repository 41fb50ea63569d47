using System.Text;
using PcCleaner.Core.Programs;

namespace PcCleaner.Tests;

public sealed class ProgramExporterTests
{
    private static InstalledProgram Program(string name, string? publisher = null) =>
        new(name, publisher, "1.0", new DateTime(2026, 1, 2), 2048, null, null, false);

    [Fact]
    public void Csv_keeps_the_order_and_quotes_what_needs_it()
    {
        var file = Path.Combine(TestSetup.NewFolder(), "program.csv");

        ProgramExporter.SaveCsv([Program("Zeta"), Program("Alfa; Beta", "Företaget \"AB\"")], file);

        var bytes = File.ReadAllBytes(file);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal(
        [
            "Namn;Utgivare;Version;Installerad;Storlek;Typ",
            $"Zeta;;1.0;2026-01-02;{Program("").SizeText};Program",
            $"\"Alfa; Beta\";\"Företaget \"\"AB\"\"\";1.0;2026-01-02;{Program("").SizeText};Program",
        ], File.ReadAllLines(file, Encoding.UTF8));
    }

    [Fact]
    public void Pdf_takes_as_many_pages_as_the_rows_need()
    {
        var file = Path.Combine(TestSetup.NewFolder(), "program.pdf");
        var programs = Enumerable.Range(1, 80).Select(i => Program($"Program nummer {i}")).ToList();

        ProgramExporter.SavePdf(programs, file);

        var text = File.ReadAllText(file);
        Assert.StartsWith("%PDF-", text);
        Assert.Equal(2, text.Split("/Type /Page ").Length - 1);
        Assert.Contains("(Program nummer 1)", text);
        Assert.Contains("(Program nummer 80)", text);
    }
}
