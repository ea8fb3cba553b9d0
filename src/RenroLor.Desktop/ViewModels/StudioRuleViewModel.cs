using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// A rule, presented in the words a player would use. Every field reads and
/// writes the rule directly.
/// </summary>
public sealed class StudioRuleViewModel : ObservableObject
{
    private readonly StudioViewModel _owner;
    private bool _isSelected;

    internal StudioRuleViewModel(StudioRule rule, StudioViewModel owner)
    {
        Rule = rule;
        _owner = owner;
        InsertPlayerCommand = new RelayCommand(() => AddWord("{player}"));
        InsertNumberCommand = new RelayCommand(() => AddWord("{number}"));
    }

    internal StudioRule Rule { get; }

    public RelayCommand InsertPlayerCommand { get; }
    public RelayCommand InsertNumberCommand { get; }

    // ---- The name ---------------------------------------------------------

    /// <summary>What people call the rule.</summary>
    public string Name => RuleExplainer.Name(Rule);

    private string? _editName;

    /// <summary>
    /// The name being typed. An empty box means nobody named the rule.
    /// </summary>
    public string EditName
    {
        // The box starts empty for a rule with no suffix, so the name derived from the event is
        // shown as the title but never offered as typed text. The value is cached on first read,
        // so later changes to the rule do not reach the box.
        get => _editName ??= Rule.Suffix.Length == 0 ? "" : Name;
        set
        {
            // The box keeps exactly what was typed, while the rule stores the SectionName form of
            // it. Text that normalizes to the current suffix causes no write and no notice.
            _editName = value ?? "";
            string name = StudioViewModel.SectionName(_editName);
            if (name == Rule.Suffix)
                return;
            Rule.Suffix = name;
            Changed(nameof(Title));
        }
    }

    /// <summary>
    /// What the row says: the type, and then the name when it differs from the type.
    /// </summary>
    public string Title => Name == Label ? Label : Label + " · " + Name;

    // ---- Role -------------------------------------------------------------

    private RuleRole RoleValue =>
        RuleExplainer.Role(Rule, _owner.AllRules, _owner.HasPlayerNames);

    public string RoleText => RuleExplainer.RoleText(RoleValue);
    public bool IsOff => RoleValue == RuleRole.Off;
    public bool IsLeading => RoleValue == RuleRole.Decides;
    public IReadOnlyList<string> Explanation =>
        RuleExplainer.Explain(Rule, _owner.AllRules, _owner.HasPlayerNames, _owner.SampleMs);

    public bool NeedsPlayer => Rule.NeedsPlayer;
    public bool IsMissingPlayer => Rule.NeedsPlayer && !_owner.HasPlayerNames;

    /// <summary>
    /// This only raises notices and never calls the owner's RuleChanged. The role and explanation
    /// depend on every rule and on player names, so they can go stale without this rule being
    /// edited.
    /// </summary>
    internal void Refresh()
    {
        foreach (var name in new[]
        {
            nameof(RoleText), nameof(IsOff), nameof(IsLeading), nameof(Explanation),
            nameof(NeedsPlayer), nameof(IsMissingPlayer), nameof(Title), nameof(Name),
            nameof(MergeText), nameof(TeamLabel), nameof(SampleText), nameof(ForgetText),
        })
            Raise(name);
    }

    private void AddWord(string token)
    {
        string current = Rule.Words.Trim();
        // Tokens are joined with " | ": "kill" becomes "kill | {player}", while an empty rule gets
        // the token alone.
        Words = current.Length == 0 ? token : current + " | " + token;
    }

    // ---- One kill, one clip -----------------------------------------------

    /// <summary>
    /// Whether matches of this rule that fall close together count as one.
    /// </summary>
    public bool CountsOnce
    {
        // Merging is on exactly when a positive merge_ms is present. Turning it on writes 4000 ms,
        // and turning it off removes the setting.
        get => RuleExplainer.Merge(Rule) > 0;
        set
        {
            if (value == CountsOnce)
                return;
            Rule.SetSetting("merge_ms", value ? "4000" : null);
            Changed(nameof(CountsOnce), nameof(MergeSeconds), nameof(MergeText));
        }
    }

    /// <summary>"Count once with the other Elimination rules", said in the player's own words.</summary>
    public string TeamLabel => "Count once with the other " + Label + " rules";

    public double MergeSeconds
    {
        // When merging is off, the value is shown as 1 s rather than 0.
        get => Math.Max(1, RuleExplainer.Merge(Rule) / 1000.0);
        set
        {
            // Values snap to half seconds within 0.5 to 30 s: 2.3 becomes 2500 ms. The slider
            // cannot switch merging on, because it is ignored while CountsOnce is false.
            int ms = (int)Math.Clamp(Math.Round(value * 2) / 2 * 1000, 500, 30000);
            if (!CountsOnce || ms == RuleExplainer.Merge(Rule))
                return;
            Rule.SetSetting("merge_ms", ms.ToString(CultureInfo.InvariantCulture));
            Changed(nameof(MergeSeconds), nameof(MergeText));
        }
    }

    public string MergeText =>
        CountsOnce ? RuleExplainer.Seconds(RuleExplainer.Merge(Rule)) : "Off";

    // ---- Priority ---------------------------------------------------------

    public double Priority
    {
        get => RuleExplainer.Priority(Rule);
        set
        {
            // Priority is a whole number from 0 to 10. The value 1 is stored as no setting at all.
            int priority = (int)Math.Clamp(Math.Round(value), 0, 10);
            if (priority == RuleExplainer.Priority(Rule))
                return;
            Rule.SetSetting("priority", priority == 1
                ? null : priority.ToString(CultureInfo.InvariantCulture));
            Changed(nameof(Priority), nameof(PriorityText));
        }
    }

    public string PriorityText => RuleExplainer.Priority(Rule).ToString(CultureInfo.InvariantCulture);

    // ---- Checking -----------------------------------------------------------

    /// <summary>
    /// Checked this many milliseconds apart. Zero, which is written as nothing
    /// at all, leaves the default.
    /// </summary>
    public double SampleMs
    {
        get => Rule.IntSetting("sample_ms") ?? 0;
        set
        {
            // Values snap to 50 ms steps and are capped at 2000, and anything under 100 becomes 0
            // (unset). For example, 73 rounds to 50 and then to 0.
            int ms = (int)Math.Round(value / 50.0) * 50;
            ms = ms < 100 ? 0 : Math.Min(ms, 2000);
            // Reading the small dial's first tick — 50 — is not a change; it is
            // the same "leave it alone" as the zero at the bottom of the range,
            // and must neither write a setting nor move the readout.
            if (ms == (Rule.IntSetting("sample_ms") ?? 0))
                return;
            Rule.SetSetting("sample_ms", ms == 0 ? null : ms.ToString(CultureInfo.InvariantCulture));
            Changed(nameof(SampleMs), nameof(SampleText));
        }
    }

    public string SampleText =>
        Rule.IntSetting("sample_ms") is { } ms
            ? $"{ms} ms"
            : $"Default ({RuleExplainer.DefaultSampleMs(Rule.Event, _owner.SampleMs)} ms)";

    // ---- Forgetting ---------------------------------------------------------

    /// <summary>
    /// How long this image may stay lost before it is looked for again. Zero, which
    /// is written as nothing at all, is the default.
    /// </summary>
    public double ForgetMs
    {
        get => Rule.IntSetting("forget_ms") ?? 0;
        set
        {
            // Values snap to 100 ms steps within 0 to 10 s. A value of 0 removes the setting.
            int ms = (int)Math.Round(value / 100.0) * 100;
            ms = Math.Clamp(ms, 0, 10000);
            if (ms == (Rule.IntSetting("forget_ms") ?? 0))
                return;
            Rule.SetSetting("forget_ms", ms == 0 ? null : ms.ToString(CultureInfo.InvariantCulture));
            Changed(nameof(ForgetMs), nameof(ForgetText));
        }
    }

    public string ForgetText => Rule.IntSetting("forget_ms") is { } ms and > 0
        ? RuleExplainer.Seconds(ms)
        : "Default";

    // ---- The team tag -----------------------------------------------------

    /// <summary>
    /// Whether a squad or clan tag stuck to a name is ignored when it is read.
    /// </summary>
    public bool SkipTag
    {
        get => Rule.SkipTag;
        set
        {
            if (value == SkipTag)
                return;
            Rule.SetSetting("skip_tag", value ? "true" : null);
            Changed(nameof(SkipTag));
        }
    }

    public bool IsStartPosition => Rule.Position == "start";

    // ---- By image ---------------------------------------------------------

    /// <summary>Whether this rule is recognized by a picture of the screen rather than by reading it.</summary>
    public bool IsImage => Rule.Image is { Length: > 0 } && !IsSound;

    public double ImageMatch
    {
        // A missing or unparseable setting reads as 0.85.
        get => double.TryParse(Rule.Setting("image_match"), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : 0.85;
        set
        {
            // Values are kept to two decimals within 0.5 to 0.99. The small tolerance absorbs
            // floating-point noise, so an unchanged value is not rewritten.
            double match = Math.Clamp(Math.Round(value, 2), 0.5, 0.99);
            if (Math.Abs(match - ImageMatch) < 0.001)
                return;
            Rule.SetSetting("image_match", match.ToString("0.00", CultureInfo.InvariantCulture));
            Changed(nameof(ImageMatch), nameof(ImageMatchText));
        }
    }

    public string ImageMatchText => ImageMatch.ToString("0.00", CultureInfo.InvariantCulture);

    // ---- "When does this happen?" -------------------------------------------

    public IReadOnlyList<EventOption> Events => _owner.Events;

    public EventOption EventOption
    {
        // Rule.Event must match one of the owner's events, because First throws when nothing
        // matches.
        get => _owner.Events.First(e => e.Name == Rule.Event);
        set
        {
            // A null selection is ignored, and the rule keeps its event.
            if (value is null || value.Name == Rule.Event)
                return;
            Rule.Event = value.Name;
            // The label, brush and title all derive from the event, so they are raised along with
            // it.
            Changed(nameof(EventOption), nameof(Event), nameof(Label), nameof(Brush), nameof(Title));
        }
    }

    public string Event => Rule.Event;
    public string Label => EventKinds.Label(Rule.Event);
    public IBrush Brush => EventKinds.Brush(Rule.Event);

    /// <summary>The words, as the person sees them.</summary>
    public string Words
    {
        get => Rule.Words;
        set
        {
            // A null value is stored as empty text. Every assignment notifies, even when the text
            // is unchanged.
            Rule.Words = value ?? "";
            Changed(nameof(Words), nameof(Summary));
        }
    }

    /// <summary>One sentence that says, in plain English, what this rule is waiting for.</summary>
    public string Summary
    {
        get
        {
            if (IsSound)
                return "Listens for " + SoundText;
            // With no words, an image rule is described by its file name.
            if (Rule.Words.Trim().Length == 0)
                return Rule.Image is null ? "No words yet" : "Looks for " + Path.GetFileName(Rule.Image);
            return Rule.Words
                .Replace("{player}", "your name", StringComparison.OrdinalIgnoreCase)
                .Replace("{number}", "a number", StringComparison.OrdinalIgnoreCase);
        }
    }

    // ---- "Where does it say it?" --------------------------------------------

    public IReadOnlyList<PositionOption> Positions => PositionOption.All;

    public PositionOption Position
    {
        // An unknown or missing position shows as the first option.
        get => PositionOption.All.FirstOrDefault(p => p.Name == Rule.Position) ?? PositionOption.All[0];
        set
        {
            if (value is null || value.Name == Rule.Position)
                return;
            // "anywhere" is stored as the absence of the setting.
            Rule.SetSetting("position", value.Name == "anywhere" ? null : value.Name);
            Changed(nameof(Position), nameof(IsStartPosition));
        }
    }

    public string Exclude
    {
        get => Rule.Exclude;
        set
        {
            Rule.Exclude = value ?? "";
            Changed(nameof(Exclude));
        }
    }

    // ---- A sound ------------------------------------------------------------

    public bool IsSound => Rule.IsSound;
    public bool IsNotSound => !Rule.IsSound;

    /// <summary>
    /// The setting holds '|'-separated paths, and only their file names are shown.
    /// </summary>
    public string SoundText =>
        string.Join(", ", (Rule.Setting("sound") ?? "")
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Path.GetFileName));

    public bool ConfirmOnly
    {
        get => Rule.ConfirmOnly;
        set
        {
            if (value == ConfirmOnly)
                return;
            Rule.SetSetting("confirm_only", value ? "true" : null);
            Changed(nameof(ConfirmOnly));
        }
    }

    public double SoundMatch
    {
        // A missing or unparseable setting reads as 0.44.
        get => double.TryParse(Rule.Setting("sound_match"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double v)
            ? v : 0.44;
        set
        {
            // Values are kept to two decimals within 0.3 to 0.9.
            double match = Math.Clamp(Math.Round(value, 2), 0.3, 0.9);
            if (Math.Abs(match - SoundMatch) < 0.001)
                return;
            Rule.SetSetting("sound_match", match.ToString("0.00", CultureInfo.InvariantCulture));
            Changed(nameof(SoundMatch), nameof(SoundMatchText));
        }
    }

    public string SoundMatchText => SoundMatch.ToString("0.00", CultureInfo.InvariantCulture);

    // ---- How strict ---------------------------------------------------------

    /// <summary>
    /// 0 means off.
    /// </summary>
    public double Threshold
    {
        get => Rule.Threshold;
        set
        {
            // Values snap to multiples of 5 within 0 to 255: 13 becomes 15.
            int threshold = (int)Math.Clamp(Math.Round(value / 5.0) * 5, 0, 255);
            if (threshold == Rule.Threshold)
                return;
            Rule.Threshold = threshold;
            Changed(nameof(Threshold), nameof(ThresholdText));
        }
    }

    public string ThresholdText => Rule.Threshold == 0 ? "Off" : Rule.Threshold.ToString(CultureInfo.InvariantCulture);

    /// <summary>In seconds for a person; stored in milliseconds, which is what the engine counts.</summary>
    public double CooldownSeconds
    {
        get => Rule.CooldownMs / 1000.0;
        set
        {
            // Values snap to half seconds within 0 to 120 s: 1.3 becomes 1500 ms.
            int ms = (int)Math.Clamp(Math.Round(value * 2) / 2 * 1000, 0, 120000);
            if (ms == Rule.CooldownMs)
                return;
            Rule.CooldownMs = ms;
            Changed(nameof(CooldownSeconds), nameof(CooldownText));
        }
    }

    /// <summary>
    /// 1500 shows as "1.5 s" and 2000 as "2 s".
    /// </summary>
    public string CooldownText => $"{Rule.CooldownMs / 1000.0:0.#} s";

    // ---- Where to look ------------------------------------------------------

    /// <summary>The rectangle as it appears on the recorded window, fractions of 0..1.</summary>
    public (double Left, double Top, double Width, double Height) Region
    {
        get
        {
            // The stored box is mapped onto the current frame through its anchor, aspect and the
            // HUD factor, so it lines up with what is drawn.
            var (frameW, frameH) = _owner.FrameSize;
            var place = new ScreenPlacement.Box(Rule.Left, Rule.Top, Rule.Width, Rule.Height);
            var drawn = ScreenPlacement.Place(place, Rule.Setting("anchor"),
                Rule.Setting("aspect"), frameW, frameH, _owner.HudFactor);
            return (drawn.Left, drawn.Top, drawn.Width, drawn.Height);
        }
    }

    /// <summary>
    /// Stores a box drawn on the current frame, recording its aspect and anchor
    /// when the frame size or the HUD scale calls for it.
    /// </summary>
    internal void SetRegion(double left, double top, double width, double height)
    {
        // Width and height are clamped first because the left and top limits depend on them. This
        // keeps the whole box inside 0..1: a left of 0.95 with a width of 0.1 becomes 0.9.
        width = Math.Clamp(width, 0.01, 1);
        height = Math.Clamp(height, 0.01, 1);
        left = Math.Clamp(left, 0, 1 - width);
        top = Math.Clamp(top, 0, 1 - height);
        var box = new ScreenPlacement.Box(left, top, width, height);

        var (frameW, frameH) = _owner.FrameSize;
        // The box is converted back to its recorded form only when a frame size is known or the
        // HUD is scaled. Otherwise it is stored as drawn, and the existing aspect and anchor
        // settings stay untouched.
        if (frameW > 0 || _owner.HudFactor != 1)
        {
            var (recorded, aspect, anchor) = ScreenPlacement.Unplace(box,
                Rule.Setting("anchor"), frameW, frameH, _owner.HudFactor);
            box = recorded;
            Rule.SetSetting("aspect", aspect);
            Rule.SetSetting("anchor", anchor);
        }

        Rule.Left = box.Left;
        Rule.Top = box.Top;
        Rule.Width = box.Width;
        Rule.Height = box.Height;
        Changed(nameof(Region), nameof(RegionText));
    }

    public string RegionText
    {
        get
        {
            var (left, top, width, height) = Region;
            // P0 shows each fraction as a whole percent in the current culture's format, so 0.25
            // appears as 25 percent.
            return $"{left:P0} from left, {top:P0} from top, {width:P0} × {height:P0}";
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        // Selection is view state only and is not reported to the owner as a rule change.
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Raises the named properties and tells the owner that the rule changed.
    /// </summary>
    private void Changed(params string[] names)
    {
        foreach (var name in names)
            Raise(name);
        _owner.RuleChanged();
    }
}
