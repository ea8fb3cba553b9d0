namespace RenroLor.Desktop.Services.Editing;

/// <summary>The original file a timeline is cut from.</summary>
internal sealed record EditSource(string Path, double Duration);

/// <summary>
///     One contiguous run of a source, in source seconds. Segments on the timeline play back to back and never move in
///     source time, so editing is a matter of choosing the runs and their order.
/// </summary>
internal sealed record EditSegment(string Source, double From, double To)
{
    public double Length => To - From;
}

/// <summary>
///     The clip as an editable timeline. Cutting is built out of segments rather than trim markers: splitting a run in
///     two can never reach back into footage trimmed off a neighbour, and every selection is the same model as the
///     original trim, a middle removal included. The whole clip starts as one run of itself.
/// </summary>
internal sealed class EditTimeline
{
    /// <summary>Shortest run the timeline keeps.</summary>
    public const double MinSegment = 0.25;

    private const int MaxUndo = 200;
    /// <summary>
    /// Paths match ignoring case here, and EditTimesOf compares them the same way, so a segment
    /// whose source differs only in letter case still finds its source.
    /// </summary>
    private readonly Dictionary<string, EditSource> _sources = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<IReadOnlyList<EditSegment>> _undo = new();
    private readonly Stack<IReadOnlyList<EditSegment>> _redo = new();
    private IReadOnlyList<EditSegment> _segments;
    private IReadOnlyList<EditSegment> _gestureStart;

    public EditTimeline(IEnumerable<EditSource> sources, IEnumerable<EditSegment> segments)
    {
        foreach (var source in sources) _sources[source.Path] = source;
        // Sources must be loaded first, since Clamp looks each segment up in them. Segments on
        // unknown sources or shorter than MinSegment after pinning are dropped.
        _segments = segments.Select(Clamp).Where(s => s is not null).ToList();
        // If nothing survived, fall back to the first source at least MinSegment long as one whole
        // run. If no source is that long, the timeline stays empty.
        if (_segments.Count == 0)
            _segments = _sources.Values.Where(s => s.Duration >= MinSegment)
                .Select(s => new EditSegment(s.Path, 0, s.Duration)).Take(1).ToList();
    }

    /// <summary>A timeline that is just the clip itself, the starting point of every editor.</summary>
    public static EditTimeline Whole(string path, double duration)
        => new(new[] { new EditSource(path, duration) }, new[] { new EditSegment(path, 0, duration) });

    public IReadOnlyList<EditSegment> Segments => _segments;
    public IReadOnlyCollection<EditSource> Sources => _sources.Values;
    public double Duration => _segments.Sum(s => s.Length);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>True once the timeline differs from the clip it was opened on: more than one run, or a run that no longer reaches an edge.</summary>
    public bool IsEdited => _segments.Count != 1 || _sources.Count != 1
        || _segments[0].From > 0.001 || _segments[0].To < _sources[_segments[0].Source].Duration - 0.001;

    /// <summary>The full length of a source file, 0 when the timeline does not use it.</summary>
    public double SourceDuration(string path) => _sources.TryGetValue(path, out var source) ? source.Duration : 0;

    /// <summary>Where a run starts on the output, in seconds.</summary>
    public double StartOf(int index)
    {
        var start = 0.0;
        // An index past the end gives the total length.
        for (var i = 0; i < index && i < _segments.Count; i++) start += _segments[i].Length;
        return start;
    }

    public double EndOf(int index) => StartOf(index) + _segments[index].Length;

    /// <summary>Which run an output time falls in, and the matching source time. A time past the end belongs to the last run.</summary>
    public (int Index, double SourceSeconds) Locate(double editSeconds)
    {
        if (_segments.Count == 0) return (-1, 0);
        // Negative times map to the start of the first run, and times past the end map to the last
        // run.
        editSeconds = Math.Clamp(editSeconds, 0, Duration);
        var start = 0.0;
        for (var i = 0; i < _segments.Count; i++)
        {
            var s = _segments[i];
            // The last run also takes a time equal to Duration, which the strict test alone would
            // leave unmatched. With runs of 2 s and 3 s, time 2.0 lands at the From of run 1 and
            // time 5.0 at its To.
            if (editSeconds < start + s.Length || i == _segments.Count - 1)
                return (i, Math.Clamp(s.From + (editSeconds - start), s.From, s.To));
            start += s.Length;
        }

        return (_segments.Count - 1, _segments[^1].To);
    }

    /// <summary>Every output time a source instant lands on, once per run that played it. Unused footage maps to none, so a stray marker is dropped.</summary>
    public IReadOnlyList<double> EditTimesOf(string source, double sourceSeconds)
    {
        var times = new List<double>();
        var start = 0.0;
        foreach (var s in _segments)
        {
            // Both ends are inclusive. After a split at source 10, runs [5,10] and [10,15] both
            // match 10 and give output time 5 twice.
            if (string.Equals(s.Source, source, StringComparison.OrdinalIgnoreCase) && sourceSeconds >= s.From && sourceSeconds <= s.To)
                times.Add(start + sourceSeconds - s.From);
            start += s.Length;
        }

        return times;
    }

    /// <summary>Output times where one run stops and another begins.</summary>
    public IReadOnlyList<double> Cuts()
    {
        var cuts = new List<double>();
        var start = 0.0;
        // The loop stops one short, so a single run has no cuts.
        for (var i = 0; i < _segments.Count - 1; i++)
        {
            start += _segments[i].Length;
            cuts.Add(start);
        }

        return cuts;
    }

    /// <summary>
    ///     Splits the run under the given output time into two pieces, which do not move relative to each other. Gives
    ///     the index of the piece that follows in <paramref name="after" />, so the caller can select what the cut just created.
    /// </summary>
    public bool Split(double editSeconds, out int after)
    {
        after = -1;
        var (i, sourceSeconds) = Locate(editSeconds);
        if (i < 0) return false;
        var s = _segments[i];
        // Both pieces must keep MinSegment. Splitting a run of 10–11 at source 10.2 is refused.
        if (sourceSeconds - s.From < MinSegment || s.To - sourceSeconds < MinSegment) return false;
        var next = _segments.ToList();
        next[i] = s with { To = sourceSeconds };
        next.Insert(i + 1, s with { From = sourceSeconds });
        Apply(next);
        after = i + 1;
        return true;
    }

    /// <summary>Takes a run out. The last run cannot go, the timeline is never empty.</summary>
    public bool Remove(int index)
    {
        if (index < 0 || index >= _segments.Count || _segments.Count == 1) return false;
        var next = _segments.ToList();
        next.RemoveAt(index);
        Apply(next);
        return true;
    }

    /// <summary>Keeps one part of the timeline alone, in output time. For choosing the middle of an export.</summary>
    public bool KeepOnly(double fromEdit, double toEdit)
    {
        if (toEdit - fromEdit < MinSegment) return false;
        var next = new List<EditSegment>();
        var start = 0.0;
        foreach (var s in _segments)
        {
            // Each run is intersected with the range. A run at output 0–4 with From 10, kept over
            // 1–3, becomes 11–13.
            var from = Math.Max(fromEdit, start);
            var to = Math.Min(toEdit, start + s.Length);
            // Slivers under MinSegment are dropped, so a range edge just past a cut leaves no
            // fragment.
            if (to - from >= MinSegment) next.Add(s with { From = s.From + (from - start), To = s.From + (to - start) });
            start += s.Length;
        }

        // Nothing kept leaves the timeline and its undo history untouched.
        if (next.Count == 0) return false;
        Apply(next);
        return true;
    }

    /// <summary>Moves one end of a run, staying inside the source and the minimum length. Returns false when the move changes nothing.</summary>
    public bool Resize(int index, SegmentEdge edge, double sourceSeconds)
    {
        if (index < 0 || index >= _segments.Count) return false;
        var s = _segments[index];
        var duration = SourceDuration(s.Source);
        var resized = edge switch
        {
            SegmentEdge.Start => s with { From = Math.Clamp(sourceSeconds, 0, s.To - MinSegment) },
            _ => s with { To = Math.Clamp(sourceSeconds, s.From + MinSegment, duration) },
        };
        // Records compare by value. A clamped drag that changes nothing adds no undo step.
        if (resized == s) return false;
        var next = _segments.ToList();
        next[index] = resized;
        Apply(next);
        return true;
    }

    /// <summary>Moves a run to another place in the order.</summary>
    public bool Move(int from, int to)
    {
        if (from < 0 || from >= _segments.Count || to < 0 || to >= _segments.Count || from == to) return false;
        var next = _segments.ToList();
        var moved = next[from];
        next.RemoveAt(from);
        // The run ends up at index `to` of the final order in either direction. Move(0, 2) on
        // [A,B,C] gives [B,C,A].
        next.Insert(to, moved);
        Apply(next);
        return true;
    }

    /// <summary>Plays a run a second time, right after itself.</summary>
    public bool Duplicate(int index)
    {
        if (index < 0 || index >= _segments.Count) return false;
        var next = _segments.ToList();
        next.Insert(index + 1, _segments[index]);
        Apply(next);
        return true;
    }

    /// <summary>Back to the clip as it was opened. One step, so it can be undone.</summary>
    public bool Reset()
    {
        // One whole run per source, in the dictionary's order.
        var whole = _sources.Values.Select(s => new EditSegment(s.Path, 0, s.Duration)).ToList();
        if (whole.SequenceEqual(_segments)) return false;
        Apply(whole);
        return true;
    }

    /// <summary>
    ///     Opens a gesture: every change until <see cref="EndGesture" /> counts as one step. A handle drag, a batch move
    ///     and the like would otherwise bury the undo stack in intermediate positions.
    /// </summary>
    public void BeginGesture()
    {
        // A nested Begin keeps the first snapshot, so the gesture spans from the outermost start.
        _gestureStart ??= _segments;
    }

    public void EndGesture()
    {
        if (_gestureStart is null) return;
        var start = _gestureStart;
        _gestureStart = null;
        // A gesture that ends where it began adds no step.
        if (start.SequenceEqual(_segments)) return;
        PushUndo(start);
        _redo.Clear();
        Changed?.Invoke();
    }

    public bool Undo()
    {
        // An open gesture is closed first so undo reverts it as a whole.
        if (_gestureStart is not null) EndGesture();
        if (_undo.Count == 0) return false;
        _redo.Push(_segments);
        _segments = _undo.Pop();
        Changed?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        PushUndo(_segments);
        _segments = _redo.Pop();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Raised after the timeline changes, whatever the cause.</summary>
    public event Action Changed;

    private void Apply(List<EditSegment> next)
    {
        // Inside a gesture nothing is pushed. EndGesture pushes the opening snapshot once.
        if (_gestureStart is null)
        {
            PushUndo(_segments);
            _redo.Clear();
        }

        // Every edit builds a new list and never mutates the current one, because the undo and
        // redo stacks hold these same list references.
        _segments = next;
        Changed?.Invoke();
    }

    private void PushUndo(IReadOnlyList<EditSegment> state)
    {
        _undo.Push(state);
        if (_undo.Count <= MaxUndo) return;
        // A stack enumerates newest first. Take keeps the newest MaxUndo, and Reverse re-pushes
        // them in order, so the oldest entry is the one lost.
        var kept = _undo.Take(MaxUndo).Reverse().ToList();
        _undo.Clear();
        foreach (var s in kept) _undo.Push(s);
    }

    /// <summary>A segment restated against the source, with its ends pinned; null for a source the timeline does not know.</summary>
    private EditSegment Clamp(EditSegment s)
    {
        if (!_sources.TryGetValue(s.Source, out var source)) return null;
        var from = Math.Clamp(s.From, 0, source.Duration);
        var to = Math.Clamp(s.To, 0, source.Duration);
        // The source's own Path is stored, not the segment's spelling, so paths differing only in
        // case all take the registered form.
        return to - from < MinSegment ? null : new EditSegment(source.Path, from, to);
    }
}
