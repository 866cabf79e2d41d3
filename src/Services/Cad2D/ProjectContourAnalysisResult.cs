/*
 * Collects the results of a project-wide contour analysis: closed contour areas and a sign for
 * each wall line. Both are filled through internal methods and read through public queries.
 */
using DaltaZo.Models;

namespace DaltaZo.Services.Cad2D;

public sealed class ProjectContourAnalysisResult
{
    private readonly Dictionary<Guid, int> _wallInwardSignByLineId = new();
    private readonly List<ClosedContourAreaInfo> _closedContours = new();

    /// <summary>
    /// 当前项目所有合法、非自相交、非零面积的闭合轮廓。
    /// </summary>
    public IReadOnlyList<ClosedContourAreaInfo> ClosedContours => _closedContours;

    /// <summary>
    /// 单个墙线运行内缩符号：+1 向环内、-1 向环外；未命中时返回 +1。
    /// </summary>
    public int GetWallInwardSign(Guid lineId)
    {
        if (!_wallInwardSignByLineId.TryGetValue(lineId, out var sign) || sign == 0)
        {
            return 1;
        }
        return sign;
    }

    /// <summary>
    /// 按平面过滤项目级面积结果。平面 Id 为 Guid.Empty 的结果归入项目第一个平面。
    /// </summary>
    public IReadOnlyList<ClosedContourAreaInfo> GetContoursForPlane(Guid planeId, ProjectDocument project)
    {
        // Contours with an empty PlaneId belong to the first plane. With planes A and B, asking
        // for A also returns the empty-plane contours, and asking for Guid.Empty also returns A's.
        var defaultPlaneId = project.Planes?.FirstOrDefault()?.Id ?? Guid.Empty;
        return _closedContours
            .Where(x => x.PlaneId == planeId
                        || (x.PlaneId == Guid.Empty && planeId == defaultPlaneId)
                        || (planeId == Guid.Empty && x.PlaneId == defaultPlaneId))
            .ToList();
    }

    internal void SetWallInwardSign(Guid lineId, int sign)
    {
        // A zero sign is ignored, so any earlier sign stored for the line stays.
        if (sign == 0)
        {
            return;
        }
        // Stored values are reduced to 1 or -1, so 5 becomes 1 and -3 becomes -1.
        _wallInwardSignByLineId[lineId] = sign > 0 ? 1 : -1;
    }

    internal bool WallLineEligible(Guid lineId)
        => _wallInwardSignByLineId.ContainsKey(lineId);

    internal void AddClosedContour(ClosedContourAreaInfo info)
    {
        _closedContours.Add(info);
    }
}
