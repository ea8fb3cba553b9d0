using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// Tell the developer something (ADR-053): a card in the Activity pane between the last of this
/// run's entries and Library health. Bugs carry the run's log tail; suggestions don't.
/// </summary>
public sealed class FeedbackViewModel : ObservableObject
{
    private readonly DesktopSettings _desktop;
    private readonly Func<string> _server;
    private readonly Action _save;
    private readonly string? _logFile;
    private readonly HttpClient? _http;

    private string _kind = "bug";
    private string _title = "";
    private string _text = "";
    private string _contact = "";
    private bool _includeLog = true;
    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    private IReadOnlyList<FeedbackReportView> _reports = Array.Empty<FeedbackReportView>();

    internal FeedbackViewModel(DesktopSettings desktop, Func<string> server, Action save, string? logFile, HttpClient? http = null)
    {
        _desktop = desktop;
        _server = server;
        _save = save;
        _logFile = logFile;
        _http = http;
        // SendAsync runs without being awaited and reports how it went through Message.
        SendCommand = new RelayCommand(() => _ = SendAsync(), CanSend);
        OpenBoardCommand = new RelayCommand(() =>
        {
            // A fresh client each time, so the board link follows whatever server is set now, in
            // both the action and its guard.
            var board = Client().BoardUrl;
            if (board is { Length: > 0 }) Shell.Open(board);
        }, () => Client().BoardUrl.Length > 0);

        // Reports load at start only with a log file and at least one report sent before.
        if (logFile is not null && _desktop.SentReports.Count > 0) _ = LoadAsync();
    }

    public RelayCommand SendCommand { get; }

    public RelayCommand OpenBoardCommand { get; }

    private FeedbackClient Client() => new(_server(), _http);

    /// <summary>
    /// Radios, not the toggle switch StyleSheet knows: a switch is for an on/off setting, and
    /// "what kind of note is this" was the first place the repeat pass saw it used as a choice.
    /// </summary>
    public bool KindBug { get => _kind == "bug"; set { if (value) SetKind("bug"); } }
    /// <summary>
    /// Setters ignore false: clearing a radio is not a choice, only the one being checked sets the
    /// kind.
    /// </summary>
    public bool KindChange { get => _kind == "change"; set { if (value) SetKind("change"); } }
    public bool KindDesign { get => _kind == "design"; set { if (value) SetKind("design"); } }
    public bool KindOther { get => _kind == "other"; set { if (value) SetKind("other"); } }

    /// <summary>The canonical key the drafts name ("bug" · "change" · "design" · "other").</summary>
    internal string Kind => _kind;

    private void SetKind(string kind)
    {
        if (_kind == kind) return;
        _kind = kind;
        // The four radios, IsBug and TextHint all read _kind, so each has to be raised.
        Raise(nameof(KindBug));
        Raise(nameof(KindChange));
        Raise(nameof(KindDesign));
        Raise(nameof(KindOther));
        Raise(nameof(IsBug));
        Raise(nameof(TextHint));
    }

    public bool IsBug => _kind == "bug";

    /// <summary>The text box's prompt names what the chosen kind asks for, the way dev.ckpt's did.</summary>
    public string TextHint => _kind switch
    {
        "bug" => "What happened, what you expected, and how to make it happen again",
        "change" => "What you'd like RenroLor to do, and why",
        "design" => "What you'd change about how it looks or feels",
        _ => "What's on your mind",
    };

    public string Title { get => _title; set { if (Set(ref _title, value)) SendCommand.NotifyCanExecuteChanged(); } }

    public string Text { get => _text; set { if (Set(ref _text, value)) SendCommand.NotifyCanExecuteChanged(); } }

    public string Contact { get => _contact; set => Set(ref _contact, value); }

    public bool IncludeLog { get => _includeLog; set => Set(ref _includeLog, value); }

    public string SystemCaption => $"RenroLor {UpdateFeed.CurrentVersion} and your Windows version go with it, so the developer knows what it happened on.";

    public string? Message
    {
        get => _message;
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }

    public bool HasMessage => _message is not null;

    public bool MessageIsError
    {
        get => _messageIsError;
        private set => Set(ref _messageIsError, value);
    }

    /// <summary>Every report this machine made, with whatever the developer has said on each.</summary>
    public IReadOnlyList<FeedbackReportView> Reports => _reports;

    public bool HasReports => _reports.Count > 0;

    /// <summary>
    /// At least 10 characters once trimmed, so padding spaces don't count; _busy blocks a second
    /// send while one is in flight.
    /// </summary>
    private bool CanSend() => !_busy && _text.Trim().Length >= 10;

    internal async Task SendAsync()
    {
        if (!CanSend()) return;
        // Set before the first await so a quick second click cannot send the same report twice.
        _busy = true;
        SendCommand.NotifyCanExecuteChanged();
        Message = null;
        try
        {
            // The log tail goes only with a bug, with IncludeLog on and a log file known;
            // otherwise the draft carries an empty string.
            var log = IsBug && IncludeLog && _logFile is not null ? FeedbackClient.LogTail(_logFile) : "";
            var draft = new FeedbackDraft(_kind, _title.Trim(), _text.Trim(), _contact.Trim(),
                UpdateFeed.CurrentVersion.ToString(), FeedbackClient.SystemLine(), log);
            var sent = await Client().SendAsync(draft);
            MessageIsError = !sent.Ok;
            if (!sent.Ok)
            {
                Message = sent.Message;
                return;
            }
            Message = $"Sent as report #{sent.Id}. Thank you! The developer's answer shows up here.";
            // Only a report with both an id and a secret can be asked about later, so only those
            // are kept, the secret stored protected.
            if (sent.Id > 0 && sent.Secret.Length > 0)
            {
                _desktop.SentReports.Add(new SentReport { Id = sent.Id, Secret = Online.Protect(sent.Secret), Title = draft.Title, Sent = DateTimeOffset.Now });
                // Keeps the newest 50: with 53 stored, the oldest 3 are dropped.
                if (_desktop.SentReports.Count > 50) _desktop.SentReports.RemoveRange(0, _desktop.SentReports.Count - 50);
                _save?.Invoke();
            }
            // Cleared only after a successful send, so a failure leaves the draft to retry; an
            // empty Text also disables Send.
            Title = "";
            Text = "";
            await LoadAsync();
        }
        finally
        {
            // Runs on every exit, including the early return on failure, so Send comes back on.
            _busy = false;
            SendCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Every report this machine made (machine-locked), with whatever we have said on each.</summary>
    internal async Task LoadAsync()
    {
        var mine = _desktop.SentReports
            .Select(r => (r.Id, Secret: Online.Unprotect(r.Secret) ?? ""))
            .Where(r => r.Secret.Length > 0)
            .ToList();
        if (mine.Count == 0) return;
        var (ok, reports) = await Client().MineAsync(mine);
        // On failure the card keeps the list it already showed.
        if (ok) Show(reports);
    }

    /// <summary>Fill the card from a whole report list.</summary>
    internal void Show(IReadOnlyList<FeedbackReport> reports)
    {
        _reports = reports.Select(r => new FeedbackReportView(r)).ToList();
        Raise(nameof(Reports));
        Raise(nameof(HasReports));
    }
}

/// <summary>One report this machine made, for the card: what it was called, where it stands, the answer.</summary>
public sealed class FeedbackReportView
{
    internal FeedbackReportView(FeedbackReport report)
    {
        Kind = report.KindLabel.ToUpperInvariant();
        Title = $"#{report.Id} · {report.Title}";
        // "New" means the developer has not read it at all, which is the first thing a sender wants
        // to know. Once it has been read, we say where it has got to, and say it is public knowledge.
        Status = report.Status == "new"
            ? "Sent, not read yet"
            : report.Listed ? $"{report.StatusLabel} · on the board" : report.StatusLabel;
        Reply = report.Reply;
        Closed = report.Closed;
        // Local time in the user's culture, month and day only.
        Sent = report.Sent.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture);
    }

    public string Kind { get; }
    public string Title { get; }
    public string Status { get; }

    /// <summary>What the developer has said back, if they have said anything.</summary>
    public string? Reply { get; }
    public bool HasReply => Reply is not null;
    public bool Closed { get; }
    public string Sent { get; }
}
