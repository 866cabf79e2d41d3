/*
 * Holds the ordered wall lines of one contour on a plane and works out whether they form a closed
 * loop. ValidateClosure first fills in a missing plane from its lines, then calls
 * SortLinesSequentially to put the lines in chain order, and then checks that chain and stores the
 * result in IsClosed. ContourType drives the zero-based ContourTypeIndex and the classification
 * flags. ContainsPoint and IsIntersectsWith give geometric tests against a plan point and against
 * another contour.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace DaltaZo.Models;

public partial class ContourModel : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [ObservableProperty]
    private Guid planeId;

    /// <summary>
    /// Plain backing field: assigning Plane, Priority or Lines raises no change notification,
    /// unlike the generated properties.
    /// </summary>
    private PlaneModel plane;

    [JsonIgnore]
    public PlaneModel Plane
    {
        get => plane;
        set => plane = value;
    }

    [ObservableProperty]
    private string name = "ККД";

    private int priority = 1;

    public int Priority
    {
        get => priority;
        set => priority = value;
    }

    [ObservableProperty]
    private int contourType = 2;

    /// <summary>
    /// Generated hook that runs after ContourType changes; it re-raises the notice for the derived
    /// index so bindings to it refresh too.
    /// </summary>
    partial void OnContourTypeChanged(int value)
    {
        OnPropertyChanged(nameof(ContourTypeIndex));
    }

    [JsonIgnore]
    public int ContourTypeIndex
    {
        // Zero-based view of the type: type 2 reads as index 1, and writing index 0 sets type 1.
        get => ContourType - 1;
        set
        {
            if (ContourType != value + 1)
            {
                ContourType = value + 1;
            }
        }
    }

    [ObservableProperty]
    private int orderInType = 1;

    [ObservableProperty]
    private bool isClosed;

    private ObservableCollection<LineModel> lines = new();
    public ObservableCollection<LineModel> Lines
    {
        get => lines;
        set => lines = value;
    }

    public void ValidateClosure()
    {
        // A contour without a plane takes the plane of its first non-null line that has one; an
        // existing PlaneId is never overwritten.
        if (Lines.Count > 0 && PlaneId == Guid.Empty)
        {
            var firstWithPlane = Lines.FirstOrDefault(l => l != null && l.PlaneId != Guid.Empty);
            if (firstWithPlane != null)
            {
                PlaneId = firstWithPlane.PlaneId;
                Plane = firstWithPlane.Plane;
            }
        }

        // Sorting comes before the checks so the neighbour test below sees the lines in chain
        // order; it may rebuild Lines as a side effect.
        if (Lines.Count >= 2)
        {
            SortLinesSequentially();
        }

        if (Lines.Count < 2 || Lines.Any(l => l == null))
        {
            IsClosed = false;
            return;
        }

        if (Lines.Count == 2)
        {
            var l1 = Lines[0];
            var l2 = Lines[1];
            // Two lines can only close as two distinct, non-degenerate walls sharing both ends,
            // and at least one must be an arc.
            if (l1 == null || l2 == null || l1.Id == l2.Id ||
                l1.StartNodeId == l1.EndNodeId || l2.StartNodeId == l2.EndNodeId ||
                (!l1.IsArc && !l2.IsArc))
            {
                IsClosed = false;
                return;
            }

            bool sameDir1 = l1.StartNodeId == l2.StartNodeId && l1.EndNodeId == l2.EndNodeId;
            bool sameDir2 = l1.StartNodeId == l2.EndNodeId && l1.EndNodeId == l2.StartNodeId;
            if (!sameDir1 && !sameDir2)
            {
                IsClosed = false;
                return;
            }

            // The sagitta's sign is taken relative to the line's direction, so a reversed l2 is
            // negated. Example: l1 = 5 and a reversed l2 = 5 gives 5 - (-5) = 10, which is closed.
            // Two lines running the same way, each with sagitta 5, give 0 and are left open.
            double alignedSagitta2 = (l2.StartNodeId == l1.StartNodeId) ? l2.ArcSagitta : -l2.ArcSagitta;
            IsClosed = Math.Abs(l1.ArcSagitta - alignedSagitta2) >= 1.0;
            return;
        }

        // Проверка: все узлы появляются ровно 2 раза
        bool allNodesInTwoLines = Lines
            .Select(l => l.StartNodeId)
            .Concat(Lines.Select(l => l.EndNodeId))
            .GroupBy(nodeId => nodeId)
            .ToList()
            .All(g => g.Count() == 2);

        // Each node id must occur exactly twice among all endpoints. For the triangle A-B, B-C,
        // C-A every node has two. A node shared by two loops would have four and fails here.
        if (!allNodesInTwoLines)
        {
            IsClosed = false;
            return;
        }

        // Проверка: для каждой линии следующая линия имеет общий узел
        for (int i = 0; i < Lines.Count; i++)
        {
            var current = Lines[i];
            // The modulo wraps the last line back to the first, so the loop closing edge is
            // checked too.
            var next = Lines[(i + 1) % Lines.Count];

            bool isConnected =
                current.StartNodeId == next.StartNodeId ||
                current.StartNodeId == next.EndNodeId ||
                current.EndNodeId == next.StartNodeId ||
                current.EndNodeId == next.EndNodeId;

            // For example, two disjoint triangles pass the count check but fail here where the
            // last line of one meets the first line of the other.
            if (!isConnected)
            {
                IsClosed = false;
                return;
            }
        }

        IsClosed = true;
    }

    /// <summary>
    /// Reorders Lines into a chain by walking shared nodes. Nulls and repeated ids are dropped.
    /// </summary>
    public void SortLinesSequentially()
    {
        if (Lines == null || Lines.Count < 2)
        {
            return;
        }

        // Работаем только с непустыми линиями без дубликатов.
        var validLines = Lines
            .Where(l => l != null)
            .DistinctBy(l => l.Id)
            .ToList();

        if (validLines.Count < 2)
        {
            return;
        }

        // Degree is how many line ends touch a node; degree 1 marks an open end of a chain.
        var degree = new Dictionary<Guid, int>();
        foreach (var line in validLines)
        {
            degree[line.StartNodeId] = degree.GetValueOrDefault(line.StartNodeId) + 1;
            degree[line.EndNodeId] = degree.GetValueOrDefault(line.EndNodeId) + 1;
        }

        var first = validLines[0];
        var nextNodeId = first.EndNodeId;
        var prevNodeId = first.StartNodeId;

        // If some line has an open end, the walk starts there and heads away from it. A closed
        // loop has none, so its first line stays the start.
        var endpoint = validLines.FirstOrDefault(l =>
            degree.GetValueOrDefault(l.StartNodeId) == 1 ||
            degree.GetValueOrDefault(l.EndNodeId) == 1);

        if (endpoint != null)
        {
            first = endpoint;
            if (degree.GetValueOrDefault(first.StartNodeId) == 1)
            {
                nextNodeId = first.EndNodeId;
                prevNodeId = first.StartNodeId;
            }
            else
            {
                nextNodeId = first.StartNodeId;
                prevNodeId = first.EndNodeId;
            }
        }

        var sorted = new List<LineModel> { first };
        var used = new HashSet<Guid> { first.Id };

        // Greedy walk: extend at nextNodeId, else prepend at prevNodeId, else start a new piece
        // from any unused line. Example: [B-C, A-B, C-D] starts at A-B because A has degree 1,
        // then adds B-C and C-D.
        while (sorted.Count < validLines.Count)
        {
            var exact = validLines.FirstOrDefault(l =>
                !used.Contains(l.Id) && (l.StartNodeId == nextNodeId || l.EndNodeId == nextNodeId));

            if (exact != null)
            {
                sorted.Add(exact);
                used.Add(exact.Id);
                nextNodeId = exact.StartNodeId == nextNodeId ? exact.EndNodeId : exact.StartNodeId;
                continue;
            }

            var backward = validLines.FirstOrDefault(l =>
                !used.Contains(l.Id) && (l.StartNodeId == prevNodeId || l.EndNodeId == prevNodeId));

            if (backward != null)
            {
                sorted.Insert(0, backward);
                used.Add(backward.Id);
                prevNodeId = backward.StartNodeId == prevNodeId ? backward.EndNodeId : backward.StartNodeId;
                continue;
            }

            // After a jump, prevNodeId still points at the earlier piece, so later lines can still
            // be prepended to it.
            var anyLine = validLines.First(l => !used.Contains(l.Id));
            sorted.Add(anyLine);
            used.Add(anyLine.Id);
            nextNodeId = anyLine.EndNodeId;
        }

        // Comparing ids first skips the Clear and Add steps when nothing moved, which avoids
        // needless collection-change events.
        bool need = Lines.Count != sorted.Count;
        if (!need)
        {
            for (int i = 0; i < sorted.Count; i++)
            {
                if (Lines[i].Id != sorted[i].Id)
                {
                    need = true;
                    break;
                }
            }
        }

        if (need)
        {
            Lines.Clear();
            foreach (var l in sorted)
            {
                Lines.Add(l);
            }
        }
    }

    // Contour types: 1 outer walls, 2 inner load-bearing walls, 3 and above non-bearing
    // partitions (ranked so by the masonry generator too).
    [JsonIgnore]
    public bool IsInternalLoadBearingPartition => ContourType == 2;

    [JsonIgnore]
    public bool IsPartition => ContourType >= 3;

    /// <summary>The walls of a partition contour fill a frame carried by the load-bearing walls.</summary>
    [JsonIgnore]
    public bool IsSupportGridFrame => IsPartition;

    /// <summary>
    /// Even-odd test of a plan point against the outline drawn by the contour's lines (arcs are
    /// sampled). Lines without both nodes are skipped.
    /// </summary>
    public bool ContainsPoint(System.Windows.Point point)
    {
        bool inside = false;
        foreach (var line in Lines)
        {
            if (line?.StartNode == null || line.EndNode == null) continue;
            // Arc lines are replaced by points sampled through the helper, and straight lines add
            // just their two ends. Each line is handled alone, so the order of Lines does not
            // affect the result.
            var points = line.TryGetArcMetrics(out var arc)
                ? DaltaZo.Helpers.ArcGeometryHelper.SampleArcPoints(in arc, 0.0, 7.5, true, true)
                : new List<System.Windows.Point> { new(line.StartNode.X, line.StartNode.Y), new(line.EndNode.X, line.EndNode.Y) };
            for (int i = 0; i < points.Count - 1; i++)
            {
                var a = points[i];
                var b = points[i + 1];
                // Casts a ray toward +X. The edge must straddle the point's Y, which also rules
                // out dividing by zero. Example: point (0,0) and edge (1,-1)-(1,1) give a crossing
                // at x = 1 > 0, so the flag toggles.
                if ((a.Y > point.Y) != (b.Y > point.Y)
                    && point.X < a.X + (point.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X))
                {
                    inside = !inside;
                }
            }
        }

        return inside;
    }

    /// <summary>
    /// Membership goes by Id, not by reference.
    /// </summary>
    public bool ContainsLine(LineModel line) => line != null && Lines.Any(l => l != null && l.Id == line.Id);

    /// <summary>Any contour but the outer walls (type 1).</summary>
    [JsonIgnore]
    public bool IsInnerContour => ContourType >= 2;
    /// <summary>
    /// True when a wall of this contour crosses a wall of the other one on the same plane. Walls
    /// are taken as their chords; walls that only meet at a node, or the same wall in both, do not
    /// count.
    /// </summary>
    public bool IsIntersectsWith(ContourModel other)
    {
        if (other == null || ReferenceEquals(other, this))
            return false;
        // If either PlaneId is empty, the contours are compared regardless of plane.
        if (PlaneId != Guid.Empty && other.PlaneId != Guid.Empty && PlaneId != other.PlaneId)
            return false;

        foreach (var a in Lines)
        {
            if (a?.StartNode == null || a.EndNode == null) continue;
            foreach (var b in other.Lines)
            {
                if (b?.StartNode == null || b.EndNode == null || b.Id == a.Id) continue;
                if (SegmentsCross(a.StartNode.X, a.StartNode.Y, a.EndNode.X, a.EndNode.Y,
                                  b.StartNode.X, b.StartNode.Y, b.EndNode.X, b.EndNode.Y))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Proper crossing: each segment has the other's ends strictly on opposite sides.</summary>
    private static bool SegmentsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        // The tolerance makes touching or near-collinear ends count as no crossing.
        const double eps = 1e-6;
        // Cross products give the side of C and D relative to AB, and of A and B relative to CD.
        // Example: A(0,0) B(2,0) C(1,-1) D(1,1) give d1=-2, d2=2, d3=2, d4=-2, so the segments
        // cross.
        double d1 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        double d2 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
        double d3 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
        double d4 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
        return ((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps))
            && ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps));
    }
}
