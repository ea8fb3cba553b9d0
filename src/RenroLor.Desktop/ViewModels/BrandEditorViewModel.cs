/*
 * Edits one brand style, a watermark with caption, colour, corner, size, opacity and optional
 * logo, intro and outro files, and turns it back into a BrandStyle with ToStyle. Every setter
 * cleans its input first: text is cut to 40 characters, bad colours and corners are ignored, and
 * sizes are rounded and clamped. Changes to style values go through Change, which fires the
 * owner's callback. Picking a file asks the dialogs supplied by the owner and records which kind
 * was picked in NewFiles.
 */
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Editing;

namespace RenroLor.Desktop.ViewModels;

// A brand style: a named watermark with its own position, size, opacity and
// caption look, plus optional logo, intro and outro files.
public sealed class BrandEditorViewModel : ObservableObject
{
    public static IReadOnlyList<string> Corners { get; } = BrandStyle.Corners;
    public static IReadOnlyList<string> Fonts { get; } = ["Segoe UI", "Segoe UI Black", "Arial",
        "Arial Black", "Bahnschrift", "Impact", "Consolas", "Georgia", "Verdana", "Trebuchet MS"];

    // Which of the files (logo, intro, outro) were picked in this editor.
    internal HashSet<string> NewFiles { get; } = [];

    /// <summary>
    /// Resolved at each pick rather than once; if it returns null, the pick does nothing.
    /// </summary>
    private readonly Func<IAppDialogs> _dialogs;
    /// <summary>
    /// Called with this editor after each stored change to a style value, but not for IsEnabled or
    /// construction.
    /// </summary>
    private readonly Action<BrandEditorViewModel> _changed;
    private string _name;
    private string _text;
    private string _font;
    private string _textColor;
    private string _corner;
    private int _logoSize;
    private int _opacity;
    private string _captionColor;
    private bool _captionBox;
    private string _logoPath;
    private string _introPath;
    private string _outroPath;
    private bool _isEnabled = true;

    /// <summary>
    /// Fields are set directly here, so loading a style never fires the change callback.
    /// Out-of-range input is repaired: an unknown corner becomes bottom-right, a logo size of 50
    /// becomes 30, and an opacity of 0 becomes 20.
    /// </summary>
    internal BrandEditorViewModel(BrandStyle style, Func<IAppDialogs> dialogs,
        Action<BrandEditorViewModel> changed)
    {
        _dialogs = dialogs;
        _changed = changed;
        _name = style.Name;
        _text = style.Text;
        _font = style.Font;
        _textColor = ExportRecipe.Color(style.TextColor);
        _corner = BrandStyle.Corners.Contains(style.Corner) ? style.Corner : "bottom-right";
        _logoSize = Math.Clamp(style.LogoSize, 5, 30);
        _opacity = Math.Clamp(style.Opacity, 20, 100);
        _captionColor = ExportRecipe.Color(style.CaptionColor);
        _captionBox = style.CaptionBox;
        _logoPath = style.LogoPath;
        _introPath = style.IntroPath;
        _outroPath = style.OutroPath;

        PickLogoCommand = new RelayCommand(() => PickAsync("logo"));
        PickIntroCommand = new RelayCommand(() => PickAsync("intro"));
        PickOutroCommand = new RelayCommand(() => PickAsync("outro"));
        ClearLogoCommand = new RelayCommand(() => LogoPath = null);
        ClearIntroCommand = new RelayCommand(() => IntroPath = null);
        ClearOutroCommand = new RelayCommand(() => OutroPath = null);
    }

    public RelayCommand PickLogoCommand { get; }
    public RelayCommand PickIntroCommand { get; }
    public RelayCommand PickOutroCommand { get; }
    public RelayCommand ClearLogoCommand { get; }
    public RelayCommand ClearIntroCommand { get; }
    public RelayCommand ClearOutroCommand { get; }

    /// <summary>
    /// Uses Set rather than Change, so toggling it is not reported as an edit to the style.
    /// </summary>
    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

    /// <summary>
    /// A name longer than 40 characters keeps only its first 40; null becomes an empty string.
    /// </summary>
    public string Name { get => _name; set => Change(ref _name, Truncate(value)); }

    // What the caption badge reads.
    public string Text { get => _text; set => Change(ref _text, Truncate(value)); }

    // A font by name; blank falls back to Segoe UI.
    public string Font { get => _font; set => Change(ref _font, string.IsNullOrWhiteSpace(value) ? "Segoe UI" : value.Trim()); }

    // #RRGGBB
    public string TextColor { get => _textColor; set { if (IsColor(value)) Change(ref _textColor, value.ToUpperInvariant()); } }
    /// <summary>
    /// Input that fails IsColor is dropped and the old colour stays; a valid one is stored in upper
    /// case, so #ff8800 becomes #FF8800.
    /// </summary>
    public string CaptionColor { get => _captionColor; set { if (IsColor(value)) Change(ref _captionColor, value.ToUpperInvariant()); } }

    /// <summary>
    /// A null or unlisted corner is ignored and the current one is kept.
    /// </summary>
    public string Corner { get => _corner; set { if (value != null && BrandStyle.Corners.Contains(value)) Change(ref _corner, value); } }

    // Whole percentages.
    public double LogoSize { get => _logoSize; set => Change(ref _logoSize, (int)Math.Clamp(Math.Round(value), 5d, 30d)); }
    /// <summary>
    /// An input of 150 becomes 100, and 19.4 becomes 20.
    /// </summary>
    public double Opacity { get => _opacity; set => Change(ref _opacity, (int)Math.Clamp(Math.Round(value), 20d, 100d)); }

    public bool CaptionBox { get => _captionBox; set => Change(ref _captionBox, value); }

    /// <summary>
    /// The shown file name is only re-raised when the path really changed.
    /// </summary>
    public string LogoPath { get => _logoPath; set { if (Change(ref _logoPath, value)) Raise(nameof(LogoName)); } }
    public string IntroPath { get => _introPath; set { if (Change(ref _introPath, value)) Raise(nameof(IntroName)); } }
    public string OutroPath { get => _outroPath; set { if (Change(ref _outroPath, value)) Raise(nameof(OutroName)); } }

    public string LogoName => FileName(_logoPath, "No logo");
    public string IntroName => FileName(_introPath, "No intro");
    public string OutroName => FileName(_outroPath, "No outro");
    public string SizeText => $"{_logoSize}% wide";
    public string OpacityText => $"{_opacity}%";

    /// <summary>
    /// CallerMemberName supplies the calling property's name, which lets LogoSize and Opacity also
    /// refresh their text forms. When Set reports no change, the callback is skipped.
    /// </summary>
    private bool Change<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (!Set(ref field, value, name)) return false;
        if (name == nameof(LogoSize)) Raise(nameof(SizeText));
        if (name == nameof(Opacity)) Raise(nameof(OpacityText));
        _changed(this);
        return true;
    }

    /// <summary>
    /// A cancelled dialog gives a null path and leaves everything as it was. Any kind other than
    /// logo or intro is treated as the outro.
    /// </summary>
    private async Task PickAsync(string kind)
    {
        var dialogs = _dialogs();
        if (dialogs == null) return;
        var path = kind == "logo"
            ? await dialogs.PickLogoAsync()
            : await dialogs.PickVideoAsync(kind == "intro"
                ? "Pick an intro clip (a few seconds)" : "Pick an outro clip (a few seconds)");
        if (path == null) return;
        // The kind is recorded before the path is set, so it is already in NewFiles when the
        // change callback runs.
        NewFiles.Add(kind);
        if (kind == "logo") LogoPath = path;
        else if (kind == "intro") IntroPath = path;
        else OutroPath = path;
    }

    /// <summary>
    /// Trimming happens only here: a name of only spaces becomes My brand, and the caption text is
    /// trimmed.
    /// </summary>
    public BrandStyle ToStyle() => new()
    {
        Name = _name.Trim().Length > 0 ? _name.Trim() : "My brand",
        Text = _text.Trim(),
        Font = _font,
        TextColor = _textColor,
        Corner = _corner,
        LogoSize = _logoSize,
        Opacity = _opacity,
        CaptionColor = _captionColor,
        CaptionBox = _captionBox,
        LogoPath = _logoPath,
        IntroPath = _introPath,
        OutroPath = _outroPath,
    };

    /// <summary>
    /// This needs exactly seven characters, a # followed by six hex digits of either case. #12ab9F
    /// passes, while #FFF and null fail.
    /// </summary>
    internal static bool IsColor(string? text) => text is [ '#', _, _, _, _, _, _ ]
        && text.Skip(1).All(Uri.IsHexDigit);

    /// <summary>
    /// Null becomes an empty string; longer text keeps its first 40 characters.
    /// </summary>
    private static string Truncate(string? value)
        => (value ?? "").Length > 40 ? value![..40] : value ?? "";

    /// <summary>
    /// A null or empty path shows the given placeholder; otherwise only the file's name is shown,
    /// without its folder.
    /// </summary>
    private static string FileName(string? path, string none)
        => path is { Length: > 0 } ? System.IO.Path.GetFileName(path) : none;
}
