/*
 * Code-behind for the node inspector; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DaltaZo.Views.Inspector;

public partial class NodeInspectorView : UserControl
{
    public NodeInspectorView()
    {
        InitializeComponent();
    }
}
