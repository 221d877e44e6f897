using System.Globalization;
using DuplicateFinder.Models;
using DuplicateFinder.Services;

namespace DuplicateFinder.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Each test has its own temp root, removed with everything written under it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, string content)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private ScanResult Scan(MatchMode mode, bool recursive = true, bool skipHidden = false, long minSize = 0,
        string[]? extensions = null, string[]? folders = null, CancellationToken token = default)
    {
        var options = new ScanOptions(folders ?? [_root], mode, recursive, skipHidden, minSize,
            (extensions ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase));
        return Scanner.Scan(options, new Progress<ScanProgress>(), token);
    }

    [Theory]
    [InlineData(MatchMode.Content, "a.txt b.txt")]
    [InlineData(MatchMode.NameAndSize, "c.txt sub/C.TXT")]
    [InlineData(MatchMode.NameOnly, "a.txt sub/a.txt|c.txt sub/C.TXT")]
    public void ScanGroupsByMode(MatchMode mode, string expected)
    {
        // a, b, c and C.TXT are 5 bytes and sub/a.txt is 11. Content matches only a and b.
        // NameAndSize pairs c.txt with C.TXT but not the two a.txt files.
        Write("a.txt", "hello");
        Write("b.txt", "hello");
        Write("c.txt", "world");
        Write("sub/a.txt", "hello world");
        Write("sub/C.TXT", "wxrld");

        var groups = Scan(mode).Groups
            .Select(g => string.Join(' ', g.Files.Select(f => Path.GetRelativePath(_root, f.FullPath)).Order(StringComparer.OrdinalIgnoreCase)))
            .Order();

        Assert.Equal(expected.Split('|'), groups);
    }

    [Theory]
    [InlineData(0, null, true, false, 6)]
    [InlineData(50, null, true, false, 1)]
    [InlineData(0, ".JPG", true, false, 1)]
    [InlineData(0, null, false, false, 4)]
    [InlineData(0, null, true, true, 4)]
    public void ScanOptionsFilterFiles(long minSize, string? extension, bool recursive, bool skipHidden, int expected)
    {
        // big.txt is 100 bytes, small.txt is 1 and the rest are 10. Only big.txt reaches 50, only
        // pic.jpg matches .JPG, and without recursion the four root files remain.
        Write("big.txt", new string('x', 100));
        Write("small.txt", "x");
        Write("pic.jpg", "0123456789");
        Write(".hidden", "0123456789");
        Write("sub/deep.txt", "0123456789");
        Write(".dir/inner.txt", "0123456789");

        // FileCount counts every listed file, grouped or not.
        var result = Scan(MatchMode.NameOnly, recursive, skipHidden, minSize, extension is null ? null : [extension]);

        Assert.Equal(expected, result.FileCount);
    }

    [Fact]
    public void OverlappingFoldersCountEachFileOnceAndUnreadableFolderIsAnError()
    {
        Write("sub/a.txt", "hello");

        // sub/a.txt is reached from both root and sub but counted once. The missing folder adds
        // the one error.
        var result = Scan(MatchMode.Content, folders: [_root, Path.Combine(_root, "sub"), Path.Combine(_root, "missing")]);

        Assert.Equal(1, result.FileCount);
        Assert.Empty(result.Groups);
        Assert.Equal(1, result.Errors);
    }

    [Fact]
    public void CancelledScanThrows()
    {
        Write("a.txt", "hello");

        // The token is already cancelled, so the scan throws before reading any folder.
        Assert.ThrowsAny<OperationCanceledException>(() => Scan(MatchMode.Content, token: new CancellationToken(true)));
    }

    [Fact]
    public async Task FullHashMatchesOnlyEqualContent()
    {
        FileEntry Entry(string name, string content) => new(Write(name, content), content.Length, DateTime.Now);
        var a = Entry("a", "same");
        var b = Entry("b", "same");
        // All three contents are 4 bytes, so only the hash can tell c apart.
        var c = Entry("c", "diff");

        Assert.Equal(await Hasher.GetFullHashAsync(a, default), await Hasher.GetFullHashAsync(b, default));
        Assert.NotEqual(await Hasher.GetFullHashAsync(a, default), await Hasher.GetFullHashAsync(c, default));
    }

    [Fact]
    public void SizeUsesBinaryStepsAndCurrentCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try
        {
            Assert.Equal("512 B", Format.Size(512));
            // 1536 is 1.5 × 1024, and tr-TR writes a decimal comma. 2L << 30 is 2 × 2^30.
            Assert.Equal("1,5 KB", Format.Size(1536));
            Assert.Equal("2 GB", Format.Size(2L << 30));
        }
        finally
        {
            // The culture is restored so the change doesn't leak into other tests on this thread.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
