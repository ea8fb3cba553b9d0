using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RenroLor.Desktop.Services;
using Avalonia.Threading;

namespace RenroLor.Desktop.ViewModels;

// The app's tray of what it has to say: a bounded history plus the toasts coasting
// along the top of the window.
public sealed class NotificationsViewModel : ObservableObject
{
    static readonly TimeSpan PopUpFor = TimeSpan.FromSeconds(6);
    const int MaxPopUps = 3;
    const int LatestCount = 4;
    readonly DesktopSettings _desktop;
    readonly string? _file;
    readonly Action _saveSettings;
    DispatcherTimer? _popUpTimer;
    DispatcherTimer? _saveTimer;
    bool _isOpen;

    public ObservableCollection<NoticeItem> History { get; } = new();
    public ObservableCollection<NoticeItem> PopUps { get; } = new();

    // The freshest entries, kept as their own list so a bound panel only changes when
    // they do.
    public ObservableCollection<NoticeItem> Latest { get; } = new();

    internal NotificationsViewModel(DesktopSettings desktop, string? file, Action saveSettings)
    {
        _desktop = desktop;
        _file = file;
        _saveSettings = saveSettings;
        // Without a file there is no persistence: history starts empty and changes never schedule
        // a save.
        if (file != null)
            foreach (NoticeRecord record in NoticeHistory.Load(file)) History.Add(new NoticeItem(record, this));

        // Only the first kind in NoticeKinds.All gets IsFirst.
        Filters = NoticeKinds.All.Select((kind, i) => new NoticeFilter(kind, i == 0, this)).ToList();
        TogglePanelCommand = new RelayCommand(() => IsOpen = !IsOpen);
        MarkAllReadCommand = new RelayCommand(MarkAllRead, () => Unread > 0);
        ClearCommand = new RelayCommand(Clear, () => History.Count > 0);
        // Fills Latest from the loaded history before anything is bound.
        RefreshLatest();
    }

    public IReadOnlyList<NoticeFilter> Filters { get; }
    public RelayCommand TogglePanelCommand { get; }
    public RelayCommand MarkAllReadCommand { get; }
    public RelayCommand ClearCommand { get; }

    // Asked when an item is acted on.
    internal event Action<NoticeItem>? Opened;

    // The master switch for the whole tray: off silences the drawer, the bell badge and
    // every toast, without losing the kinds chosen below it.
    public bool On
    {
        get => _desktop.Notices.On;
        set
        {
            if (_desktop.Notices.On == value) return;
            _desktop.Notices.On = value;
            // Only the toasts go; history is kept.
            if (!value) PopUps.Clear();
            _saveSettings();
            Raise();
            // Every filter's IsEnabled follows this switch, so each has to re-raise it.
            foreach (NoticeFilter f in Filters) f.Refresh();
        }
    }

    // The same switch felt in game: left on, notifications keep coming through while
    // fullscreen.
    public bool OverGame
    {
        get => _desktop.GameNotifications;
        set
        {
            if (_desktop.GameNotifications == value) return;
            _desktop.GameNotifications = value;
            _saveSettings();
            Raise();
        }
    }

    // Whether a kind may appear at all, toast or history: the master switch and its own.
    internal bool Allows(NoticeKind kind) => _desktop.Notices.Allows(kind);
    internal bool IsKindOn(NoticeKind kind) => _desktop.Notices.IsOn(kind);

    internal void SetKind(NoticeKind kind, bool on)
    {
        if (_desktop.Notices.IsOn(kind) == on) return;
        _desktop.Notices.Set(kind, on);
        // Losing a kind silences it now: its pop-ups come down with it rather than
        // lingering to explain what the setting just ruled out.
        if (!on)
            foreach (NoticeItem p in PopUps.Where(p => p.Kind == kind).ToList()) PopUps.Remove(p);
        _saveSettings();
        KindChanged?.Invoke(kind);
    }

    // Each switch re-reads its own state when its kind changes.
    internal event Action<NoticeKind>? KindChanged;

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Set reports false when nothing changed. Closing the drawer counts as having seen
            // everything.
            if (!Set(ref _isOpen, value)) return;
            if (!value) MarkAllRead();
        }
    }

    public int Unread => History.Count(n => n.IsUnread);
    public bool HasUnread => Unread > 0;

    // "9+" keeps the badge a fixed width; the drawer shows the real number.
    public string UnreadText => Unread > 9 ? "9+" : Unread.ToString(CultureInfo.InvariantCulture);

    public bool HasHistory => History.Count > 0;
    public bool HasNoHistory => History.Count == 0;
    public string BellTip => HasUnread ? $"Notifications · {Unread} new" : "Notifications";

    internal NoticeItem Add(NoticeKind kind, string title, string text, string? target = null,
        DateTimeOffset? at = null)
    {
        var item = new NoticeItem(new NoticeRecord
        {
            Time = at ?? DateTimeOffset.Now,
            Kind = NoticeKinds.Id(kind),
            Title = title,
            Text = text,
            Target = target,
            // Something already on screen isn't an event the user has missed.
            Read = IsOpen
        }, this);

        // Newest first. History holds at most 60 entries, and the oldest fall off the end.
        History.Insert(0, item);
        while (History.Count > 60) History.RemoveAt(History.Count - 1);
        Changed();
        return item;
    }

    internal void PopUp(NoticeItem item)
    {
        item.Until = DateTime.UtcNow + PopUpFor;
        // Showing an item again moves it to the top with a fresh deadline rather than duplicating
        // it. Past three, the oldest toast at the end is dropped.
        PopUps.Remove(item);
        PopUps.Insert(0, item);
        while (PopUps.Count > MaxPopUps) PopUps.RemoveAt(PopUps.Count - 1);

        // One timer is shared by all toasts and created on first use. It ticks every 500 ms, so a
        // toast can outlive its deadline by up to half a second.
        if (_popUpTimer == null)
        {
            _popUpTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _popUpTimer.Tick += (_, _) => ExpirePopUps();
        }
        _popUpTimer.Start();
    }

    internal void KeepPopUps()
    {
        // Every toast gets at least three more seconds from now.
        DateTime until = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        // Only ever extends: a deadline that is already later stays as it is.
        foreach (NoticeItem popUp in PopUps)
            if (popUp.Until < until) popUp.Until = until;
    }

    internal void Dismiss(NoticeItem item) => PopUps.Remove(item);
    internal void ClearPopUps() => PopUps.Clear();

    // Read is stored rather than computed per card, so when that changes the summary has
    // to be told.
    internal void Recount() => Changed();

    internal void Open(NoticeItem item)
    {
        PopUps.Remove(item);
        item.IsUnread = false;
        // If the drawer was open, closing it also marks everything read.
        IsOpen = false;
        // Clearing one item's dot raises only that item's property, so the summary needs telling
        // here.
        Changed();
        Opened?.Invoke(item);
    }

    void ExpirePopUps()
    {
        DateTime now = DateTime.UtcNow;
        // The due items are copied out first, because removing them while enumerating PopUps would
        // throw. The timer stops once nothing is left and PopUp restarts it.
        foreach (NoticeItem item in PopUps.Where(p => p.Until <= now).ToList()) PopUps.Remove(item);
        if (PopUps.Count == 0) _popUpTimer?.Stop();
    }

    internal void MarkAllRead()
    {
        // With nothing unread, this skips the notifications and the save.
        if (!History.Any(n => n.IsUnread)) return;
        foreach (NoticeItem item in History) item.IsUnread = false;
        Changed();
    }

    void Clear()
    {
        History.Clear();
        PopUps.Clear();
        Changed();
    }

    void Changed()
    {
        RefreshLatest();
        Raise(nameof(Unread));
        Raise(nameof(HasUnread));
        Raise(nameof(UnreadText));
        Raise(nameof(HasHistory));
        Raise(nameof(HasNoHistory));
        Raise(nameof(BellTip));
        MarkAllReadCommand.NotifyCanExecuteChanged();
        ClearCommand.NotifyCanExecuteChanged();

        // This is a debounce: each change restarts a one-second timer, so a burst of changes
        // writes the file once, a second after the last.
        if (_file == null) return;
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _saveTimer.Tick += (_, _) =>
            {
                _saveTimer.Stop();
                SaveHistory();
            };
        }
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    // Rebuilds only when the first few entries actually differ, so the bound list
    // animates real arrivals rather than every mark-as-read.
    void RefreshLatest()
    {
        var fresh = History.Take(LatestCount).ToList();
        // Compared item by item in order; an unchanged head leaves Latest untouched.
        if (fresh.SequenceEqual(Latest)) return;
        Latest.Clear();
        foreach (NoticeItem item in fresh) Latest.Add(item);
    }

    internal void SaveHistory()
    {
        if (_file == null) return;
        // File and permission failures are swallowed. History stays in memory, and the next change
        // tries to save again.
        try { NoticeHistory.Save(_file, History.Select(n => n.Record)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

// One entry in the tray. It is rebuilt almost never: marking it read just clears the
// dot, which reads straight off Record.
public sealed class NoticeItem : ObservableObject
{
    internal NoticeItem(NoticeRecord record, NotificationsViewModel owner)
    {
        Record = record;
        // An id that no kind recognises shows as an update.
        Kind = NoticeKinds.FromId(record.Kind) ?? NoticeKind.Update;
        OpenCommand = new RelayCommand(() => owner.Open(this));
        DismissCommand = new RelayCommand(() => owner.Dismiss(this));
    }

    internal NoticeRecord Record { get; }

    // When this pop-up stops being worth showing.
    internal DateTime Until { get; set; }

    public NoticeKind Kind { get; }
    public string Title => Record.Title;
    public string Text => Record.Text;
    public bool HasText => Record.Text.Length > 0;
    public string? Target => Record.Target;

    public string KindLabel => Kind switch
    {
        NoticeKind.FriendRequest => "FRIEND REQUEST",
        NoticeKind.Friends => "FRIENDS",
        NoticeKind.Clip => "CLIP",
        NoticeKind.Moment => "MOMENT",
        NoticeKind.Squad => "SQUAD",
        NoticeKind.Subscription => "SUBSCRIPTION",
        _ => "UPDATE"
    };

    // "3:42 PM" for today, otherwise date and time.
    public string Time
    {
        get
        {
            DateTimeOffset local = Record.Time.ToLocalTime();
            string clock = local.ToString("t", CultureInfo.CurrentCulture);
            return local.Date == DateTime.Today ? clock : local.ToString("MMM d", CultureInfo.CurrentCulture) + " · " + clock;
        }
    }

    // Stored negated, so an entry saved before it was ever read comes back unread.
    public bool IsUnread
    {
        get => !Record.Read;
        set
        {
            // Assigning the current state raises nothing. The tray's counts are refreshed
            // separately, through Recount.
            if (Record.Read == !value) return;
            Record.Read = !value;
            Raise();
        }
    }

    public StreamGeometry? Icon => Application.Current?.FindResource(Kind switch
    {
        NoticeKind.FriendRequest or NoticeKind.Friends => "IconFriends",
        NoticeKind.Clip => "IconBolt",
        NoticeKind.Moment => "IconSparkle",
        NoticeKind.Squad => "IconSquad",
        NoticeKind.Subscription => "IconStar",
        _ => "IconRefresh"
    }) as StreamGeometry;

    public RelayCommand OpenCommand { get; }
    public RelayCommand DismissCommand { get; }
}

// One switch in the "What to notify you about" list in settings.
public sealed class NoticeFilter : ObservableObject
{
    readonly NotificationsViewModel _owner;

    internal NoticeFilter(NoticeKind kind, bool isFirst, NotificationsViewModel owner)
    {
        Kind = kind;
        IsFirst = isFirst;
        _owner = owner;
        // Only changes to this filter's own kind re-raise IsOn.
        owner.KindChanged += k => { if (k == kind) Raise(nameof(IsOn)); };
    }

    public NoticeKind Kind { get; }
    public bool IsFirst { get; }
    public bool IsNotFirst => !IsFirst;
    public string Label => NoticeKinds.Label(Kind);
    public string Caption => NoticeKinds.Caption(Kind);

    public bool IsOn
    {
        get => _owner.IsKindOn(Kind);
        set
        {
            _owner.SetKind(Kind, value);
            Raise();
        }
    }

    // Follows the master switch.
    public bool IsEnabled => _owner.On;
    internal void Refresh() => Raise(nameof(IsEnabled));
}
