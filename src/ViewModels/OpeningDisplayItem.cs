/*
 * Plain holder for an opening's position and size; setting its properties raises no change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;

namespace DaltaZo.ViewModels;

public class OpeningDisplayItem
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Top { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
