using System.Globalization;
using System.Runtime.Versioning;
using System.Speech.Recognition;

namespace RenroLor.Desktop.Services.Editing;

/// <summary>
/// Writes the words down. It takes each part's sound from the clip itself (the microphone
/// when there is one, else the mixed track) through Windows's own recogniser, which is the
/// same engine that types dictation into every other Windows program. Captions are about the
/// voice, so a game's music and effects aren't in what it hears.
/// </summary>
internal static class SpeechCaptions
{
    public static bool Available => OperatingSystem.IsWindows() && File.Exists(AppPaths.EngineExe);

    public static async Task<IReadOnlyList<CaptionLine>> MakeAsync(
        EditTimeline timeline, Action<int> progress, CancellationToken cancel = default)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(AppPaths.EngineExe))
            throw new EditFailedException("Captions need renrolor.exe next to the app, on Windows.");

        var folder = Path.Combine(AppPaths.DataDir, "Captions");
        Directory.CreateDirectory(folder);
        var lines = new List<CaptionLine>();
        double offset = 0;                               // where each part starts on the timeline
        var parts = timeline.Segments.ToList();
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var wav = Path.Combine(folder, $"part{i}.wav");
            try
            {
                var args = new List<string>
                {
                    "--audio", part.Source, wav, "--track",
                    MicTrack(part.Source).ToString(CultureInfo.InvariantCulture),
                    "--from", ExportRecipe.Number(part.From),
                    "--to", ExportRecipe.Number(part.To),
                };
                var (code, failure) = await EngineCommand.RunAsync(args, _ => { }, cancel);
                if (code != 0 || !File.Exists(wav))
                    throw new EditFailedException("Couldn't read the sound of " + Path.GetFileName(part.Source)
                        + ": " + (failure?.Replace("Audio failed: ", "") ?? $"code {code}"));

                // The recogniser is synchronous COM work, so off the UI thread it goes.
                var heard = await Task.Run(
                    () => OperatingSystem.IsWindows() ? Recognize(wav, cancel) : new List<CaptionLine>(),
                    cancel);
                lines.AddRange(CaptionLines.Shift(heard, offset, part.Length));
            }
            finally
            {
                // These are throwaway; a clip worth of PCM is hundreds of megs, so never leave it.
                try { File.Delete(wav); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            offset += part.Length;
            progress((i + 1) * 100 / parts.Count);
        }
        return lines.OrderBy(l => l.From).ToList();
    }

    /// <summary>Where the microphone is among the clip's tracks, which go desktop first
    /// then microphone, or -1 when there is no microphone.</summary>
    internal static int MicTrack(IReadOnlyList<string>? tracks, int streamCount = 0)
    {
        if (tracks is not null)
        {
            for (var i = 0; i < tracks.Count; i++)
                if (tracks[i] == "mic") return i;
            return -1;
        }
        // A capture before the roles were recorded took a microphone exactly when it made two
        // tracks, so an old clip is no worse off than it was before this.
        return streamCount == 2 ? 1 : -1;
    }

    private static int MicTrack(string clip)
    {
        var meta = ClipMetadataFile.Read(clip);
        return MicTrack(meta?.AudioTracks,
            meta?.AudioTracks is null ? Mp4Info.CountAudioTracks(clip) /* predates the metadata */ : 0);
    }

    [SupportedOSPlatform("windows")]
    private static List<CaptionLine> Recognize(string wav, CancellationToken cancel)
    {
        SpeechRecognitionEngine engine;
        try { engine = new SpeechRecognitionEngine(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or PlatformNotSupportedException
            or System.Runtime.InteropServices.COMException)
        {
            throw new EditFailedException("Captions use Windows speech recognition, which isn't set up on this PC. " +
                "Add a speech language in Windows Settings > Time & language > Speech, then try again.");
        }

        using (engine)
        using (var done = new ManualResetEventSlim())
        {
            var lines = new List<CaptionLine>();
            engine.LoadGrammar(new DictationGrammar());
            engine.SetInputToWaveFile(wav);
            engine.SpeechRecognized += (_, e) =>
            {
                if (e.Result.Audio is not { } audio || e.Result.Confidence < 0.2f) return;
                lock (lines) lines.AddRange(CaptionLines.FromPhrase(e.Result.Text, audio.AudioPosition.TotalSeconds,
                    audio.Duration.TotalSeconds));
            };
            engine.RecognizeCompleted += (_, _) => done.Set();
            // Multiple reads the whole file; Single would give up after the first phrase.
            engine.RecognizeAsync(RecognizeMode.Multiple);

            using (cancel.Register(engine.RecognizeAsyncCancel))
                done.Wait();
            cancel.ThrowIfCancellationRequested();
            lock (lines) return lines.ToList();
        }
    }
}
