using System;
using System.Windows;
using DaltaZo.Core.Enums;

namespace DaltaZo.Core.Models;

/// <summary>A constraint handle on the 2D plan: its screen box, kind and partner line.</summary>
public sealed class ConstraintHandleInfo
{
    public Rect Bounds { get; set; }
    public ConstraintHandleTypes Type { get; set; }
    public Guid? TargetLineId { get; set; }
}
