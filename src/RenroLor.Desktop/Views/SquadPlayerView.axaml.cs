/*
 * Maps unmodified key presses to the squad player's commands, taking focus on attach so keys
 * arrive without a click.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class SquadPlayerView : UserControl
{
    public SquadPlayerView()
    {
        InitializeComponent();
        // Tunnel so play/pause, skip and replay work wherever focus sits
        // (including a focused tile Button that would otherwise swallow Space).
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Focus();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Keys with any modifier, or no matching DataContext, pass through untouched.
        if (DataContext is not SquadPlayerViewModel vm || e.KeyModifiers != KeyModifiers.None)
            return;

        // Digit keys pick a tile by offset from D1, so 3 gives index 2, but only if that tile
        // exists.
        RelayCommand? cmd = e.Key switch
        {
            Key.Space or Key.K => vm.PlayPauseCommand,
            Key.Left or Key.J => vm.SkipBackCommand,
            Key.Right or Key.L => vm.SkipForwardCommand,
            Key.R => vm.ReplayCommand,
            Key.Escape or Key.Back => vm.BackCommand,
            >= Key.D1 and <= Key.D4 when (int)(e.Key - Key.D1) < vm.Tiles.Count => vm.Tiles[e.Key - Key.D1].ListenCommand,
            _ => null,
        };

        if (cmd == null) return;
        cmd.Execute(null);
        // Handling the key keeps the focused child, such as a tile Button, from also acting on it.
        e.Handled = true;
    }
}
