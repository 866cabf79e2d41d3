/*
 * Code-behind for the 2D plan view control; its constructor only loads the XAML-defined layout.
 */
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DaltaZo.Views
{
    public partial class Plan2DView : UserControl
    {
        public Plan2DView() => InitializeComponent();
    }
}
