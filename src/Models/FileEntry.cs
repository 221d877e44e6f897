using System.IO;

namespace DuplicateFinder.Models;

/// <summary>
/// A class, not a record: MainWindow tells entries apart by reference, never by value.
/// </summary>
public sealed class FileEntry(string fullPath, long length, DateTime lastWriteTime)
{
    public string FullPath { get; } = fullPath;
    public long Length { get; } = length;
    public DateTime LastWriteTime { get; } = lastWriteTime;
    public string Name => Path.GetFileName(FullPath);
    public string DirectoryName => Path.GetDirectoryName(FullPath) ?? "";
}
