using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using System;

namespace RenroLor.Desktop.Views;

public partial class SidePanelWindow : Window
{
    private const double PanelWidth = 344;

    public SidePanelWindow()
    {
        InitializeComponent();
    }

    // Hugs a screen edge at the full working-area height of that monitor,
    // with the 344px width scaled for HiDPI.
    internal void Dock(string edge, Screen? screen)
    {
        screen ??= Screens.Primary;
        if (screen == null) return;
        var area = screen.WorkingArea;
        double scale = screen.Scaling;

        Width = PanelWidth;
        // WorkingArea is in device pixels but Height is in scaled units, so 1080px at scaling 1.5
        // gives 720.
        Height = area.Height / scale;
        // At scaling 1.25, a right-docked panel starts 430px left of area.Right.
        int x = edge == "left"
            ? area.X
            : area.Right - (int)System.Math.Ceiling(PanelWidth * scale);
        Position = new PixelPoint(x, area.Y);
    }
}
