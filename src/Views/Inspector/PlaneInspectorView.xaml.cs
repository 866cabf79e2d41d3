/*
 * Code-behind for the plane inspector; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DaltaZo.Views.Inspector;

public partial class PlaneInspectorView : UserControl
{
    public PlaneInspectorView()
    {
        InitializeComponent();
    }
}
