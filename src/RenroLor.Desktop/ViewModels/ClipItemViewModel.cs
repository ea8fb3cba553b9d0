using Avalonia.Media;
using Avalonia.Media.Imaging;
using RenroLor.Desktop.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One line in the Activity list.</summary>
public sealed class ActivityItem
{
    public ActivityItem(DateTime time, ActivityKind kind, string text)
    {
        // Formatted once, as short time in the current culture, so a later culture change does not
        // reformat existing rows.
        Time = time.ToString("t", CultureInfo.CurrentCulture);
        Kind = kind;
        Text = text;
    }

    public string Time { get; }
    public ActivityKind Kind { get; }
    public string Text { get; }

    public bool IsClip => Kind == ActivityKind.Clip;
    public bool IsMoment => Kind == ActivityKind.Moment;
    public bool IsRecording => Kind == ActivityKind.Recording;
    /// <summary>
    /// Warnings and errors share one flag so the list can style both the same way.
    /// </summary>
    public bool IsProblem => Kind is ActivityKind.Warning or ActivityKind.Error;
    public bool IsInfo => Kind == ActivityKind.Info;
}

/// <summary>One clip in the library, with the handful of things the list row asks of it.</summary>
public sealed class ClipItemViewModel : ObservableObject
{
    private Bitmap? _thumbnail;
    private ClipFile _file;

    internal ClipItemViewModel(ClipFile file, int paletteIndex, MainViewModel? owner = null)
    {
        _file = file;
        // The brush is fixed at construction by palette index, so the same index always gives the
        // same placeholder.
        Placeholder = Palettes.Gradient(paletteIndex);

        // Each action is the main window's command handed this clip's own file, so there is one
        // implementation of open/move/delete regardless of which page the button is on.
        OpenCommand = new RelayCommand(() => owner?.OpenClipCommand.Execute(this));
        ShowCommand = new RelayCommand(() => owner?.ShowClipCommand.Execute(this));
        DeleteCommand = new RelayCommand(() => owner?.DeleteClipCommand.Execute(this));
        ShareCommand = new RelayCommand(() => owner?.ShareClipCommand.Execute(this));
        LinkCommand = new RelayCommand(() => owner?.CopyLinkCommand.Execute(this));
        FavoriteCommand = new RelayCommand(() => owner?.FavoriteClipCommand.Execute(this));
    }

    /// <summary>
    /// Built without an owner, as in a preview, every one of these does nothing.
    /// </summary>
    public RelayCommand OpenCommand { get; }
    public RelayCommand ShowCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand ShareCommand { get; }
    public RelayCommand LinkCommand { get; }
    public RelayCommand FavoriteCommand { get; }

    /// <summary>The underlying file, replaced when the same clip is read again so its favorite state follows.</summary>
    internal ClipFile File
    {
        get => _file;
        // Set returns true only on a real change; the favorite properties derive from File, so
        // they are raised by hand.
        set { if (Set(ref _file, value)) { Raise(nameof(IsFavorite)); Raise(nameof(FavoriteTip)); } }
    }

    /// <summary>
    /// Missing metadata counts as not a favorite.
    /// </summary>
    public bool IsFavorite => File.Metadata?.Favorite == true;
    public string FavoriteTip => IsFavorite ? "Remove from favorites" : "Add to favorites (kept forever)";

    /// <summary>Where the clip's events are along its length; empty when the length is unknown or there are no events.</summary>
    public System.Collections.Generic.IReadOnlyList<RibbonTick> Ribbon => RibbonTick.For(Events, File.Duration?.TotalSeconds ?? File.Metadata?.Seconds ?? 0);

    public bool HasRibbon => Events.Count > 0;

    public string Path => File.Path;
    public string Game => File.Game;

    /// <summary>The file name without its extension, with underscores read as spaces.</summary>
    public string Title => System.IO.Path.GetFileNameWithoutExtension(File.Path).Replace('_', ' ');

    /// <summary>The title from the clip's metadata, empty when there is none.</summary>
    public string Summary => File.Metadata?.Title ?? "";
    /// <summary>
    /// An empty metadata title counts as no summary, so Caption falls back to the size alone; title
    /// "Ace" with Size "12 MB" reads "Ace · 12 MB".
    /// </summary>
    public bool HasSummary => Summary.Length > 0;

    /// <summary>True for clips the engine made on its own, so those lists can say so at a glance.</summary>
    public bool IsAutomatic => File.Metadata?.IsAutomatic == true;

    /// <summary>True for clips marked as voice clips in their metadata.</summary>
    public bool IsVoice => File.Metadata?.IsVoice == true;

    /// <summary>What the clip is about, and how big it is; the description wins whenever there is one.</summary>
    public string Caption => HasSummary ? Summary + " · " + Size : Size;

    /// <summary>
    /// A clip without metadata gets a new empty list on every read, so callers never handle null.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<ClipEvent> Events => File.Metadata?.Events ?? new System.Collections.Generic.List<ClipEvent>();

    public string When => Format.When(File.Created);
    public string Size => Format.Bytes(File.Bytes);
    /// <summary>
    /// Empty when the length is unknown, so the row shows nothing rather than a zero.
    /// </summary>
    public string Duration => File.Duration is { } d ? Format.Duration(d) : "";

    /// <summary>Shown until the thumbnail arrives.</summary>
    public IBrush Placeholder { get; }

    public string Initials => Format.Initials(File.Game);

    /// <summary>The clip's thumbnail; null until it arrives.</summary>
    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        // HasThumbnail reads the field, so it is raised only when the bitmap actually changes.
        set { if (Set(ref _thumbnail, value)) Raise(nameof(HasThumbnail)); }
    }

    public bool HasThumbnail => _thumbnail is not null;
}
