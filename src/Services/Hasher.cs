using System.IO;
using System.Security.Cryptography;
using DuplicateFinder.Models;

namespace DuplicateFinder.Services;

/// <summary>
/// The scanner's content mode and the compare banner share this hash, so a group the scan finds
/// is one the banner calls identical.
/// </summary>
public static class Hasher
{
    /// <summary>SHA-256 of the whole file as a hex string, so two results compare with ==.</summary>
    public static async Task<string> GetFullHashAsync(FileEntry file, CancellationToken token)
    {
        await using var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }
}
