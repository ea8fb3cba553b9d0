namespace RenroLor.Desktop.Services.Stats;

internal enum FrameTiming
{
    Reading,
    NeedsPermission,
    Unavailable,
}
