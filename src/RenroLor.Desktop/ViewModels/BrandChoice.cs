using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Cloud;

namespace RenroLor.Desktop.ViewModels;

/// <summary>A brand the user can pick, the plan it needs, and the team kit it comes from, if any.</summary>
public sealed record BrandChoice(string Id, string Label, Plan Needs, string? Team = null, TeamKit? Kit = null)
{
    /// <summary>
    /// Free brands work on any plan, and any plan but Free unlocks every other brand.
    /// </summary>
    public bool AllowedOn(Plan plan) => Needs == Plan.Free || plan != Plan.Free;

    public override string ToString() => Label;
}
