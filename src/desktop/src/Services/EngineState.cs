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
    Valid,
    Rejected,
    Offline,
}

internal enum LogLevel
{
    Info,
    Warn,
    Error,
}
