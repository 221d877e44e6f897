namespace DuplicateFinder.Models;

/// <summary>The order must match ModeCombo's items, because MainWindow casts its index.</summary>
public enum MatchMode
{
    Content,
    NameAndSize,
    NameOnly
}

/// <summary>An empty Extensions set means all files; its own comparer decides case.</summary>
public sealed record ScanOptions(
    IReadOnlyList<string> Folders,
    MatchMode Mode,
    bool Recursive,
    bool SkipHidden,
    long MinSize,
    IReadOnlySet<string> Extensions);

/// <summary>A Total of 0 means the count is not known yet.</summary>
public sealed record ScanProgress(string Message, int Processed, int Total);

public sealed record ScanResult(IReadOnlyList<DuplicateGroup> Groups, int FileCount, int Errors);
