/*
 * Code-behind for the dimension inspector; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DaltaZo.Views.Inspector;

public partial class DimensionInspectorView : UserControl
{
    public DimensionInspectorView()
    {
        InitializeComponent();
    }
}
