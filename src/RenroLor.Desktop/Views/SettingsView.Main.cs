/*
 * Code-behind for the settings page: it fills the offer list's panel and item templates in code,
 * and lets the folder button write OutputDir through the main window's folder picker. It also
 * follows whichever SettingsViewModel is the current DataContext, so that its ShowBrandRequested
 * scrolls this page to the brand section.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views;

public partial class SettingsView : UserControl
{
    private SettingsViewModel? _joined;

    public SettingsView()
    {
        InitializeComponent();
        OfferList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)SettingsTemplates.BuildOffersPanel(null!));
        OfferList.ItemTemplate = new FuncDataTemplate<PlanOffer>((_, _) => (Control)SettingsTemplates.BuildOfferCard(null!));
        BrowseFolder.Click += async (_, _) =>
        {
            // Does nothing unless the DataContext is settings and the view sits in the main
            // window; a cancelled picker (null) leaves OutputDir unchanged.
            if (DataContext is not SettingsViewModel settings || TopLevel.GetTopLevel(this) is not MainWindow window) return;
            var folder = await ((Services.IAppDialogs)window).PickFolderAsync("Choose where clips go", settings.OutputDirShown);
            if (folder != null) settings.OutputDir = folder;
        };
        DataContextChanged += (_, _) =>
        {
            // Unhooking the previous model first stops a replaced DataContext from scrolling this
            // view and from keeping it referenced.
            if (_joined != null) _joined.ShowBrandRequested -= ShowBrand;
            _joined = DataContext as SettingsViewModel;
            if (_joined != null) _joined.ShowBrandRequested += ShowBrand;
        };
    }

    // The page scrolls to the brand editor, so "Edit my brand" lands on it.
    private void ShowBrand() => BrandSection.BringIntoView();
}
