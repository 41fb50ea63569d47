using System.Runtime.InteropServices;

namespace PcCleaner.Core;

/// <summary>Moves files and folders to the recycle bin through the shell, so they can be restored.</summary>
public static class ShellFiles
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;

    /// <summary>
    /// Moves a file or a folder to the recycle bin with no dialog. True only when the path is gone
    /// from its place; false when the shell refused or aborted, as for a file in use.
    /// </summary>
    public static bool MoveToRecycleBin(string path)
    {
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FoDelete,
            // The list of paths ends with two NULs; the marshaller adds the second.
            pFrom = path + "\0",
            fFlags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi
        };

        int result = SHFileOperation(ref operation);
        if (result != 0 || operation.fAnyOperationsAborted)
        {
            Log.Warning($"{path} kunde inte flyttas till papperskorgen (kod {result}).");
            return false;
        }
        return !File.Exists(path) && !Directory.Exists(path);
    }
}
