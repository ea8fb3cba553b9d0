/*
 * Reports whether frame timing works, needs permission, or is unavailable.
 */
namespace RenroLor.Desktop.Services.Stats;

internal enum FrameTiming
{
    Ok,
    NeedsPermission,
    Unavailable,
}
