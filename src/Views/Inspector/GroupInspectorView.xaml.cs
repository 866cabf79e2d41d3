/*
 * Inspector for a group where pressing Enter in a coordinate box pushes its text to the bound
 * source. It then clears keyboard focus and marks the key handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DaltaZo.Views.Inspector;

public partial class GroupInspectorView : UserControl
{
    public GroupInspectorView()
    {
        InitializeComponent();
    }

    private void Coordinate_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (sender is TextBox textBox)
            {
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
    }
}
