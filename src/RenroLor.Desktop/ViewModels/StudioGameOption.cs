namespace RenroLor.Desktop.ViewModels;

/// <summary>One game in the Studio's pick list.</summary>
public sealed record StudioGameOption(
    string Id,
    string Name,
    bool IsCustom,
    IReadOnlyList<string> Executables)
{
    /// <summary>
    /// Where the option is turned into text, only the name shows.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>A window that's open right now, with the program behind it.</summary>
public sealed record RunningProgram(string Title, string Exe)
{
    /// <summary>
    /// For example, title "Editor" with exe "ed.exe" gives "Editor (ed.exe)".
    /// </summary>
    public override string ToString() => $"{Title} ({Exe})";
}
