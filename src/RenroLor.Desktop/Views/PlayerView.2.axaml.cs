/*
 * Connects a timeline track, a row canvas and a row-label column to a PlayerViewModel, and turns
 * user input into calls on that view model. When the DataContext changes, the view subscribes to
 * the view model's property changes. An ActiveGroup change hands the rows to the track and labels
 * and starts a 50 ms timer, which keeps the visible window, the navigator and the playhead in step
 * with the scroll offset and the playback position. Size changes call ApplyLayout, which rebuilds
 * the coloured row strips and reloads the clips. Right-clicking a clip opens a context menu that
 * calls the view model's Menu* commands or opens a details overlay. Play, pause and speed changes
 * drive the track's Velocity.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenroLor.Desktop.ViewModels;
using RenroLor.Desktop.Views.Avatar.Controls.Blocks;
using RenroLor.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using DispatcherTimer = Avalonia.Threading.DispatcherTimer;

namespace RenroLor.Desktop.Views;

public partial class PlayerView : UserControl
{
    private PlayerViewModel? _vm;
    private DispatcherTimer? _timer;
    private bool _isPlaying;
    private bool _userSeeking;
    private ContextMenu? _clipMenu;

    public PlayerView()
    {
        InitializeComponent();
        // Both the canvas and the row panel trigger a full ApplyLayout, so one resize can rebuild
        // the strips more than once.
        _rowCanvas.SizeChanged += (_, _) => ApplyLayout();
        _rowPanel.SizeChanged += (_, _) => ApplyLayout();
        _speed.SelectionChanged += OnSpeedChanged;
        _controlStrip.SizeChanged += (_, _) => UpdateControlLayout();
        // The final true argument makes the wheel handler also receive events that a child control
        // has already marked handled.
        AddHandler(PointerWheelChangedEvent, OnControlStripWheel, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        _track.PointerMoved += (_, e) => {
            // The crosshair follows the pointer only where the ruler can map the position to a
            // time; elsewhere the cursor is cleared.
            var (ok, _, sec) = _track.Ruler.TryAt(e.GetPosition(_track)); _track.Cursor = ok ? new Cross(sec) : null; };
        _track.PointerExited += (_, _) => _track.Cursor = null;
        _track.ClipRightClicked += OnTrackClipRightClicked;
        // The drag is started without being awaited; when there is no view model, the discard gets
        // a completed task instead.
        _track.ClipMoved += (clip, sec) => _ = (_vm?.DragClipAsync(clip, sec) ?? Task.CompletedTask);
    }

    // ---- Track context menu -------------------------------------------------

    private void OnTrackClipRightClicked(MatchClip? clip, TrackClipView? anchor, int mode)
    {
        if (_vm is null || anchor is null) return;

        // A second right click while the menu is open only closes it and builds no new menu.
        if (BuildMenuIfOpen()) return;   // already open: this click closed it

        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom,
                                     VerticalOffset = 4 };
        _clipMenu = menu;
        // Raises a right-button release on the clip view, built from the stored press, so its
        // release handler clears the pressed and maybe-click flags (or ends a drag) as if the
        // button had come up.
        if (clip is not null && anchor.LastDown != default)
            anchor.RaiseEvent(new PointerReleasedEventArgs(anchor, anchor.LastDown.Pointer, (Visual?)TopLevel.GetTopLevel(this)
                ?? anchor, anchor.LastDown.GetPosition(null), anchor.LastDown.Timestamp, anchor.LastDown.GetCurrentPoint(anchor).Properties,
                Avalonia.Input.KeyModifiers.None, MouseButton.Right));

        // Clips without a group, or a right click with no clip, share the "__single__" group key
        // for the hide and show-all items.
        string group = clip?.ShowGroup ?? "__single__";
        // Each item gets a check icon only when its option is active; a click closes the menu
        // before running the action.
        void add(string text, bool check, Action act)
        {
            var mi = new MenuItem { Header = text, Icon = check ? new PathIcon {
                Data = (Geometry)this.FindResource("IconCheck")!, Width = 11, Height = 11,
                Foreground = (IBrush)this.FindResource("AccentBrush")! } : null };
            mi.Click += (_, _) => { menu.Close(); act(); };
            menu.Items.Add(mi);
        }

        // Chip clips get per-chip and per-kind commands. All other clips get per-clip and
        // per-group commands, and the check marks reflect the matching active state.
        object? kind = (clip?.Data as Chip)?.Kind;
        if (kind is { } k)
        {
            add("Show exactly on track [Alt]", _vm.IsClipActive(clip!), () => _vm.MenuSelectChip(clip!, k));
            add("Show nothing [Shift]", false, () => _vm.MenuHideChip(clip!, k));
            add("Show all of the same type [Ctrl]", _vm.IsKindActive(k), () => _vm.MenuSelectKind(k));
        }
        else
        {
            add("Show exactly on track [Alt]", clip is not null && _vm.IsClipActive(clip), () => _vm.MenuSelectClip(clip!));
            add("Show nothing [Shift]", false, () => _vm.MenuHideGroup(group));
            add("Show all [Ctrl]", _vm.IsGroupActive(group), () => _vm.MenuSelectGroup(group));
        }

        // The info and delete items are added only when an actual clip was clicked.
        if (clip is not null)
        {
            menu.Items.Add(new MenuItem { Header = "Show full info", Icon = new PathIcon { Data = (Geometry)this.FindResource("IconInfo")!,
                Width = 11, Height = 11, Foreground = (IBrush)this.FindResource("AccentBrush")! } });
            ((MenuItem)menu.Items[menu.Items.Count - 1]!).Click += (_, _) => { menu.Close(); ShowInfoOverlay(clip!, anchor); };
            menu.Items.Add(new MenuItem { Header = "Delete from project" });
            ((MenuItem)menu.Items[menu.Items.Count - 1]!).Click += (_, _) => { menu.Close(); _vm.MenuDeleteClip(clip); };
        }
        menu.Open();
    }

    // Close an already-open clip context menu when right clicking elsewhere on the track.
    private bool BuildMenuIfOpen()
    {
        if (_clipMenu is { IsOpen: true } m)
        { m.Close(); return true; }
        return false;
    }

    private TimeSegment? _overlaySegment;

    private void ShowInfoOverlay(MatchClip clip, Avatar.Controls.Blocks.TrackClipView anchor)
    {
        // The overlay keeps the segment so that copying and link clicks later read the same
        // details; it is null when the clip's data is not a TimeSegment.
        _overlaySegment = clip.Data as TimeSegment;
        while (_namesPanel.Children.Count > 1) _namesPanel.Children.RemoveAt(1);
        if (_overlaySegment?.Details is IReadOnlyDictionary<string, JsonElement> d)
        {
            // Each line shows only the formatted key; the JSON value is not displayed.
            foreach (var p in d)
                _namesPanel.Children.Add(new TextBlock { Text = _friendlyKeyValueLine(p.Key), Foreground = new SolidColorBrush(Color.Parse("#7FB7FF")), FontWeight = FontWeight.SemiBold, FontSize = 12 });
        }
        ApplyInfoLayout();
        _infoPopup.Show();
        // Labels are localized after the popup is shown, so expanders in the new content are
        // reached by the visual-tree walk.
        LocalizeLabels();
    }

    private void LocalizeLabels()
    {
        var lic = Tr.T(this, "Application");
        var st = Tr.T(this, "Styles");
        var pt = Tr.T(this, "Person_Types");
        var everything = App.Tr.All();

        void walk(Avalonia.Controls.Control c)
        {
            // For each expander, the label type picks the category title: Style uses the Styles
            // title, Species uses Person_Types, and anything else uses Application. Each language
            // that has a table and a non-empty hit adds a tip under its code.
            if (c is LicenseExpander exp)
            {
                var (typ, val) = Tr.Core(exp.Label);
                string cat = typ == Tr.Type.Style ? st.Trim() : typ == Tr.Type.Species ? pt.Trim() : lic.Trim();
                foreach (var (code,t) in Tr.LANGS)
                {
                    if (!everything.TryGetValue(t, out var bk)) continue;
                    string hit = Tr.Lookup(bk, cat, val);
                    if (string.IsNullOrEmpty(hit)) continue;
                    exp._tips[code] = hit;
                }
                exp.LocalizeLabel();
            }
            // The walk does not go below a TickBar; every other control, expanders included, has
            // its children visited.
            if (c is TickBar)
                return;
            foreach (var ch in c.GetVisualChildren())
                if (ch is Avalonia.Controls.Control cc) walk(cc);
        }
        walk(this);
    }


    private void OnClosePopup(object? sender, RoutedEventArgs e)
    {
        _infoPopup!.IsOpen = false;
    }

    private void OnCopyDetails(object? sender, RoutedEventArgs e)
    {
        if (_overlaySegment?.Details is null) return;
        // The copied text uses the same key-only lines as the overlay, one per line.
        var text = string.Join("\n", _overlaySegment.Details.Select(p => _friendlyKeyValueLine(p.Key)));
        Avalonia.Input.Platform.IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        // The clipboard write is not awaited, so any failure is not reported here.
        _ = clipboard.SetTextAsync(text);
    }

    private void OnDetailLinkClicked(object? sender, RoutedEventArgs e)
    {
        LicenseExpander ex = Tr.Links(_infoPopup);
        if (ex is null || ex.Licenses is null) return;
        var seg = _overlaySegment;
        if (seg?.Details is null) return;

        // The label is rewritten only when the detail under the pending label is a JSON object
        // with a string "title" and Tr.Pending is set. For example, a title "Alpha" gives the
        // label Pending followed by a space and "Alpha".
        if (seg.Details.TryGetValue(ex._pendingLabel, out var detail) && detail.ValueKind == JsonValueKind.Object)
        {
            var pending = Tr.Pending;
            if (pending != null && detail.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
                ex.Label = $"{pending} {title.GetString()}";
        }
    }

    /// <summary>
    /// Keeps the text after the last '/' and turns underscores into spaces: "meta/first_seen"
    /// becomes "first seen". A key with no '/' is kept whole.
    /// </summary>
    private static string _friendlyKeyValueLine(string raw)
        => raw.Split('/')[^1].Replace('_', ' ');

    private void SetLibrary(object? l)
    {
        if (_vm is null) return;
        _vm.Project.Library = l as Library;
        // Clearing the library also clears the skin tables, and the ruler is given the same
        // reference the project holds.
        _vm.Project.SkinTables = l is null ? null : App.Tr.All();
        _track.Ruler.SkinTables = _vm.Project.SkinTables;
        // Reload, no need to restart the app
        Views.Avatar.Controls.Blocks.TrackClipView.LabelMap =
            App.Tr.For(App.Lang) is Dictionary<(string,string), string> m ? m : new();
    }


    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old view model is unsubscribed first so that a swapped DataContext does not leave a
        // second handler running.
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = DataContext as PlayerViewModel;
        if (_vm is null)
        {
            // With no PlayerViewModel the thumbnail player is detached and nothing is subscribed.
            _localThumb.MediaPlayer = null;
            return;
        }

        _vm.PropertyChanged += OnVmPropertyChanged;
        _track.SetProject(_vm.Project);

        _localThumb.MediaPlayer = null;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PlayerViewModel.ActiveGroup):
                // A null ActiveGroup gives an empty row list, so the track and labels are cleared
                // rather than left holding stale rows.
                var rows = _vm!.ActiveGroup?.Rows ?? [];
                _track.Rows = rows; _labels.Rows = rows;
                _track.Canvas = new SourcePlayer.Controls.Blocks.Canvas(_rowCanvas);
                _track.SelectChip = c => _vm!.SetProjectChip(c);
                // StartTimer returns early if a timer already exists, so repeated group changes do
                // not stack timers.
                StartTimer(); break;
            case nameof(PlayerViewModel.Project):
                _track.SetProject(_vm!.Project);
                break;
        }
    }


    private void ApplyLayout()
    {
        if (_vm?.ActiveGroup is not { } g) return;
        var rows = _vm!.ActiveGroup.Rows;

        // The labels take the splitter's width, and the canvas is matched to the track's natural
        // width so the strips line up with the clips.
        _labels.Width = _splitter.ControlW;
        _track.Width = _track.NaturalRowWidth();
        _rowCanvas.Width = _track.Width;

        // Walks backwards so removals do not shift the indices still to be checked; only
        // TrackClipView children survive.
        for (int i = _rowCanvas.Children.Count - 1; i >= 0; i--)
            if (_rowCanvas.Children[i] is not Avatar.Controls.Blocks.TrackClipView)
                _rowCanvas.Children.RemoveAt(i);
        for (int i = 0; i < rows.Length; i++)
        {
            // One 30-pixel strip per row, placed at i*30, is coloured from the row key and falls
            // back to gray.
            var strip = new Avalonia.Controls.Border { Width = _track.Width, Height = 30,
                Background = new Avalonia.Media.SolidColorBrush(RenroLor.Desktop.ColorUtil.Parse(ClipColors.For(rows[i].Key)!, Avalonia.Media.Colors.Gray)) };
            Avalonia.Controls.Canvas.SetLeft(strip, 0); Avalonia.Controls.Canvas.SetTop(strip, (float)(i * 30));
            _rowCanvas.Children.Add(strip);
        }
        _track.SetTotalMs(_vm!.DurationMs);
        _track.SetPhotoInterval(1);
        _track.SetIntroMs(_vm.IntroMs);
        // Uses the group's clips when they form a MatchClip sequence, otherwise all clips from the
        // view model.
        var clips = _vm!.ActiveGroup?.Clips as IEnumerable<MatchClip> ?? _vm.Clips;
        _track.SetClips(clips);
        _labels.Refresh();
        _rowCanvas.InvalidateVisual();
        // Selection is recomputed last, because its box position depends on the ruler state set
        // just above.
        UpdateSelection();
    }

    private void OnSplitterChanged(object? sender, double value)
    {
        _labels.Width = value;
        _track.Width = _track.NaturalRowWidth();
        _rowCanvas.Width = _track.Width;
        UpdateSelection();
    }

    private void StartTimer()
    {
        if (_timer is not null) return;
        // A 50 ms interval gives about 20 updates a second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += (_, _) =>
        {
            if (_vm is null) return;
            if (_track is null) { _timer?.Stop(); return; }
            // Uses the track's own visible width when it is known, otherwise the scroll viewport
            // width.
            var vp = _track.VisibleWidth > 0 ? _track.VisibleWidth : _scroll.Viewport.Width;
            var frac = _track.SetView(_scroll.Offset.X, vp); _navigator.SetViewFraction(frac);
            // While the user is seeking, the view window still follows the scroll, but the
            // playhead is left alone.
            if (_userSeeking) return;
            // The photo interval is 50 pixels' worth of time: at 0.1 s per pixel that is 5 s.
            _track.SetPhotoInterval(_track.Ruler.TimePerPixel * 50);
            // While playing, the position is smoothed through Velocity; while paused, the raw
            // view-model position is used.
            _track.SetPositionSec(_isPlaying ? _track.Velocity.Step(_vm.CurrentPositionSec) : _vm.CurrentPositionSec);
        };
        _timer.Start();
    }


    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (_vm is not null)
        {
            // Removing before adding ensures exactly one subscription, since removing a handler
            // that was never added does nothing.
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
        // Only restarts an existing timer; the first timer is created when ActiveGroup changes.
        _timer?.Start();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // The timer is stopped but kept, so OnLoaded can restart it.
        _timer?.Stop();
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    private void OnPlayPause(object? sender, RoutedEventArgs e)
    {
        if (_vm?.CurrentMedia is null) return;
        // _isPlaying is this view's own flag and is what decides whether to pause or play.
        if (_isPlaying)
        {
            _vm.Pause();
            _track.Velocity.Stop();
            _isPlaying = false;
        }
        else
        {
            _vm.Play();
            // Each Velocity step writes the advanced time back into the view model's position.
            _track.Velocity.Roll(_vm.CurrentPositionSec, () => _vm.CurrentPositionSec = _track.Velocity.Step(_vm.CurrentPositionSec));
            _isPlaying = true;
        }
    }
    private void OnSpeedChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Index 0 is 0.5x, 2 is 2x, 3 is 4x; index 1, no selection (-1) and anything else are 1x.
        // The rate is the factor times 1000, so 2x gives 2000.
        double s = _speed.SelectedIndex switch { 0 => 0.5, 2 => 2.0, 3 => 4.0, _ => 1.0 };
        _track.Velocity.Rate = s * 1000.0;
    }

    private void OnRewind()
    {
        if (_vm?.CurrentMedia is null || _track is null) return;
        // Goes back 5 s, clamped at zero: from 3 s the target is 0.
        double target = Math.Max(0, _track.CurrentSec - 5);
        _vm.CurrentPositionSec = target;
        _track.SetPositionSec(target);
        if (_bTakes.IsChecked != true && target < _vm.FirstClipStartSec) _vm.CurrentPositionSec = target;
    }

    private void OnSeek(double seconds)
    {
        // Seeks are ignored when no media is loaded.
        if (_vm?.CurrentMedia is null) return;
        _vm.CurrentPositionSec = seconds;
    }

    private void OnToggleMute(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_vm is null) return;
        _vm.IsMuted = !_vm.IsMuted;
    }

    private void OnSeekRequested(double seconds)
    {
        OnSeek(seconds);
    }

    private void UpdateSelection()
    {
        // With no selected clip, the chip list is hidden and the selection box and tint are
        // cleared.
        if (_vm?.SelectedClip is not MatchClip clip)
        {
            _chipList.IsVisible = false;
            _track.Selection.R = null;
            _track.Selection.Tint = null;
            return;
        }
        // The chip list is shown for a chip selection or for a clip with more than one item.
        _chipList.IsVisible = _vm.SelectedClip.Data is Chip || clip.Items.Count > 1;
        // Look up the row the clip sits on and use that row key to colour selection handles.
        var row = _vm.ActiveGroup?.Rows.FirstOrDefault(r => r.Clips.Contains(clip))?.Key;
        // The clip's style colour wins; otherwise the colour of the row that contains the clip is
        // used, with an empty key when no row has it.
        string? tint = ClipColors.For(clip.Style) ?? ClipColors.For(row ?? "");
        // Byte channels are scaled to 0..1: 255 becomes 1.0 and 128 about 0.502, with alpha fixed
        // at 1.
        _track.Selection.Tint = tint is null ? null :
            new RenroLor.Desktop.ColorUtil.Rgba { R = RenroLor.Desktop.ColorUtil.Parse(tint).R / 255f,
                G = RenroLor.Desktop.ColorUtil.Parse(tint).G / 255f,
                B = RenroLor.Desktop.ColorUtil.Parse(tint).B / 255f, A = 1 };
        if (_vm!.Selection is { } ch)
        {
            // Show the picked chip boxed with its own style/direction (header-meta chips have none).
            int idx = Math.Max(0, clip.Items.IndexOf(ch));
            double x = _track.Ruler.SecToX(clip.Items[0].TimeSec);
            double right = _track.Ruler.SecToX(clip.Items[^1].SecAt(idx));
            _track.Selection.SetChip(x, clip.Top, right - x, clip.Bottom - clip.Top,
                ch.Style is { Length: > 0 } s ? ClipColors.For(s) : null,
                ch.Style is not null && ch.Detail is "closing" or "opening" ? ch.Detail : null);
        }
    }

    private void ApplyInfoLayout() => _infoPopup.SetLayout(_overlay, _popupScroll, _popupContent, _namesPanel, UpdatePlayerUI);
    /// <summary>
    /// With zero items nothing opens; one item shows "detail", and more show "details".
    /// </summary>
    private void ShowPopup() { int n = _popupContent.ItemsSource?.Cast<object>().Count() ?? 0; if (n == 0) return; _popupBadgeText.Text = n == 1 ? "detail" : "details"; ApplyInfoLayout(); _infoPopup.Show(); }
    private void OpenPopup() => ShowPopup();
    private void ClosePopup(object? sender, RoutedEventArgs e) => _infoPopup.Close();
    /// <summary>
    /// Any exception during the redraw is discarded.
    /// </summary>
    private void OnAfterUpdate() { try { _track?.InvalidateVisual(); _rowCanvas?.InvalidateVisual(); _labels?.Refresh(); } catch { } }
    /// <summary>
    /// Posting queues the call to run after the current tap has been handled.
    /// </summary>
    void OnWitnessClick(object? s, Avalonia.Input.TappedEventArgs e) => Dispatcher.UIThread.Post(() => _vm?.WitnessSelected());
    /// <summary>
    /// Layout errors here are swallowed, unlike the direct ApplyLayout calls from the size
    /// handlers.
    /// </summary>
    private void ApplyEmbeddedList() { try { ApplyLayout(); } catch { } }

}
