/*
 * Acts as the desktop application root: it builds the main view model and dashboard window, then
 * turns the view model's requests into window actions such as showing the dashboard, toggling the
 * side panel, raising notices and running the stats overlay. Windows global hotkeys and a listener
 * for hand-offs from later launches feed into the same actions. The side panel, notice window,
 * overlay and sampler are created lazily on first use and reused afterwards. Quitting goes through
 * QuitAsync, which stops the engine before it closes the windows and ends the lifetime.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using ActivityKind = RenroLor.Desktop.ViewModels.ActivityKind;
using RenroLor.Desktop.Views;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace RenroLor.Desktop;

public class App : Avalonia.Application
{
    /// <summary>
    /// The two hotkeys sit on the same window, so each needs its own id to keep the registrations
    /// apart.
    /// </summary>
    private const int SidePanelHotkeyId = 1;
    private const int StatsOverlayHotkeyId = 2;
    /// <summary>
    /// Cancelled in the Exit handler so the instance listener stops with the app.
    /// </summary>
    private readonly CancellationTokenSource _quit = new();

    private MainViewModel? _viewModel;
    private MainWindow? _window;
    private SidePanelWindow? _sidePanel;
    private GameNoticeWindow? _notice;
    private IDisposable? _hotkey;

    private IDisposable? _statsHotkey;
    private StatsOverlayWindow? _statsOverlay;
    private Services.Stats.StatsSampler? _sampler;
    /// <summary>
    /// Set after the first frame-timing permission warning so that warning is logged once per run.
    /// </summary>
    private bool _toldAboutFrameTiming;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing windows does not end the process; only the explicit Shutdown in QuitAsync
            // does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _viewModel = new MainViewModel(true);
            _window = new MainWindow { DataContext = _viewModel };
            // The dashboard window also serves as the host for the view model's dialogs.
            _viewModel.Dialogs = _window;
            _viewModel.ShowMainWindowRequested += ShowWindow;
            _viewModel.SidePanelToggleRequested += ToggleSidePanel;
            _viewModel.GameNoticeRequested += ShowGameNotice;
            _viewModel.NoticeRequested += ShowNotice;
            _viewModel.Settings.SidePanelHotkeyChanged += RegisterHotkey;
            _viewModel.Settings.StatsOverlayHotkeyChanged += RegisterStatsHotkey;
            _viewModel.StatsOverlayChanged += UpdateStatsOverlay;
            // Keep the overlay off while the dashboard is in front.
            _window.Activated += (_, _) => UpdateStatsOverlay();
            _window.Deactivated += (_, _) => UpdateStatsOverlay();
            _viewModel.Updates.RestartRequested += () => RestartAfterUpdateAsync();

            _window.Show();
            // Both hotkeys are registered once here from saved settings, then again each time
            // Settings raises a change.
            RegisterHotkey(_viewModel.DesktopSettings.SidePanelHotkey);
            RegisterStatsHotkey(_viewModel.DesktopSettings.StatsOverlay.Hotkey);
            // Cancels the listener first, then releases the hotkeys, the sampler and the view
            // model.
            desktop.Exit += (_, _) =>
            {
                _quit.Cancel();
                _hotkey?.Dispose();
                _statsHotkey?.Dispose();
                _sampler?.Dispose();
                _viewModel.Dispose();
            };

            // A second launch hands its argument to this instance instead of
            // starting another: a clip file, or a renrolor:// link.
            InstanceChannel.Listen(message => Dispatcher.UIThread.Post(() => OnOpenRequest(message)), _quit.Token);

            // Only the first argument is used, the same single value a later launch would hand
            // over.
            if (desktop.Args is { Length: >= 1 } args)
            {
                OnOpenRequest(args[0]);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Brings the window forward and acts on whatever the other launch handed
    /// over: a clip file to import, or a renrolor:// link to open.
    /// </summary>
    private void OnOpenRequest(string message)
    {
        ShowWindow();

        // Surrounding whitespace goes first, then quotes, so an input of  "clip.mp4"  with spaces
        // becomes clip.mp4.
        var text = message.Trim().Trim('"');
        if (text.StartsWith("renrolor://", StringComparison.OrdinalIgnoreCase))
        {
            _viewModel?.OpenLink(text);
        }
        else if (text.Length > 0 && File.Exists(text))
        {
            // The import runs without being awaited, so the UI thread is not held while it works.
            _ = _viewModel?.ImportFileAsync(text);
        }
    }

    private void RegisterHotkey(string text)
    {
        if (!OperatingSystem.IsWindows() || _window is null || _viewModel is null)
        {
            return;
        }

        // The old registration is disposed before a new one is made with the same id.
        _hotkey?.Dispose();
        var hotkey = new GlobalHotkey(_window, SidePanelHotkeyId);
        hotkey.Pressed += () => Dispatcher.UIThread.Post(ToggleSidePanel);
        _hotkey = hotkey;

        // On failure the hotkey object stays in the field and is disposed by the next change or on
        // exit.
        if (!hotkey.Register(text))
        {
            _viewModel.AddActivity(
                ActivityKind.Warning,
                $"The side panel hotkey {text} couldn't be set up. Another app may use it; pick another in Settings.");
        }
    }

    private void RegisterStatsHotkey(string text)
    {
        if (!OperatingSystem.IsWindows() || _window is null || _viewModel is null)
        {
            return;
        }

        _statsHotkey?.Dispose();
        var hotkey = new GlobalHotkey(_window, StatsOverlayHotkeyId);
        hotkey.Pressed += () =>
            Dispatcher.UIThread.Post(() => _viewModel.ToggleStatsOverlay());
        _statsHotkey = hotkey;

        if (!hotkey.Register(text))
        {
            _viewModel.AddActivity(
                ActivityKind.Warning,
                $"The stats overlay hotkey {text} couldn't be set up. Another app may use it; pick another in Settings.");
        }
    }

    /// <summary>
    /// Decides whether the overlay is on screen and runs the sampler to match.
    /// </summary>
    private void UpdateStatsOverlay()
    {
        if (!OperatingSystem.IsWindows() || _viewModel is null)
        {
            return;
        }

        // The overlay is shown only when it is wanted and the dashboard is not the active window;
        // if it is wanted but the dashboard is active, the overlay stays hidden.
        var visible = _viewModel.StatsOverlayWanted && _window?.IsActive != true;
        if (!visible)
        {
            // Not wanted, or the app is in front: take our copy off screen
            // and stop sampling.
            _sampler?.Stop();
            _statsOverlay?.Hide();
            return;
        }

        var settings = _viewModel.DesktopSettings.StatsOverlay;
        _statsOverlay ??= new StatsOverlayWindow { DataContext = _viewModel.StatsOverlay };
        // Seeds the overlay with an empty reading so it has rows before the first sample arrives.
        if (_viewModel.StatsOverlay.Items.Count == 0)
        {
            _viewModel.StatsOverlay.Show(new Services.Stats.GameStats(), settings.Choice);
        }

        // If the window can't be shown in that corner, sampling stops and nothing further starts.
        if (!_statsOverlay.ShowIn(settings.Corner))
        {
            _sampler?.Stop();
            return;
        }

        // Built once; its readings and timing checks are posted to the UI thread, where the view
        // model is updated.
        if (_sampler is null)
        {
            _sampler = new Services.Stats.StatsSampler(stats =>
                Dispatcher.UIThread.Post(() => OnStats(stats)));
            _sampler.FrameTimingChecked += timing =>
                Dispatcher.UIThread.Post(() => OnFrameTimingChecked(timing));
        }

        _sampler.Start();
    }

    private void OnStats(Services.Stats.GameStats stats)
    {
        // Readings still queued after Stop are dropped because the sampler no longer reports
        // Running.
        if (_viewModel is null || _sampler?.Running != true)
        {
            return; // a reading that landed after the overlay closed
        }

        _viewModel.StatsOverlay.Show(stats, _viewModel.DesktopSettings.StatsOverlay.Choice);
    }

    private void OnFrameTimingChecked(Services.Stats.FrameTiming timing)
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.Settings.OnFrameTimingChecked(timing);

        // Settings hear about every check, but only the first NeedsPermission result triggers the
        // warning.
        if (timing == Services.Stats.FrameTiming.NeedsPermission && !_toldAboutFrameTiming)
        {
            _toldAboutFrameTiming = true;
            _viewModel.AddActivity(
                ActivityKind.Warning,
                "The FPS counter needs Windows' permission to read frame timing. Allow it in Settings > Stats overlay.");
        }
    }

    private void ToggleSidePanel()
    {
        if (_viewModel is null)
        {
            return;
        }

        // A visible panel is hidden; otherwise it is docked and shown, so repeated calls
        // alternate.
        if (_sidePanel is { IsVisible: true })
        {
            _sidePanel.Hide();
            return;
        }

        _sidePanel ??= new SidePanelWindow { DataContext = _viewModel };
        // Dock on the same screen as the dashboard while it's shown.
        var screen = _window is { IsVisible: true } ? _window.Screens.ScreenFromWindow(_window) : null;
        _sidePanel.Dock(_viewModel.DesktopSettings.SidePanelEdge, screen);
        _sidePanel.Show();
        if (OperatingSystem.IsWindows())
        {
            // A missing platform handle is passed on as 0.
            Win32.KeepOutOfCaptures(_sidePanel.TryGetPlatformHandle()?.Handle ?? 0);
        }
    }

    private void ShowGameNotice(string text)
    {
        // The dashboard is already in front; there's nowhere for it to go.
        if (_window is { IsActive: true })
        {
            return;
        }

        _notice ??= new GameNoticeWindow();
        _notice.Show(text);
    }

    private void ShowNotice(string title, string text)
    {
        // The dashboard is already in front.
        if (_window is { IsActive: true })
        {
            return;
        }

        _notice ??= new GameNoticeWindow();
        _notice.Show(title, text);
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }

        // The side panel is hidden whenever the dashboard is brought forward, so the two are not
        // shown together.
        _sidePanel?.Hide();
        _window.Show();
        // Show alone does not restore a minimized window, so the state is set back to Normal
        // before activating.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    /// <summary>
    /// The tray entries route to the same actions as the hotkeys and the view model events.
    /// </summary>
    private void OnTrayClicked(object? sender, EventArgs e) => ShowWindow();

    private void OnTrayOpen(object? sender, EventArgs e) => ShowWindow();

    private void OnTraySidePanel(object? sender, EventArgs e) => ToggleSidePanel();

    private void OnTraySaveClip(object? sender, EventArgs e) =>
        _viewModel?.SaveClipCommand.Execute(null);

    private void OnTrayStatsOverlay(object? sender, EventArgs e) => _viewModel?.ToggleStatsOverlay();

    private void OnTrayOpenFolder(object? sender, EventArgs e) =>
        _viewModel?.OpenClipsFolderCommand.Execute(null);

    /// <summary>
    /// The quit task is started without being awaited, since event handlers return void.
    /// </summary>
    private void OnTrayQuit(object? sender, EventArgs e) => QuitAsync();

    /// <summary>
    /// Starts the copy in this folder again and quits this one.
    /// </summary>
    private async Task RestartAfterUpdateAsync()
    {
        // Only Win32Exception and IOException are caught; either is reported to the activity log
        // and the quit still goes ahead.
        try
        {
            // The marker argument tells the new copy to wait for this process
            // to exit before it starts.
            var next = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RenroLor.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            // The marker comes first and the current pid second, written in invariant culture,
            // which is the pair Main reads to wait for this process.
            next.ArgumentList.Add(Program.AfterUpdateArg);
            next.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            Process.Start(next);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            _viewModel?.AddActivity(
                ActivityKind.Error,
                $"The update is installed, but RenroLor couldn't restart itself ({ex.Message}). Start it again.");
        }

        // This process quits whether or not the relaunch started.
        await QuitAsync();
    }

    internal async Task QuitAsync()
    {
        if (_viewModel is not null)
        {
            // The engine is awaited to a stop before any window closes or the lifetime shuts down.
            await _viewModel.StopEngineAsync();
        }

        _window?.AllowClose();
        _sidePanel?.Close();
        _notice?.Close();
        // The sampler is stopped before its overlay window is closed, so late readings find it not
        // running and are dropped.
        _sampler?.Stop();
        _statsOverlay?.Close();

        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
