/*
 * Holds one name shown in the credits, with optional tag.
 */
namespace RenroLor.Desktop.ViewModels;

public sealed record CreditName(string Name, bool Ultra, string? Tag = null)
{
    public bool HasTag => Tag != null;
}
