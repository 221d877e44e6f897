using System.IO;
using DuplicateFinder.Models;

namespace DuplicateFinder.Services;

/// <summary>
/// Synchronous, because MainWindow runs it inside Task.Run. Unreadable folders and files are
/// counted in Errors and skipped, so one of them never ends the scan.
/// </summary>
public static class Scanner
{
    public static ScanResult Scan(ScanOptions options, IProgress<ScanProgress> progress, CancellationToken token)
    {
        var errors = 0;
        // errors is passed by ref so that listing and hashing add to one count, which ScanResult
        // reports.
        var files = List(options, progress, token, ref errors);

        // NameAndSize splits by length before name, so same-named files of different lengths never
        // group. Content hashes only inside length groups.
        var groups = options.Mode switch
        {
            MatchMode.NameOnly => Split(files, f => f.Name, StringComparer.OrdinalIgnoreCase),
            MatchMode.NameAndSize => [.. Split(files, f => f.Length).SelectMany(g => Split(g, f => f.Name, StringComparer.OrdinalIgnoreCase))],
            _ => GroupByContent(Split(files, f => f.Length), progress, token, ref errors),
        };
        return new ScanResult([.. groups.Select(g => new DuplicateGroup(g))], files.Count, errors);
    }

    private static List<FileEntry> List(ScanOptions options, IProgress<ScanProgress> progress, CancellationToken token, ref int errors)
    {
        // Hidden or System items are dropped only when SkipHidden is set. A dropped folder is
        // never descended into.
        bool Kept(FileSystemInfo item) => !options.SkipHidden || (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0;
        var files = new List<FileEntry>();
        // Overlapping folders such as D:\a and D:\a\b reach a file twice, and it must never be
        // offered as its own duplicate. Paths ignore case, as MainWindow's folder list does.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<DirectoryInfo>(options.Folders.Select(f => new DirectoryInfo(f)));

        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            try
            {
                foreach (var file in dir.GetFiles())
                {
                    // An empty Extensions set accepts every file; otherwise the set's own comparer
                    // decides case. seen.Add runs last, so a path is recorded only once it passes
                    // the other filters.
                    if (Kept(file)
                        && file.Length >= options.MinSize
                        && (options.Extensions.Count == 0 || options.Extensions.Contains(file.Extension))
                        && seen.Add(file.FullName))
                    {
                        files.Add(new FileEntry(file.FullName, file.Length, file.LastWriteTime));
                    }
                }
                if (options.Recursive)
                {
                    foreach (var sub in dir.GetDirectories())
                    {
                        if (Kept(sub))
                        {
                            pending.Push(sub);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // A missing folder throws DirectoryNotFoundException, an IOException, so it is
                // counted here too. Files already added from this folder stay if GetDirectories
                // fails.
                errors++;
            }
            progress.Report(new ScanProgress($"Dosyalar listeleniyor… {files.Count:N0} dosya bulundu", 0, 0));
        }
        return files;
    }

    /// <summary>Only groups of two or more files are duplicates.</summary>
    private static List<List<FileEntry>> Split<TKey>(IEnumerable<FileEntry> files, Func<FileEntry, TKey> key, IEqualityComparer<TKey>? comparer = null)
    {
        // Singletons are dropped. For example, lengths 5, 5 and 11 give one group of two.
        return [.. files.GroupBy(key, comparer).Where(g => g.Count() > 1).Select(g => g.ToList())];
    }

    /// <summary>Hashes only files that share a length with another, since others can't match.</summary>
    private static List<List<FileEntry>> GroupByContent(List<List<FileEntry>> sameLength, IProgress<ScanProgress> progress, CancellationToken token, ref int errors)
    {
        var total = sameLength.Sum(g => g.Count);
        var processed = 0;
        var groups = new List<List<FileEntry>>();
        foreach (var candidates in sameLength)
        {
            var hashes = new Dictionary<FileEntry, string>();
            foreach (var file in candidates)
            {
                token.ThrowIfCancellationRequested();
                // This is reported before hashing, so the count covers files already finished.
                progress.Report(new ScanProgress($"İçerik karşılaştırılıyor: {processed:N0} / {total:N0}", processed, total));
                try
                {
                    // GetResult rethrows the original exception, not an AggregateException, so the
                    // filter below still matches IO failures.
                    hashes[file] = Hasher.GetFullHashAsync(file, token).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    // A file that fails is left out of hashes, so it can't join a group. If only
                    // one other file shares its length, neither is reported.
                    errors++;
                }
                processed++;
            }
            // Hashes compare ordinally, and only within one length group.
            groups.AddRange(Split(hashes.Keys, f => hashes[f]));
        }
        return groups;
    }
}
