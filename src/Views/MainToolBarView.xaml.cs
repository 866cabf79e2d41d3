/*
 * Code-behind for the main toolbar whose structural-setup button asks the hosting main window to
 * open structural setup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DaltaZo.Views;

public partial class MainToolBarView : UserControl
{
    public MainToolBarView()
    {
        InitializeComponent();
    }

    private void OnOpenStructuralClick(object sender, RoutedEventArgs e)
    {
        // The cast yields null when this control is hosted in any window other than MainWindow,
        // and the click then does nothing.
        var parent = Window.GetWindow(this) as MainWindow;
        parent?.OpenStructuralSetup();
    }
}
