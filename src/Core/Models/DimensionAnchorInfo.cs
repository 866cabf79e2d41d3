using System;
using System.Windows;

namespace DaltaZo.Core.Models;

/// <summary>
/// A point a dimension can be tied to: where it is, what kind of anchor it is, the node or
/// opening it belongs to, and for wall corners and faces the wall and its side (+1 or -1).
/// </summary>
public struct DimensionAnchorInfo
{
    public Point WorldPoint { get; set; }
    public DimensionAnchorKind Kind { get; set; }
    public Guid? ElementId { get; set; }
    public Guid? WallLineId { get; set; }
    public int WallSideSign { get; set; }
}
