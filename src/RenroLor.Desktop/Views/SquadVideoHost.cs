using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Avalonia.Controls;
using System;

namespace RenroLor.Desktop.Views;

internal sealed class SquadVideoHost : Panel
{
    private SquadTile? _tile;
    private Control? _surface;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Same tile handed back: keep the current surface instead of rebuilding it.
        if (ReferenceEquals(_tile, DataContext)) return;
        // Leaving a lane: drop the old surface right away rather than when
        // GC gets around to it.
        if (_surface is not null)
        {
            Children.Remove(_surface);
            _surface = null;
        }
        _tile = DataContext as SquadTile;
        // Handlers capture this local, so they stay bound to the tile this surface was made for
        // even after _tile changes.
        var tile = _tile;
        if (tile is not { IsLive: true } || !OperatingSystem.IsWindows()) return;
        var surface = new VideoSurface();
        surface.PlayerChanged += player =>
        {
            tile.Attach(player);
        };
        // The video surface sits inside this host, so its clicks never reach
        // the panel behind it. Forwarding them onto the command makes any
        // lane clickable to listen to.
        surface.Clicked += () => tile.ListenCommand.Execute(null);
        _surface = surface;
        // Index 0 keeps the surface beneath any other children.
        Children.Insert(0, surface);
    }
}
