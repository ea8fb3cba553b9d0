/*
 * Declares status enums shared by the services: engine state, playback state, license outcome and
 * log severity level.
 */
namespace RenroLor.Desktop.Services;

internal enum EngineState
{
    Stopped,
    Starting,
    Running,
    Missing,
    Unsupported,
}

internal enum PlaybackState
{
    Empty,
    Stopped,
    Playing,
    Paused,
}

internal enum LicenseOutcome
{
    Ok,
    Invalid,
    Grace,
    Offline,
}

internal enum LogLevel
{
    Info,
    Warn,
    Error,
}
