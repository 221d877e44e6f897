/*
 * Deletes a single file either permanently or by sending it to the Recycle Bin through shell32's
 * SHFileOperation. A missing file is reported as FileNotFoundException before either path runs.
 * The recycle path suppresses every shell dialog and turns failure into an IOException, including
 * the case where the call reports success but the file remains.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace DuplicateFinder.Services;

public static class FileDeleter
{
    /// <summary>
    /// Standard SHFileOperation values; ALLOWUNDO makes the delete go to the Recycle Bin, and the
    /// other flags suppress progress, confirmation and error dialogs because the caller confirms
    /// and reports errors itself.
    /// </summary>
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;       // ilerleme penceresini gösterme
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;    // geri dönüşüm kutusuna taşı
    private const ushort FOF_NOERRORUI = 0x0400;

    /// <summary>Dosyayı kalıcı siler ya da Geri Dönüşüm Kutusu'na gönderir.</summary>
    public static void Delete(string path, bool toRecycleBin)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Dosya bulunamadı.", path);
        }

        if (!toRecycleBin)
        {
            // Resetting to Normal clears ReadOnly, which would otherwise make File.Delete fail.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return;
        }

        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + '\0' + '\0', // sonda çift NUL gerekli
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT)
        };

        var result = SHFileOperation(ref op);
        // A non-zero result or an aborted operation both count as failure; the code is shown in
        // hexadecimal.
        if (result != 0 || op.fAnyOperationsAborted)
        {
            throw new IOException($"Dosya Geri Dönüşüm Kutusu'na taşınamadı (kod 0x{result:X}).");
        }
        // The shell call can return success without removing the file, so its existence is checked
        // again.
        if (File.Exists(path))
        {
            throw new IOException("Dosya silinemedi; başka bir program tarafından kullanılıyor olabilir.");
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Field order and types follow the native structure with Unicode strings; unset fields stay
    /// zero or null, meaning no owner window, no destination and no title.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string? pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
}
