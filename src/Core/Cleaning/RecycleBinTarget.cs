using System.Runtime.InteropServices;

namespace PcCleaner.Core.Cleaning;

/// <summary>
/// The recycle bin is its own shell area: deleting its files by hand leaves its
/// index out of step, which is why this never touches \$Recycle.Bin directly.
///
/// The numbers come from the bin itself (SHQueryRecycleBin) rather than from a
/// before/after measurement, which would be muddied by anything else writing to the
/// drive during the pause.
/// </summary>
public sealed class RecycleBinTarget : CleanTarget
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBinW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    private const uint SherbNoConfirmation = 0x00000001;
    private const uint SherbNoProgressUi = 0x00000002;
    private const uint SherbNoSound = 0x00000004;
    private const int EUnexpected = unchecked((int)0x8000FFFF);

    public RecycleBinTarget() : base(
        "Papperskorgen",
        "Filer du redan har slängt. De går inte att återställa efter rensningen.",
        selectedByDefault: true)
    { }

    public override IReadOnlyList<string> Locations => ["Papperskorgen på alla enheter"];

    public override ScanResult Scan(CancellationToken ct)
    {
        // cbSize must hold the struct size before the call.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A failed query reads as an empty bin.
        if (SHQueryRecycleBin(null, ref info) != 0) return new ScanResult(0, 0);
        // The item count is clamped to fit an int.
        return new ScanResult(info.i64Size, (int)Math.Min(info.i64NumItems, int.MaxValue));
    }

    public override CleanResult Clean(IProgress<int>? progress, CancellationToken ct)
    {
        var before = Scan(ct);
        // An empty bin is not emptied at all, so the shell call is skipped.
        if (before.Files == 0) return new CleanResult(0, 0, 0);

        // No confirmation, progress window or sound: the user already chose this category.
        var hresult = SHEmptyRecycleBin(nint.Zero, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound);
        // E_UNEXPECTED is let through and the result is judged by the scan that follows.
        if (hresult != 0 && hresult != EUnexpected) return new CleanResult(0, 0, before.Files);

        // Not cancellable: the bin has already been emptied and the result must be measured.
        var after = Scan(CancellationToken.None);
        return new CleanResult(
            Math.Max(0, before.Bytes - after.Bytes),
            Math.Max(0, before.Files - after.Files),
            after.Files);
    }
}
