using System.ComponentModel;

namespace DuplicateFinder.Models;

/// <summary>
/// Raises PropertyChanged from Remove because MainWindow, after a delete, refreshes only the
/// summary and relies on the list's bindings to follow.
/// </summary>
public sealed class DuplicateGroup(IEnumerable<FileEntry> files) : INotifyPropertyChanged
{
    private readonly List<FileEntry> _files = [.. files];

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<FileEntry> Files => _files;
    public int Count => _files.Count;
    public string Title => _files[0].Name;

    /// <summary>The largest size, since a name-only group may hold files of other sizes.</summary>
    public long Length => _files.Max(f => f.Length);

    /// <summary>What keeping one copy, the largest, frees.</summary>
    public long WastedBytes => _files.Sum(f => f.Length) - Length;

    public void Remove(FileEntry file)
    {
        if (!_files.Remove(file))
        {
            return;
        }
        foreach (var name in (string[])[nameof(Count), nameof(Title), nameof(Length), nameof(WastedBytes)])
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
