/*
 * Edits a comma-separated list of player names kept in a file. The constructor loads and joins the
 * names, the Names setter tracks unsaved edits and toggles SaveCommand, and Save splits, writes
 * and rejoins the text. _saved holds the last loaded or saved joined text that edits are compared
 * against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// The names that fill in the two player-name fields when a game starts.
/// </summary>
public sealed class PlayerNamesViewModel : ObservableObject
{
    private readonly string _file;
    private string _names;
    private string _saved;
    private string _message = "";

    internal PlayerNamesViewModel(string file)
    {
        _file = file;
        // A missing or unreadable file gives an empty list, so both fields start as an empty
        // string.
        _saved = _names = string.Join(", ", Load(file));
        SaveCommand = new RelayCommand(Save, () => HasChanges);
    }

    public string Names
    {
        get => _names;
        set
        {
            // Set returns false for an unchanged value, so nothing is cleared or raised then.
            if (!Set(ref _names, value)) return;
            Message = "";
            Raise(nameof(HasChanges));
            SaveCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Whether there's anything typed that hasn't been saved yet.</summary>
    public bool HasChanges => _names.Trim() != _saved;

    public bool HasSavedNames => _saved.Length > 0;

    public string Message { get => _message; private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); } }
    public bool HasMessage => Message.Length > 0;
    public RelayCommand SaveCommand { get; }

    private void Save()
    {
        var names = PlayerNames.Split(_names);
        try
        {
            PlayerNames.Save(_file, names);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // _names and _saved are left as they were, so the save button stays on for a retry.
            Message = "Couldn't save: " + e.Message;
            return;
        }

        // Both fields take the same rejoined text, so the box shows the list as it was saved.
        _saved = _names = string.Join(", ", names);
        Raise(nameof(Names));
        Raise(nameof(HasChanges));
        Raise(nameof(HasSavedNames));
        SaveCommand.NotifyCanExecuteChanged();
        Message = names.Count == 0 ? "Cleared." : "Saved. It's used from the next time a game starts.";
    }

    private static IReadOnlyList<string> Load(string file)
    {
        try
        {
            return PlayerNames.Load(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
