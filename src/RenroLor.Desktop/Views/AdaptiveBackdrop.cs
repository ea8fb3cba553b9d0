using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views;

/// <summary>
/// Two washes behind everything, drawn from the adaptive theme's brushes.
/// Shown only while the adaptive theme is on.
/// </summary>
internal sealed class AdaptiveBackdrop : Panel
{
    private ThemeLook _look = new(AccentThemes.Default.Accent, Adaptive: false, Motion: false);
    private bool _systemAnimates = true;

    public AdaptiveBackdrop()
    {
        // Clicks pass through to the controls drawn above.
        IsHitTestVisible = false;
        ClipToBounds = true;
        IsVisible = false;

        // Each wash follows its own resource.
        var wash = new Border();
        // Bound to the resource, so a brush change shows up without rebuilding the wash.
        wash[!Border.BackgroundProperty] = wash.GetResourceObservable("AdaptiveWashBrush").ToBinding();
        var partner = new Border();
        partner[!Border.BackgroundProperty] = partner.GetResourceObservable("AdaptiveWashPartnerBrush").ToBinding();
        Children.Add(wash);
        // The partner is added second, so it draws over the wash.
        Children.Add(partner);
    }

    // Motion runs only while the adaptive look asks for it and Windows animates.
    internal bool MotionOn => _look.Adaptive && _look.Motion && _systemAnimates;

    public void Show(ThemeLook look)
    {
        _look = look;
        // Windows' animation setting is read only here, not watched between calls.
        _systemAnimates = SystemAnimates();
        IsVisible = look.Adaptive;
    }

    /// <summary>False while Windows' client-area animations are off.</summary>
    internal static Func<bool> SystemAnimates { get; set; } =
        () => !OperatingSystem.IsWindows() || Win32.ClientAreaAnimation();
}
