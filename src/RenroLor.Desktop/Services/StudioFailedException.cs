/*
 * Defines a sealed exception type that carries only a message, with no inner exception.
 */
namespace RenroLor.Desktop.Services;

internal sealed class StudioFailedException : Exception
{
    public StudioFailedException(string message) : base(message) { }
}
