using System.Collections.Generic;
using System.Diagnostics;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One of the three plans, as Settings lays them out.</summary>
public sealed class PlanOffer : ObservableObject
{
    private readonly PlanViewModel _owner;

    internal PlanOffer(PlanInfo info, PlanViewModel owner)
    {
        Info = info;
        _owner = owner;
        SubscribeCommand = new RelayCommand(
            () => Shell.Open(PlanConfig.CheckoutUrl(info.Plan)),
            () => CanSubscribe);
    }

    internal PlanInfo Info { get; }
    public RelayCommand SubscribeCommand { get; }

    public string Label => Info.Label;
    public string PriceText => Info.YearlyText.Length > 0 ? Info.PriceText + " " + Info.YearlyText : Info.PriceText;
    public IReadOnlyList<string> Perks => Info.Perks;

    /// <summary>
    /// This reads the owner's plan on every call, so the view only updates when Refresh is called.
    /// </summary>
    public bool IsCurrent => _owner.Plan == Info.Plan;
    public bool IsUltra => Info.Plan == Plan.Ultra;

    /// <summary>Off for the current plan, and for a plan without a store page yet, since there's nowhere to go.</summary>
    public bool CanSubscribe => !IsCurrent && PlanConfig.CheckoutUrl(Info.Plan).Length > 0;

    /// <summary>
    /// Relies on the plan enum's order. When the current plan ranks above this one, the button
    /// reads "Switch" instead of "Subscribe".
    /// </summary>
    public string ButtonText => IsCurrent ? "Your plan" : PlanConfig.CheckoutUrl(Info.Plan).Length == 0 ? "Coming soon" : _owner.Plan > Info.Plan ? "Switch" : "Subscribe";

    internal void Refresh()
    {
        // An empty name tells bindings that every property changed.
        Raise(string.Empty);
        // CanExecute isn't a property, so the command needs its own notification.
        SubscribeCommand.NotifyCanExecuteChanged();
    }
}
