using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DuplicateFinder.Models;
using DuplicateFinder.Services;

namespace DuplicateFinder.Controls;

/// <summary>
/// One side of the comparison. Previews are read whole into memory, so no file stays open and
/// MainWindow can delete what a pane shows.
/// </summary>
public partial class PreviewPane : UserControl
{
    /// <summary>The types WPF decodes itself, told by extension.</summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".ico"];
    private const int TextPreviewBytes = 64 * 1024;

    /// <summary>True while SetGroup refills the combo, whose interim selections are not picks.</summary>
    private bool _settingGroup;

    public PreviewPane()
    {
        InitializeComponent();
    }

    public event EventHandler? FileChanged;
    public event EventHandler<FileEntry>? DeleteRequested;

    public string Header
    {
        get => HeaderText.Text;
        set => HeaderText.Text = value;
    }

    public FileEntry? Current { get; private set; }

    public void SetGroup(DuplicateGroup? group, FileEntry? file)
    {
        _settingGroup = true;
        // A new list each time: after a delete the group's own list has changed under the combo.
        FileCombo.ItemsSource = group?.Files.ToList();
        FileCombo.SelectedItem = file;
        _settingGroup = false;
        Show(file);
    }

    public void HighlightDifferences(FileEntry? other)
    {
        bool Differs(Func<FileEntry, object> value) => Current is { } file && other is not null && !Equals(value(file), value(other));
        Mark(NameText, Differs(f => f.Name));
        Mark(FolderText, Differs(f => f.DirectoryName));
        Mark(SizeText, Differs(f => f.Length));
        Mark(DateText, Differs(f => f.LastWriteTime));
    }

    /// <summary>Drops the preview but keeps Current, and raises no FileChanged.</summary>
    public void ReleaseFile()
    {
        PreviewImage.Source = null;
        PreviewText.Text = "";
        PreviewText.Visibility = Visibility.Collapsed;
        NoPreviewText.Text = "";
    }

    private static void Mark(TextBlock line, bool differs) => line.Background = differs ? Brushes.MistyRose : null;

    private void FileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_settingGroup)
        {
            Show(FileCombo.SelectedItem as FileEntry);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not null)
        {
            DeleteRequested?.Invoke(this, Current);
        }
    }

    private void Show(FileEntry? file)
    {
        Current = file;
        DeleteButton.IsEnabled = file is not null;
        NameText.Text = file is null ? "" : "Ad: " + file.Name;
        FolderText.Text = file is null ? "" : "Klasör: " + file.DirectoryName;
        SizeText.Text = file is null ? "" : $"Boyut: {Format.Size(file.Length)} ({file.Length:N0} bayt)";
        DateText.Text = file is null ? "" : $"Değiştirilme: {file.LastWriteTime:G}";

        ReleaseFile();
        if (file is not null)
        {
            LoadPreview(file.FullPath);
        }
        FileChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadPreview(string path)
    {
        try
        {
            if (ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            {
                // OnLoad decodes while the stream is open, so it can be closed and the file unlocked.
                var bitmap = new BitmapImage();
                using (var stream = File.OpenRead(path))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }
                bitmap.Freeze();
                PreviewImage.Source = bitmap;
            }
            else if (ReadText(path) is { } text)
            {
                PreviewText.Text = text;
                PreviewText.Visibility = Visibility.Visible;
            }
            else
            {
                NoPreviewText.Text = "Önizleme yok: dosya metin ya da resim değil.";
            }
        }
        catch (Exception ex)
        {
            NoPreviewText.Text = "Önizleme yok: dosya okunamadı. " + ex.Message;
        }
    }

    /// <summary>
    /// The start of the file as text, or null when a NUL byte shows it is binary. Valid UTF-8 is
    /// read as UTF-8; anything else as code page 1254, which App.OnStartup registers.
    /// </summary>
    private static string? ReadText(string path)
    {
        var buffer = new byte[TextPreviewBytes];
        int read;
        using (var stream = File.OpenRead(path))
        {
            read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        }
        ReadOnlySpan<byte> bytes = buffer.AsSpan(0, read);
        if (bytes.Contains((byte)0))
        {
            return null;
        }
        if (bytes.StartsWith(Encoding.UTF8.Preamble))
        {
            bytes = bytes[Encoding.UTF8.Preamble.Length..];
        }
        try
        {
            // No flush when the buffer is full: a character cut at its end is not invalid UTF-8.
            var decoder = new UTF8Encoding(false, throwOnInvalidBytes: true).GetDecoder();
            var chars = new char[bytes.Length];
            return new string(chars, 0, decoder.GetChars(bytes, chars, flush: read < buffer.Length));
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1254).GetString(bytes);
        }
    }
}
