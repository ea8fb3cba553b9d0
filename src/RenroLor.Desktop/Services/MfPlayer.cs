/*
 * Wraps an MFPlay COM player bound to a window handle. Open replaces any previous player, and the
 * other members forward straight to it, doing nothing or returning a default while none is open.
 * Positions cross the boundary as a PROPVARIANT of 100-ns ticks, the same unit as TimeSpan ticks,
 * so no conversion is needed. Close and Dispose can be called repeatedly.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Plays a video in a window with Media Foundation's MFPlay: the player draws into the window
/// itself, and this class only forwards play, pause, seek and volume.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class MfPlayer : IVideoPlayer
{
    private readonly nint _hwnd;
    private IMFPMediaPlayer? _player;

    public MfPlayer(nint hwnd) => _hwnd = hwnd;

    public void Open(string path)
    {
        // Any previous player is closed first so reopening never leaves the old one running.
        Close();
        // A failure is thrown as its COMException, as the callers read it.
        Marshal.ThrowExceptionForHR(MFPCreateMediaPlayer(path, false, 0, 0, _hwnd, out var player));
        // The player is assigned only after a successful create, so a failed Open leaves no
        // player.
        _player = player;
    }

    public void Close()
    {
        _player?.Shutdown();
        _player = null;
    }

    /// <summary>
    /// HRESULTs from these calls are ignored.
    /// </summary>
    public void Play() => _player?.Play();
    public void Pause() => _player?.Pause();

    public void Seek(TimeSpan position)
    {
        if (_player == null) return;
        // TimeSpan ticks are already in 100-ns units, so the value is passed through unchanged.
        var value = new PropVariant { Type = 20, Value = position.Ticks }; // VT_I8, 100-ns units
        var positionType = Guid.Empty;                                       // MFP_POSITIONTYPE_100NS
        _player.SetPosition(ref positionType, ref value);
    }

    /// <summary>
    /// Reads zero when no player is open or the read fails, whereas Duration stays null in those
    /// cases.
    /// </summary>
    public TimeSpan Position => Read((IMFPMediaPlayer p, ref Guid g, out PropVariant v) => p.GetPosition(ref g, out v)) ?? TimeSpan.Zero;

    public TimeSpan? Duration => Read((IMFPMediaPlayer p, ref Guid g, out PropVariant v) => p.GetDuration(ref g, out v));

    /// <summary>
    /// Only raw states 0 to 3 are cast; a failed call or any other value reads as Empty.
    /// </summary>
    public PlaybackState State =>
        _player != null && _player.GetState(out var state) >= 0 && state <= 3 ? (PlaybackState)state : PlaybackState.Empty;

    public float Volume
    {
        get => _player != null && _player.GetVolume(out var v) >= 0 ? v : 1f;
        // The value is clamped before it reaches MFPlay, so 1.5 sets 1.
        set => _player?.SetVolume(Math.Clamp(value, 0f, 1f));
    }

    /// <summary>Redraws the current frame, fitted to the window.</summary>
    public void UpdateVideo() => _player?.UpdateVideo();

    public void Dispose() => Close();

    /// <summary>
    /// This delegate lets Position and Duration share Read, since GetPosition and GetDuration take
    /// the same arguments.
    /// </summary>
    private delegate int Reader(IMFPMediaPlayer player, ref Guid positionType, out PropVariant value);

    private TimeSpan? Read(Reader read)
    {
        if (_player == null) return null;
        var positionType = Guid.Empty;
        // A value is accepted only with a non-negative HRESULT and a variant type of 20 or 21.
        return read(_player, ref positionType, out var value) >= 0 && value.Type is 20 or 21
            ? TimeSpan.FromTicks(value.Value)
            : null;
    }

    /// <summary>
    /// PROPVARIANT takes 24 bytes on 64-bit, with the 64-bit payload at offset 8 after the type tag
    /// and reserved words.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public long Value;
    }

    /// <summary>
    /// With startPlayback false the player is created without playing, and a zero callback asks for
    /// no event notifications.
    /// </summary>
    [LibraryImport("mfplay.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int MFPCreateMediaPlayer(string url, [MarshalAs(UnmanagedType.Bool)] bool startPlayback,
        int options, nint callback, nint hwnd, out IMFPMediaPlayer player);

    // IMFPMediaPlayer's vtable, in order; only the called methods have their real signatures.
    [GeneratedComInterface]
    [Guid("A714590A-58AF-430a-85BF-44F5EC838D85")]
    internal partial interface IMFPMediaPlayer
    {
        /// <summary>
        /// Entries must stay in vtable order: removing or reordering one shifts every later slot
        /// and calls the wrong method.
        /// </summary>
        [PreserveSig] int Play();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
        [PreserveSig] int FrameStep();
        [PreserveSig] int SetPosition(ref Guid positionType, ref PropVariant position);
        [PreserveSig] int GetPosition(ref Guid positionType, out PropVariant position);
        [PreserveSig] int GetDuration(ref Guid positionType, out PropVariant duration);
        [PreserveSig] int SetRate(float rate);
        [PreserveSig] int GetRate(out float rate);
        [PreserveSig] int GetSupportedRates(int forward, out float slowest, out float fastest);
        [PreserveSig] int GetState(out int state);
        [PreserveSig] int CreateMediaItemFromURL(nint url, int sync, nint userData, out nint item);
        [PreserveSig] int CreateMediaItemFromObject(nint obj, int sync, nint userData, out nint item);
        [PreserveSig] int SetMediaItem(nint item);
        [PreserveSig] int ClearMediaItem();
        [PreserveSig] int GetMediaItem(out nint item);
        [PreserveSig] int GetVolume(out float volume);
        [PreserveSig] int SetVolume(float volume);
        [PreserveSig] int GetBalance(out float balance);
        [PreserveSig] int SetBalance(float balance);
        [PreserveSig] int GetMute(out int mute);
        [PreserveSig] int SetMute(int mute);
        [PreserveSig] int GetNativeVideoSize(nint video, nint arVideo);
        [PreserveSig] int GetIdealVideoSize(nint min, nint max);
        [PreserveSig] int SetVideoSourceRect(nint rect);
        [PreserveSig] int GetVideoSourceRect(nint rect);
        [PreserveSig] int SetAspectRatioMode(int mode);
        [PreserveSig] int GetAspectRatioMode(out int mode);
        [PreserveSig] int GetVideoWindow(out nint hwnd);
        [PreserveSig] int UpdateVideo();
        [PreserveSig] int SetBorderColor(int color);
        [PreserveSig] int GetBorderColor(out int color);
        [PreserveSig] int InsertEffect(nint effect, int optional);
        [PreserveSig] int RemoveEffect(nint effect);
        [PreserveSig] int RemoveAllEffects();
        [PreserveSig] int Shutdown();
    }
}
