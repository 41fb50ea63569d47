namespace PcCleaner.Core.DiskAnalysis;

/// <summary>One folder in a disk scan, with the total size and file count of everything below it.</summary>
public sealed class FolderNode
{
    public FolderNode(string name, string fullPath, FolderNode? parent)
    {
        Name = name;
        FullPath = fullPath;
        Parent = parent;
    }

    public string Name { get; }

    public string FullPath { get; }

    /// <summary>Bytes in this folder and every folder below it.</summary>
    public long Size { get; private set; }

    /// <summary>Files in this folder and every folder below it.</summary>
    public int Files { get; private set; }

    public FolderNode? Parent { get; }

    /// <summary>A list, so that a folder moved to the recycle bin can be taken out of the tree.</summary>
    public List<FolderNode> Children { get; } = [];

    /// <summary>The folder could not be read; its size counts only what could.</summary>
    public bool Inaccessible { get; internal set; }

    internal void Add(long bytes, int files)
    {
        Size += bytes;
        Files += files;
    }

    /// <summary>Takes a removed item's size and file count off this folder and every folder above it.</summary>
    public void Subtract(long bytes, int files)
    {
        for (var node = this; node is not null; node = node.Parent)
            node.Add(-bytes, -files);
    }

    /// <summary>
    /// The folder with this full path in this subtree, compared without regard to case as Windows
    /// paths are; null when there is none.
    /// </summary>
    public FolderNode? Find(string path)
    {
        var target = Path.TrimEndingDirectorySeparator(path);
        for (var node = this; node is not null; node = node.Children.FirstOrDefault(c => c.Holds(target)))
        {
            if (string.Equals(node.Key, target, StringComparison.OrdinalIgnoreCase)) return node;
        }
        return null;
    }

    private string Key => Path.TrimEndingDirectorySeparator(FullPath);

    private bool Holds(string path) =>
        string.Equals(Key, path, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(Key + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
