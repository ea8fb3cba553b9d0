/*
 * Hosts the notice pop-ups and history drawer, imports files dropped on the window, keeps closing
 * from quitting unless told to, and acts as the app's dialog provider. The constructor wires item
 * templates and pointer handlers. When a MainViewModel becomes the DataContext, the window
 * subscribes to its plan's look and repaints the accent, washes and backdrop. Every single-file
 * picker goes through OpenAsync, which yields a local path or null. Closing is cancelled until
 * AllowClose has been called.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class MainWindow : Window, IAppDialogs
{
    /// <summary>
    /// Set only by AllowClose; while it is false, OnClosing cancels every close.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// The view model already subscribed to, so a repeated DataContextChanged with the same model
    /// adds no second LookChanged handler.
    /// </summary>
    private MainViewModel? _joined;

    public MainWindow()
    {
        InitializeComponent();
        // Each realized notice gets its control from BuildNoticeCard, and each history row from
        // BuildNoticeRow.
        PopUpStack.ItemTemplate = new FuncDataTemplate<NoticeItem>((_, _) => BuildNoticeCard());
        // A pop-up under the pointer stays while it is read.
        PopUpStack.PointerMoved += (_, _) => (DataContext as MainViewModel)?.Notifications.KeepPopUps();
        NoticeHistory.ItemTemplate = new FuncDataTemplate<NoticeItem>((_, _) => BuildNoticeRow());
        // The layer behind the open drawer: a click outside it closes it.
        NoticeDismiss.PointerPressed += (_, _) =>
        {
            if (DataContext is MainViewModel main) main.Notifications.IsOpen = false;
        };
        DataContextChanged += (_, _) => JoinLook();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    // A clip or a detection pack dropped on the window, as the Clips and Games pages invite.
    private void OnDrop(object? sender, DragEventArgs e)
    {
        // The drop is ignored when there is no main view model or no file with a local path.
        if (DataContext is not MainViewModel main || e.DataTransfer.TryGetFile()?.TryGetLocalPath() is not { } path) return;
        // Not awaited, so the drop handler returns at once; exceptions from the import are not
        // observed here.
        _ = main.ImportFileAsync(path);
    }

    /// <summary>Lets the next Close really close; until then closing hides to the tray.</summary>
    internal void AllowClose() => _allowClose = true;

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_allowClose) return;
        // The close is cancelled even when quitting, because the quit is left to App.QuitAsync.
        // When the DataContext is not a MainViewModel, the window hides.
        e.Cancel = true;
        if (DataContext is MainViewModel { DesktopSettings.CloseToTray: false } main)
            _ = ((App)Application.Current!).QuitAsync();
        else
            Hide();
    }

    // The backdrop follows the plan's look: accent, adaptive washes, motion.
    private void JoinLook()
    {
        if (DataContext is not MainViewModel main || ReferenceEquals(main, _joined)) return;
        _joined = main;
        main.Plan.LookChanged += ShowLook;
        // The current look is applied at once instead of waiting for the first LookChanged.
        ShowLook(main.Plan.Look);
    }

    private void ShowLook(ThemeLook look)
    {
        AccentThemes.ApplyAccent(look.Accent);
        AdaptiveLook.ApplyWashes(look.Accent);
        Backdrop.Show(look);
    }

    /// <summary>
    /// The native handle, or 0 when the platform gives none.
    /// </summary>
    public nint WindowHandle => TryGetPlatformHandle()?.Handle ?? 0;

    public Task<string?> PickClipAsync() =>
        OpenAsync("Choose a clip", new FilePickerFileType("Videos") { Patterns = ["*.mp4", "*.mov", "*.mkv", "*.webm"] });

    public Task<string?> PickFrameSourceAsync() =>
        OpenAsync("Choose a picture or a video", new FilePickerFileType("Pictures and videos")
        {
            Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.mp4", "*.mov", "*.mkv", "*.webm"],
        });

    public Task<string?> PickZipAsync() =>
        OpenAsync("Choose the update zip", new FilePickerFileType("Zip") { Patterns = ["*.zip"] });

    public Task<string?> PickLogoAsync() =>
        OpenAsync("Choose a logo", new FilePickerFileType("Pictures") { Patterns = ["*.png", "*.jpg", "*.jpeg"] });

    public Task<string?> PickVideoAsync(string title) =>
        OpenAsync(title, new FilePickerFileType("Videos") { Patterns = ["*.mp4", "*.mov", "*.mkv", "*.webm"] });

    public Task<string?> PickPackAsync() =>
        OpenAsync("Choose a detection pack", new FilePickerFileType("Detection packs") { Patterns = ["*" + DetectionPacks.Extension] });

    public async Task<string?> SavePackAsync(string suggestedName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the detection pack",
            SuggestedFileName = suggestedName,
            DefaultExtension = DetectionPacks.Extension.TrimStart('.'),
            FileTypeChoices = [new FilePickerFileType("Detection packs") { Patterns = ["*" + DetectionPacks.Extension] }],
        });
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync(string title, string startFolder)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = Directory.Exists(startFolder) ? await StorageProvider.TryGetFolderFromPathAsync(startFolder) : null,
        });
        // A cancelled picker returns an empty list, which gives null; otherwise only the first
        // folder counts.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<bool> CopyTextAsync(string text)
    {
        // Returns false when no clipboard exists or when setting the text throws one of the two
        // caught exceptions; any other exception propagates.
        if (Clipboard is not { } clipboard) return false;
        try
        {
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    private async Task<string?> OpenAsync(string title, FilePickerFileType type)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [type],
        });
        // A cancel gives null, and so does a file with no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
