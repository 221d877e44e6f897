using System.ComponentModel;
using DuplicateFinder.Models;
using DuplicateFinder.Services;

namespace DuplicateFinder.Tests;

public class ModelTests
{
    [Fact]
    public void PermanentDeleteRemovesReadOnlyFileAndMissingFileThrows()
    {
        var path = Path.GetTempFileName();
        // ReadOnly checks that a permanent delete still removes such a file.
        File.SetAttributes(path, FileAttributes.ReadOnly);

        FileDeleter.Delete(path, toRecycleBin: false);

        Assert.False(File.Exists(path));
        // A second delete of the same path must throw FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => FileDeleter.Delete(path, toRecycleBin: false));
    }

    [Fact]
    public void RemoveLowersCountAndWastedBytesAndRaisesPropertyChanged()
    {
        var now = DateTime.Now;
        FileEntry a = new("/x/a.txt", 10, now), b = new("/y/a.txt", 10, now), c = new("/z/a.txt", 10, now);
        var group = new DuplicateGroup([a, b, c]);
        var changed = new List<string?>();
        group.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        group.Remove(b);

        Assert.Equal([a, c], group.Files);
        Assert.Equal(2, group.Count);
        // Two 10-byte copies waste 10 bytes, because one copy is kept.
        Assert.Equal(10, group.WastedBytes);
        Assert.Contains(nameof(DuplicateGroup.Count), changed);
        Assert.Contains(nameof(DuplicateGroup.WastedBytes), changed);
    }
}
