using Avalonia.Media;
using RenroLor.Desktop.Services.Editing;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One segment of the plan (ADR-038): a row in the editor's list, and a hairline on the
/// timeline. Click it to select it, the way LosslessCut's segment row does.</summary>
public sealed class EditPartViewModel : ObservableObject
{
    private bool _isSelected;

    internal EditPartViewModel(EditorViewModel editor, int index, EditSegment segment, double start)
    {
        Index = index;
        Segment = segment;
        Start = start;
        // Each command captures the index this row was built with, so the rows hold only while the
        // list they came from is unchanged.
        SelectCommand = new RelayCommand(() => editor.SelectPart(index));
        RemoveCommand = new RelayCommand(() => editor.DeletePart(index));
        MoveEarlierCommand = new RelayCommand(() => editor.MovePart(index, index - 1));
        MoveLaterCommand = new RelayCommand(() => editor.MovePart(index, index + 1));
    }

    internal EditSegment Segment { get; }

    public int Index { get; }

    /// <summary>Where the part starts in the viewer (seconds). Cut and section parts jump on the
    /// timeline, so the list has to say where each one starts or the plan reads as a riddle.</summary>
    public double Start { get; }

    public double Length => Segment.Length;

    /// <summary>
    /// Index counts from 0 and names from 1, so Index 0 reads "Part 1".
    /// </summary>
    public string Name => $"Part {Index + 1}";

    /// <summary>
    /// From and To are clip times, while Start is viewer time: a part at 12–15 s of the clip can
    /// start at 3 s in the viewer.
    /// </summary>
    public string RangeText => Format.Duration(TimeSpan.FromSeconds(Segment.From)) + " – " + Format.Duration(TimeSpan.FromSeconds(Segment.To)) + " of the clip";

    public string LengthText => $"{Segment.Length:0.0} s";

    public RelayCommand SelectCommand { get; }

    public RelayCommand RemoveCommand { get; }

    public RelayCommand MoveEarlierCommand { get; }

    public RelayCommand MoveLaterCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}
