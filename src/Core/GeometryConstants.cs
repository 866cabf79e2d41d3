using System;
using DaltaZo.Models;

namespace DaltaZo.Core;

/// <summary>Tolerances and tests for lines that meet at a node of the 2D plan.</summary>
public static class GeometryConstants
{
    /// <summary>Two directions count as one line when the sine of the angle between them is below this.</summary>
    public const double CollinearSineTolerance = 0.005;

    /// <summary>Overlaps up to this length (mm) are not perceptible.</summary>
    public const double OverlapToleranceMm = 1.0;

    /// <summary>
    /// True when other is another straight line (not line itself, not the reference line) that
    /// ends on the node and runs along the same straight line as line.
    /// </summary>
    public static bool IsSameLineSpan(LineModel other, LineModel line, NodeModel node, Guid referenceId)
    {
        if (other == null || line == null || node == null || other.Id == line.Id || other.Id == referenceId) return false;
        if (other.StartNodeId != node.Id && other.EndNodeId != node.Id) return false;
        if (!TryGetDirection(other, out double ox, out double oy) || !TryGetDirection(line, out double lx, out double ly)) return false;
        return Math.Abs(ox * ly - oy * lx) < CollinearSineTolerance;
    }

    /// <summary>True when the two lines cover a common stretch longer than the tolerance.</summary>
    public static bool HasPerceptibleOverlap(LineModel a, LineModel b)
    {
        if (!TryGetDirection(a, out double ux, out double uy) || b?.StartNode == null || b.EndNode == null) return false;
        double aLen = a.ChordLength;
        double t1 = (b.StartNode.X - a.StartNode.X) * ux + (b.StartNode.Y - a.StartNode.Y) * uy;
        double t2 = (b.EndNode.X - a.StartNode.X) * ux + (b.EndNode.Y - a.StartNode.Y) * uy;
        double overlap = Math.Min(aLen, Math.Max(t1, t2)) - Math.Max(0, Math.Min(t1, t2));
        return overlap > OverlapToleranceMm;
    }

    private static bool TryGetDirection(LineModel line, out double ux, out double uy)
    {
        ux = uy = 0;
        if (line?.StartNode == null || line.EndNode == null || line.IsArc) return false;
        double len = line.ChordLength;
        if (len < 0.1) return false;
        ux = (line.EndNode.X - line.StartNode.X) / len;
        uy = (line.EndNode.Y - line.StartNode.Y) / len;
        return true;
    }
}
