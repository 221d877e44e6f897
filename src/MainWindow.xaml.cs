/*
 * Runs a duplicate-file finder window. The user collects folders through a dialog, by
 * drag-and-drop or as command-line arguments, then runs a background scan that yields duplicate
 * groups. Those groups appear in a list that can be filtered and sorted. Selecting a group loads
 * two of its files into the left and right panes; every pane change re-highlights differences and
 * starts a new size-then-SHA-256 comparison, whose result colours a banner. A delete from either
 * pane asks for confirmation, releases both panes, removes the file through FileDeleter, and drops
 * the group once fewer than two files remain, while _groups, its view and the session totals feed
 * the summary line.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DuplicateFinder.Models;
using DuplicateFinder.Services;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Border = System.Windows.Controls.Border;

namespace DuplicateFinder;

public partial class MainWindow : Window
{
    /// <summary>
    /// Banner backgrounds used by SetCompare; each is built once and frozen by MakeBrush, so all
    /// windows and calls share the same instances.
    /// </summary>
    private static readonly Brush NeutralBrush = MakeBrush(229, 231, 235);
    private static readonly Brush SameBrush = MakeBrush(220, 252, 231);
    private static readonly Brush DifferentBrush = MakeBrush(254, 226, 226);
    private static readonly Brush WarningBrush = MakeBrush(254, 243, 199);

    /// <summary>
    /// Bound to FoldersList; AddFolder is the only place that adds to it, so it never holds the
    /// same full path twice ignoring case.
    /// </summary>
    private readonly ObservableCollection<string> _folders = [];
    /// <summary>
    /// Replaced wholesale by BindGroups rather than cleared, so _groupsView must always be rebuilt
    /// along with it.
    /// </summary>
    private ObservableCollection<DuplicateGroup> _groups = [];
    private ICollectionView? _groupsView;
    /// <summary>
    /// Non-null only while a scan is running; Cancel_Click and Window_Closing cancel through it,
    /// and Scan_Click's finally disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Holds the most recent comparison; each CompareAsync call cancels the previous one so a slow
    /// hash cannot overwrite a newer banner.
    /// </summary>
    private CancellationTokenSource? _compareCts;
    /// <summary>
    /// True only while ShowGroup loads both panes, so the FileChanged events those loads raise do
    /// not each start a comparison; ShowGroup runs one comparison itself afterwards.
    /// </summary>
    private bool _suppressPaneEvents;
    /// <summary>
    /// Session totals shown by UpdateSummary; BindGroups does not reset them, so they accumulate
    /// across rescans.
    /// </summary>
    private int _deletedCount;
    private long _freedBytes;

    public MainWindow()
    {
        InitializeComponent();

        FoldersList.ItemsSource = _folders;
        LeftPane.Header = "SOL";
        RightPane.Header = "SAĞ";

        // Both panes share the same handlers; Pane_DeleteRequested tells them apart by comparing
        // the sender against LeftPane.
        LeftPane.FileChanged += Pane_FileChanged;
        RightPane.FileChanged += Pane_FileChanged;
        LeftPane.DeleteRequested += Pane_DeleteRequested;
        RightPane.DeleteRequested += Pane_DeleteRequested;

        // Binding an empty list here makes _groupsView exist before any filter or sort event can
        // fire.
        BindGroups([]);

        // Klasör argümanları olarak başlatılmışsa otomatik tara.
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            // Surrounding quotes are stripped from each argument; paths that cannot be resolved or
            // do not exist are dropped silently by AddFolder.
            AddFolder(arg.Trim('"'));
        }

        if (_folders.Count > 0)
        {
            // The scan is deferred to Loaded so the window is shown and its controls are ready
            // before Scan_Click disables buttons and reports progress.
            Loaded += (_, _) => Scan_Click(ScanButton, new RoutedEventArgs());
        }
    }

    private static Brush MakeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is immutable, which lets the static instances be shared safely across the
        // whole window's lifetime.
        brush.Freeze();
        return brush;
    }

    // -------- Klasör yönetimi --------

    private void AddFolder(string path)
    {
        try
        {
            // Normalising to a full path makes relative and absolute spellings of one folder
            // compare equal; malformed paths throw, and the catch simply ignores them.
            path = Path.GetFullPath(path);
        }
        catch
        {
            return;
        }

        // The comparison ignores case, so C:\Data and c:\data are added only once.
        if (Directory.Exists(path) && !_folders.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            _folders.Add(path);
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Taranacak klasörleri seçin",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            foreach (var folder in dialog.FolderNames)
            {
                AddFolder(folder);
            }
        }
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing items from _folders changes SelectedItems
        // while it would still be enumerated.
        foreach (var selected in FoldersList.SelectedItems.Cast<string>().ToList())
        {
            _folders.Remove(selected);
        }
    }

    private void ClearFolders_Click(object sender, RoutedEventArgs e) => _folders.Clear();

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file-system drops are accepted; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] items)
        {
            return;
        }

        foreach (var item in items)
        {
            // A dropped folder is added itself, while a dropped file adds the folder that contains
            // it.
            if (Directory.Exists(item))
            {
                AddFolder(item);
            }
            else if (File.Exists(item))
            {
                var parent = Path.GetDirectoryName(item);
                if (parent is not null)
                {
                    AddFolder(parent);
                }
            }
        }
    }

    // -------- Tarama --------

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_folders.Count == 0)
        {
            MessageBox.Show(this, "Önce en az bir klasör ekleyin.", "Klasör yok", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The current culture is tried first and the invariant culture second, so under a
        // comma-decimal culture both "1,5" and "1.5" parse as 1.5. Because && binds tighter than
        // ||, the value is rejected when both parses fail or when it is negative.
        if (!double.TryParse(MinSizeBox.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var minKb)
            && !double.TryParse(MinSizeBox.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out minKb)
            || minKb < 0)
        {
            MessageBox.Show(this, "Minimum boyut geçerli bir sayı olmalı (KB).", "Geçersiz değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The folders are copied into a new list so later edits do not affect a running scan.
        // ModeCombo's index is cast straight to MatchMode, so item order must match the enum. The
        // size converts to bytes, for example 1.5 KB becomes 1536.
        var options = new ScanOptions(
            [.. _folders],
            (MatchMode)ModeCombo.SelectedIndex,
            RecursiveCheck.IsChecked == true,
            SkipHiddenCheck.IsChecked == true,
            (long)(minKb * 1024),
            ParseExtensions(ExtensionsBox.Text));

        _scanCts = new CancellationTokenSource();
        SetScanning(true);
        BindGroups([]);

        // Progress created on the UI thread posts its callbacks back to that thread, so the
        // handler can touch controls; a Total of zero switches the bar to indeterminate.
        var progress = new Progress<ScanProgress>(p =>
        {
            StatusText.Text = p.Message;
            if (p.Total > 0)
            {
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Maximum = p.Total;
                ScanProgressBar.Value = p.Processed;
            }
            else
            {
                ScanProgressBar.IsIndeterminate = true;
            }
        });

        try
        {
            var token = _scanCts.Token;
            // Scanner.Scan runs on the thread pool; passing the token to Task.Run as well only
            // prevents the task from starting if cancellation was already requested.
            var result = await Task.Run(() => Scanner.Scan(options, progress, token), token);

            BindGroups(result.Groups);
            StatusText.Text = $"Tarama tamamlandı: {result.FileCount:N0} dosya incelendi" +
                              (result.Errors > 0 ? $", {result.Errors:N0} dosya/klasör okunamadı." : ".");

            if (result.Groups.Count == 0)
            {
                SetCompare(NeutralBrush, "Çift dosya bulunamadı. 🎉");
            }
            else
            {
                // Selecting the first item, in sorted and filtered order, raises
                // GroupsList_SelectionChanged, which fills both panes.
                GroupsList.SelectedIndex = 0;
            }
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Tarama iptal edildi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Tarama hatası.";
            MessageBox.Show(this, ex.Message, "Tarama hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _scanCts.Dispose();
            _scanCts = null;
            SetScanning(false);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _scanCts?.Cancel();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Cancellation is only requested and not awaited, so a scan or hash may still be finishing
        // while the window closes.
        _scanCts?.Cancel();
        _compareCts?.Cancel();
        LeftPane.ReleaseFile();
        RightPane.ReleaseFile();
    }

    private static IReadOnlySet<string> ParseExtensions(string text)
    {
        // Separators can be commas, semicolons or spaces; for example "*.jpg; png" becomes
        // {".jpg", ".png"}, matched ignoring case. Empty text gives an empty set.
        return text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.TrimStart('*'))
            .Select(e => e.StartsWith('.') ? e : "." + e)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private void SetScanning(bool scanning)
    {
        ScanButton.IsEnabled = !scanning;
        CancelButton.IsEnabled = scanning;
        AddFolderButton.IsEnabled = RemoveFolderButton.IsEnabled = ClearFoldersButton.IsEnabled = !scanning;
        ScanProgressBar.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        // The bar is reset to indeterminate until the first progress report supplies a Total.
        ScanProgressBar.IsIndeterminate = true;
    }

    // -------- Grup listesi / filtre / sıralama --------

    private void BindGroups(IEnumerable<DuplicateGroup> groups)
    {
        _groups = new ObservableCollection<DuplicateGroup>(groups);
        // The default view belongs to the new collection, so the filter and sort must be applied
        // to it again on every rebind.
        _groupsView = CollectionViewSource.GetDefaultView(_groups);
        _groupsView.Filter = FilterGroup;
        ApplySort();
        GroupsList.ItemsSource = _groupsView;
        UpdateSummary();
    }

    private bool FilterGroup(object item)
    {
        var filter = FilterBox.Text.Trim();
        // FilterBox is read on each call, so FilterBox_TextChanged only needs Refresh. A group
        // passes if any of its file paths contains the text, ignoring case.
        return filter.Length == 0
            || ((DuplicateGroup)item).Files.Any(f => f.FullPath.Contains(filter, StringComparison.OrdinalIgnoreCase));
    }

    private void FilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => _groupsView?.Refresh();

    private void SortCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplySort();

    private void ApplySort()
    {
        if (_groupsView is null)
        {
            return;
        }
        // DeferRefresh turns the clear-then-add into a single re-sort instead of two.
        using (_groupsView.DeferRefresh())
        {
            _groupsView.SortDescriptions.Clear();
            // Property names are matched by string against DuplicateGroup; index 0 or any unknown
            // index sorts by wasted bytes, largest first.
            var sort = SortCombo.SelectedIndex switch
            {
                1 => new SortDescription("Length", ListSortDirection.Descending),
                2 => new SortDescription("Count", ListSortDirection.Descending),
                3 => new SortDescription("Title", ListSortDirection.Ascending),
                _ => new SortDescription("WastedBytes", ListSortDirection.Descending),
            };
            _groupsView.SortDescriptions.Add(sort);
        }
    }

    private void GroupsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ShowGroup(GroupsList.SelectedItem as DuplicateGroup);
    }

    private void ShowGroup(DuplicateGroup? group, FileEntry? keepLeft = null, FileEntry? keepRight = null)
    {
        FileEntry? left = null;
        FileEntry? right = null;

        if (group is not null)
        {
            // A kept file survives only if the group still contains it, and the right one must
            // also differ from the left. Each empty side then takes the first file not shown on
            // the other side. For a group {A, B, C} with keepRight C, left becomes A; a one-file
            // group leaves the right side null.
            left = keepLeft is not null && group.Files.Contains(keepLeft) ? keepLeft : null;
            right = keepRight is not null && group.Files.Contains(keepRight) && !ReferenceEquals(keepRight, left) ? keepRight : null;

            left ??= group.Files.FirstOrDefault(f => !ReferenceEquals(f, right));
            right ??= group.Files.FirstOrDefault(f => !ReferenceEquals(f, left));
        }

        _suppressPaneEvents = true;
        LeftPane.SetGroup(group, left);
        RightPane.SetGroup(group, right);
        _suppressPaneEvents = false;

        OnPanesChanged();
    }

    // -------- Karşılaştırma --------

    private void Pane_FileChanged(object? sender, EventArgs e)
    {
        if (!_suppressPaneEvents)
        {
            OnPanesChanged();
        }
    }

    private void OnPanesChanged()
    {
        // Each pane highlights against the other's current file before the content check starts;
        // the task is discarded because CompareAsync handles its own exceptions.
        LeftPane.HighlightDifferences(RightPane.Current);
        RightPane.HighlightDifferences(LeftPane.Current);
        _ = CompareAsync(LeftPane.Current, RightPane.Current);
    }

    private async Task CompareAsync(FileEntry? a, FileEntry? b)
    {
        // The previous comparison is cancelled before any early exit, so even a null or same-file
        // case stops an older hash from updating the banner later.
        _compareCts?.Cancel();
        var cts = _compareCts = new CancellationTokenSource();

        if (a is null || b is null)
        {
            SetCompare(NeutralBrush, "Karşılaştırmak için bir grup seçin.");
            return;
        }
        if (ReferenceEquals(a, b))
        {
            SetCompare(WarningBrush, "Her iki tarafta da aynı dosya seçili.");
            return;
        }
        // Files of different lengths cannot have equal content, so hashing is skipped.
        if (a.Length != b.Length)
        {
            SetCompare(DifferentBrush, "✖  Boyutlar farklı — içerik kesinlikle farklı.");
            return;
        }

        SetCompare(NeutralBrush, "⏳  İçerik karşılaştırılıyor (SHA-256)…");
        try
        {
            var hashA = await Hasher.GetFullHashAsync(a, cts.Token);
            var hashB = await Hasher.GetFullHashAsync(b, cts.Token);
            // Checked after both awaits in case a newer comparison started meanwhile; the
            // superseded result is then discarded.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            if (hashA == hashB)
            {
                SetCompare(SameBrush, "✔  İçerik birebir aynı (SHA-256 eşleşiyor) — birini güvenle silebilirsiniz.");
            }
            else
            {
                SetCompare(DifferentBrush, "✖  Boyut aynı ama içerik FARKLI — silmeden önce kontrol edin.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from a comparison that has already been superseded are dropped so they cannot
            // replace the current banner.
            if (!cts.IsCancellationRequested)
            {
                SetCompare(WarningBrush, "İçerik karşılaştırılamadı: " + ex.Message);
            }
        }
    }

    private void SetCompare(Brush background, string text)
    {
        CompareBanner.Background = background;
        CompareText.Text = text;
    }

    // -------- Silme --------

    private void Pane_DeleteRequested(object? sender, FileEntry file)
    {
        if (GroupsList.SelectedItem is not DuplicateGroup group)
        {
            return;
        }

        var toRecycle = RecycleCheck.IsChecked == true;
        var verb = toRecycle ? "Bu dosya Geri Dönüşüm Kutusu'na taşınacak:" : "Bu dosya KALICI OLARAK silinecek (geri alınamaz):";
        var answer = MessageBox.Show(this,
            $"{verb}\n\n{file.FullPath}\n\nBoyut: {Format.Size(file.Length)}\n\nDevam edilsin mi?",
            "Silme onayı", MessageBoxButton.YesNo, toRecycle ? MessageBoxImage.Question : MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Önizleme panelerindeki dosyaları bırak (Explorer, açık dosyayı silmemize izin vermiyor).
        var leftFile = LeftPane.Current;
        // Both current files are captured before release so they can be restored if the delete
        // fails, and so the surviving pane's file stays on its side.
        var rightFile = RightPane.Current;
        var otherFile = ReferenceEquals(sender, LeftPane) ? rightFile : leftFile;
        LeftPane.ReleaseFile();
        RightPane.ReleaseFile();

        try
        {
            FileDeleter.Delete(file.FullPath, toRecycle);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Silinemedi", MessageBoxButton.OK, MessageBoxImage.Error);
            // Reloads the same pair so both released panes show their files again.
            ShowGroup(group, leftFile, rightFile);
            return;
        }

        _deletedCount++;
        _freedBytes += file.Length;
        StatusText.Text = (toRecycle ? "Geri Dönüşüm Kutusu'na taşındı: " : "Kalıcı silindi: ") + file.FullPath;

        // With fewer than two files the group is no longer a duplicate and is removed. The
        // selection stays at the same index, clamped to the shortened list: deleting the last of
        // five groups at index 4 selects index 3.
        group.Remove(file);
        if (group.Files.Count < 2)
        {
            // Grupta artık çift kalmadı.
            var index = GroupsList.SelectedIndex;
            _groups.Remove(group);
            if (GroupsList.Items.Count > 0)
            {
                GroupsList.SelectedIndex = Math.Min(index, GroupsList.Items.Count - 1);
            }
            else
            {
                ShowGroup(null);
            }
        }
        else
        {
            // The surviving file stays on its own side, and ShowGroup refills the side that held
            // the deleted file.
            var deletedWasLeft = ReferenceEquals(sender, LeftPane);
            ShowGroup(group,
                keepLeft: deletedWasLeft ? null : otherFile,
                keepRight: deletedWasLeft ? otherFile : null);
        }

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Totals cover every group in _groups, including those hidden by the filter.
        var fileCount = _groups.Sum(g => g.Count);
        var wasted = _groups.Sum(g => g.WastedBytes);
        var text = $"{_groups.Count:N0} grup · {fileCount:N0} dosya · kazanılabilir {Format.Size(wasted)}";
        if (_deletedCount > 0)
        {
            text += $"   |   Silinen: {_deletedCount:N0} dosya ({Format.Size(_freedBytes)})";
        }
        SummaryText.Text = text;
    }
}
