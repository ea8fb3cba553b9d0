namespace RenroLor.Desktop.ViewModels;

// One entry per navigable place, each carrying the main view model.
public sealed record HomePage(MainViewModel Main);
/// <summary>
/// Like HomePage, these compare equal whenever they carry the same Main instance.
/// </summary>
public sealed record ClipsPage(MainViewModel Main);
public sealed record GamesPage(MainViewModel Main);
