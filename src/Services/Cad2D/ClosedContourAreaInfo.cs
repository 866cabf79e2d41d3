using System.Globalization;
using System.Windows;

namespace DaltaZo.Services.Cad2D;

/// <summary>
/// 项目内单个非自相交简单闭合轮廓的面积结果。
/// 结果以平方米为统一单位。
/// </summary>
public sealed class ClosedContourAreaInfo
{
    /// <summary>
    /// 轮廓所属平面 Id。
    /// </summary>
    public Guid PlaneId { get; init; }

    /// <summary>
    /// 轮廓 Id；切片后的每块轮廓独立存在，旧 MultiLine 来源可为空。
    /// </summary>
    public Guid? ContourId { get; init; }

    /// <summary>
    /// 轮廓名称，用于点击查看时显示。
    /// </summary>
    public string? ContourName { get; init; }

    /// <summary>
    /// 世界坐标顶点（米）。
    /// </summary>
    public required IReadOnlyList<Point> PolygonPoints { get; init; }

    /// <summary>
    /// 轮廓中心点（米），用于查看轮廓视口定位范围。
    /// </summary>
    public Point CenterPoint { get; init; }

    /// <summary>
    /// 总面积（平方米），统一浮点计算。
    /// </summary>
    public double TotalAreaM2 { get; init; }

    /// <summary>
    /// 有效面积(可建筑面积)（平方米）。
    /// </summary>
    public double UsefulAreaM2 { get; init; }

    /// <summary>
    /// 兼容旧调用方的总面积别名。
    /// </summary>
    public double AreaM2 => TotalAreaM2;

    /// <summary>
    /// Invariant culture keeps the decimal point fixed whatever the UI culture. F2 rounds both
    /// areas to two places, so 12.5 shows as 12.50.
    /// </summary>
    public string FormattedAreaText => string.Create(CultureInfo.InvariantCulture, $"{TotalAreaM2:F2} ㎡ / 有效 {UsefulAreaM2:F2} ㎡");
}
