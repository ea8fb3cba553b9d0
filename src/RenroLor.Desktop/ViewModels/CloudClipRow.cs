/*
 * Wraps one of the user's own clips as a bindable row whose properties are all read from the
 * current CloudClip record. Replacing the record, through the Clip setter or a visibility choice,
 * calls Refresh so the view rereads every derived property. Visibility is changed in the local
 * record first and then sent to the owning view model, so the UI shows the new choice at once.
 * Deleting takes two steps: DeleteCommand only asks for confirmation, and ConfirmDeleteCommand
 * hands the row to the owner for removal.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Cloud;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// One of my clips, as shown on My clips: the owner's row, which
/// unlike a watcher's knows its visibility and can be changed or deleted.
/// </summary>
public sealed class CloudClipRow : ObservableObject
{
    private readonly CloudApi _api;
    private readonly CloudViewModel _owner;
    private CloudClip _clip;
    private bool _confirmDelete;

    internal CloudClipRow(CloudClip clip, CloudApi api, CloudViewModel owner)
    {
        _clip = clip;
        _api = api;
        _owner = owner;
        CopyLinkCommand = new(() => owner.CopyAsync(Link, "Link copied"));
        OpenCommand = new(() => Shell.Open(Link));
        // Sends the opposite of the current flag; this command does not change _clip itself, so
        // IsFeatured moves only when the record is replaced.
        FeatureCommand = new(() => owner.UpdateAsync(this, new JsonObject { ["featured"] = !Clip.Featured }));
        DeleteCommand = new(() => ConfirmDelete = true);
        CancelDeleteCommand = new(() => ConfirmDelete = false);
        ConfirmDeleteCommand = new(() => owner.DeleteAsync(this));
    }

    internal CloudClip Clip
    {
        get => _clip;
        set
        {
            _clip = value;
            Refresh();
        }
    }

    /// <summary>
    /// An empty title falls back to the game name.
    /// </summary>
    public string Title =>
        Clip.Title.Length > 0 ? Clip.Title : Clip.Game;

    public string Link => _api.ShareLink(Clip.Code);

    public string Caption
    {
        get
        {
            // Recorded holds Unix milliseconds and is shown in local time.
            var recorded = Format.When(DateTimeOffset.FromUnixTimeMilliseconds(Clip.Recorded).LocalDateTime);
            // Chooses singular or plural, e.g. 1 gives "1 view" and 0 gives "0 views".
            var views = Clip.Views == 1 ? "1 view" : $"{Clip.Views} views";
            return Clip.Uploaded
                ? $"{Clip.Game} · {recorded} · {views} · {Format.Bytes(Clip.Size)}"
                : $"{Clip.Game} · {recorded} · not uploaded yet";
        }
    }

    public bool IsUnlisted
    {
        get => Clip.Visibility == "unlisted";
        set
        {
            // Only true acts; when a radio binding clears the option being deselected, that false
            // is ignored, so one change sends one update.
            if (value)
            {
                SetVisibility("unlisted");
            }
        }
    }

    public bool IsPublic
    {
        get => Clip.Visibility == "public";
        set
        {
            if (value)
            {
                SetVisibility("public");
            }
        }
    }

    private void SetVisibility(string visibility)
    {
        // Choosing the visibility already held sends nothing.
        if (Clip.Visibility == visibility)
        {
            return;
        }
        _clip = _clip with { Visibility = visibility };
        Refresh();
        _owner.UpdateAsync(this, new JsonObject { ["visibility"] = visibility });
    }

    public bool IsPrivate
    {
        get => Clip.Visibility == "private";
        set
        {
            if (value)
            {
                SetVisibility("private");
            }
        }
    }

    public bool IsFeatured => Clip.Featured;

    public string FeatureTip =>
        Clip.Featured
            ? "Pinned to the top of your profile"
            : "Pin to the top of your profile (public clips only)";

    public bool ConfirmDelete
    {
        get => _confirmDelete;
        private set
        {
            // The inverse flag is announced only when Set reports a change, keeping both
            // delete-confirmation bindings in step.
            if (Set(ref _confirmDelete, value))
            {
                Raise(nameof(NotConfirmingDelete));
            }
        }
    }

    public bool NotConfirmingDelete => !_confirmDelete;

    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand FeatureCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand CancelDeleteCommand { get; }
    public RelayCommand ConfirmDeleteCommand { get; }

    /// <summary>
    /// Lists every property derived from the record; a new one must be added here or it will not
    /// update when the record is replaced.
    /// </summary>
    internal void Refresh()
    {
        Raise(nameof(Title));
        Raise(nameof(Caption));
        Raise(nameof(IsUnlisted));
        Raise(nameof(IsPublic));
        Raise(nameof(IsPrivate));
        Raise(nameof(IsFeatured));
        Raise(nameof(FeatureTip));
    }
}
