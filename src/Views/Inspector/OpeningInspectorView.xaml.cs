/*
 * Code-behind for the opening inspector; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DaltaZo.Views.Inspector;

public partial class OpeningInspectorView : UserControl
{
    public OpeningInspectorView()
    {
        InitializeComponent();
    }
}
