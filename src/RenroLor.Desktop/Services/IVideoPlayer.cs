/*
 * Describes a disposable video player with open, close, play, pause, seek and volume control;
 * Duration is nullable and may be absent.
 */
namespace RenroLor.Desktop.Services;

internal interface IVideoPlayer : IDisposable
{
    void Open(string path);
    void Close();
    void Play();
    void Pause();
    void Seek(TimeSpan position);
    TimeSpan Position { get; }
    TimeSpan? Duration { get; }
    PlaybackState State { get; }
    float Volume { get; set; }
}
