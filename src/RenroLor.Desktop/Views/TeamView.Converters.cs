/*
 * Supplies a converter turning a bool into an opacity, fading true values to half.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace RenroLor.Desktop.Views;

public partial class TeamView : UserControl
{
    /// <summary>
    /// True gives 0.5 and false gives full opacity 1.0.
    /// </summary>
    public static readonly IValueConverter ResolvedOpacity =
        new FuncValueConverter<bool, double>(resolved => resolved ? 0.5 : 1.0);

}
