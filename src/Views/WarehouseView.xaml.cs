using System.Windows.Controls;

namespace DaltaZo.Views;

/// <summary>
/// The warehouse screen: specification, offcuts and the user's own stock, bound to the
/// WarehouseViewModel that the main view model sets as its DataContext.
/// </summary>
public partial class WarehouseView : UserControl
{
    public WarehouseView()
    {
        InitializeComponent();
    }
}
