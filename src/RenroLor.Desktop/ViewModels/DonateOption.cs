using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One suggested amount, or the "any amount" choice.</summary>
public sealed class DonateOption
{
    private const string StorePages = "";

    internal DonateOption(decimal dollars)
    {
        Dollars = dollars;
        // Zero or less becomes the "any amount" choice. Otherwise the value is passed in whole
        // cents, so 5 becomes 500, and the cast drops anything past the cent.
        Label = dollars > 0 ? Services.Donations.Money((long)(dollars * 100)) : "Any amount";
        DonateCommand = new RelayCommand(
            () => Shell.Open(PlanConfig.DonateLink(dollars)),
            () => StorePages.Length > 0);
    }

    internal decimal Dollars { get; }
    public string Label { get; }
    /// <summary>
    /// Uses the same zero-or-less rule as the label.
    /// </summary>
    public bool IsAny => Dollars <= 0;

    /// <summary>Empty until the store pages are uploaded; the button is off until then.</summary>
    public RelayCommand DonateCommand { get; }
}
