/*
 * Carries one snap lookup's outcome: the snapped world point, the hit object and the snap kind,
 * where any Type other than None counts as snapped.
 */
using System.Windows;

namespace DaltaZo.Services.Cad2D;

public class SnapResult
{
    /// <summary>捕捉后的世界坐标</summary>
    public Point WorldPoint { get; set; }

    /// <summary>捕捉到的对象（LineItem、PolylineItem、PointItem 等）</summary>
    public object? SnappedItem { get; set; }

    /// <summary>捕捉类型</summary>
    public SnapType Type { get; set; }

    /// <summary>是否成功捕捉</summary>
    public bool HasSnapped => Type != SnapType.None;
}
