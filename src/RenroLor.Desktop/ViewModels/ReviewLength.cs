/*
 * Labelled choices for review length and removal delay; ToString shows only the label.
 */
namespace RenroLor.Desktop.ViewModels;

public sealed record ReviewLength(string Label, int Hours)
{
    public override string ToString() => Label;
}

public sealed record RemoveAfterChoice(string Label, int? Days)
{
    public override string ToString() => Label;
}
