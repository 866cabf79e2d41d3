using System;
using System.Windows;

namespace DaltaZo.Core.Models;

/// <summary>A constraint handle on the 2D plan: its screen box, its line, kind and partner line.</summary>
public class ConstraintHandleInfo
{
    public Rect Bounds { get; set; }
    public Guid LineId { get; set; }
    public Guid? TargetLineId { get; set; }
    public string Type { get; set; } = string.Empty;
}
