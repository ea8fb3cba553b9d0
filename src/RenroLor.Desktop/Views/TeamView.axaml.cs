using Avalonia.Controls;

namespace RenroLor.Desktop.Views;

public partial class TeamView : UserControl
{
}
