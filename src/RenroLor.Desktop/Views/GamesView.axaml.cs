/*
 * Builds the games view and binds its name card to a player-names view model of its own.
 */
using Avalonia.Controls;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class GamesView : UserControl
{
    public GamesView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates NameCard; the card gets a view model
        // built from the engine settings file path.
        NameCard.DataContext = new PlayerNamesViewModel(AppPaths.EngineSettingsFile);
    }
}
