/*
 * Computes, for each plan plane, the rooms bounded by walls and the side each wall faces inward,
 * and caches the result per project. Analyze gathers lines from the project and its contours and
 * passes each plane's set to AnalyzePlane. AnalyzePlane merges endpoints into vertices, drops
 * walls that dead-end, walks every face of the half-edge graph, assigns wall inward signs, and
 * then uses those signs to build each room's polygon, useful area and label point. All planes
 * write into one result object. AnalyzeAndCache always recomputes; GetCachedOrAnalyze reuses the
 * stored result while its input signature matches.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Services.Cad2D;

/// <summary>
/// Анализ замкнутых контуров проекта: для каждого плана стены (видимые, не вспомогательные линии)
/// собираются в плоский граф, его ограниченные грани дают помещения (площадь общая и полезная),
/// а обход граней задаёт каждой стене знак внутренней стороны.
/// Координаты — координаты проекта (мм), площади — м².
/// </summary>
public static class ClosedContourAreaService
{
    // Same merge tolerance and degenerate-loop threshold as the course layout's own loop walk.
    private const double NodeMergeToleranceMm = 1.5;
    /// <summary>
    /// A doubled signed area in mm², so a face smaller than 500 mm² in either orientation gives
    /// neither wall signs nor a room.
    /// </summary>
    private const double MinDoubledAreaMm2 = 1000.0;
    /// <summary>
    /// Square millimetres in a square metre; areas leave the service in m².
    /// </summary>
    private const double Mm2PerM2 = 1_000_000.0;

    /// <summary>
    /// Pairs a result with the signature the project had when it was analysed.
    /// </summary>
    private sealed class CacheEntry
    {
        public int Signature;
        public ProjectContourAnalysisResult Result = null!;
    }

    /// <summary>
    /// The keys are weak: an entry lives only as long as its project object, so a discarded project
    /// needs no removal here.
    /// </summary>
    private static readonly ConditionalWeakTable<ProjectDocument, CacheEntry> Cache = new();
    /// <summary>
    /// Serialises the compare-and-return in GetCachedOrAnalyze with the store in AnalyzeAndCache.
    /// </summary>
    private static readonly object CacheLock = new();

    /// <summary>
    /// Пересчитывает анализ контуров проекта и запоминает его для последующих вызовов.
    /// </summary>
    public static ProjectContourAnalysisResult AnalyzeAndCache(ProjectDocument project)
    {
        // The analysis runs outside the lock. A null project yields an empty result, which is not
        // cached.
        var result = Analyze(project);
        if (project != null)
        {
            var entry = new CacheEntry { Signature = ComputeSignature(project), Result = result };
            lock (CacheLock)
            {
                Cache.AddOrUpdate(project, entry);
            }
        }
        return result;
    }

    /// <summary>
    /// Возвращает запомненный анализ, пока геометрия проекта не изменилась; иначе пересчитывает.
    /// </summary>
    public static ProjectContourAnalysisResult GetCachedOrAnalyze(ProjectDocument project)
    {
        if (project == null)
        {
            return new ProjectContourAnalysisResult();
        }

        // The signature is computed before the lock is taken. When no entry exists or the geometry
        // has changed, AnalyzeAndCache replaces the entry. A hit returns the stored instance
        // itself, so callers share one result object.
        int signature = ComputeSignature(project);
        lock (CacheLock)
        {
            if (Cache.TryGetValue(project, out var entry) && entry.Signature == signature)
            {
                return entry.Result;
            }
        }
        return AnalyzeAndCache(project);
    }

    private static ProjectContourAnalysisResult Analyze(ProjectDocument project)
    {
        var result = new ProjectContourAnalysisResult();
        if (project == null)
        {
            return result;
        }

        // Project lines first, then contour lines that are not in Lines (the same union the
        // course layout uses).
        var lines = new Dictionary<Guid, LineModel>();
        // TryAdd keeps the first line for each Id, so a line found both in Lines and in a contour
        // is taken from Lines and counted once.
        foreach (var line in project.Lines ?? [])
        {
            if (line != null) lines.TryAdd(line.Id, line);
        }
        foreach (var contour in project.Contours ?? [])
        {
            foreach (var line in contour?.Lines ?? [])
            {
                if (line != null) lines.TryAdd(line.Id, line);
            }
        }

        // Only contours with two or more lines can match a face; their Id sets are later compared
        // with a face's lines to name the room.
        var contourLineSets = (project.Contours ?? [])
            .Where(c => c?.Lines != null && c.Lines.Count >= 2)
            .Select(c => (Contour: c, Ids: c.Lines.Where(l => l != null).Select(l => l.Id).ToHashSet()))
            .ToList();

        // Lines without both nodes, hidden lines and auxiliary lines take no part. Grouping by
        // PlaneId keeps walls on different planes out of one shared graph.
        foreach (var group in lines.Values
                     .Where(l => l.StartNode != null && l.EndNode != null && l.IsVisible && !l.IsAuxiliary)
                     .GroupBy(l => l.PlaneId))
        {
            AnalyzePlane(group.Key, group.ToList(), contourLineSets, result);
        }

        return result;
    }

    /// <summary>
    /// One wall as a graph edge between two merged vertices.
    /// </summary>
    private sealed class Edge
    {
        public LineModel Line = null!;
        public int From;
        public int To;
        // Points from the line's start node to its end node (arcs sampled).
        public List<Point> Path = null!;
    }

    /// <summary>
    /// A closed walk: its half-edges in walk order, twice its signed area including arc bulges,
    /// whether it passes each vertex only once, and whether a balcony railing bounds it.
    /// </summary>
    private sealed class Face
    {
        public List<int> HalfEdges = new();
        public double DoubledArea;
        public bool IsSimple;
        public bool HasRailing;
    }

    private static void AnalyzePlane(
        Guid planeId,
        List<LineModel> planeLines,
        List<(ContourModel Contour, HashSet<Guid> Ids)> contourLineSets,
        ProjectContourAnalysisResult result)
    {
        var vertices = new List<Point>();
        // A linear search: a point within 1.5 mm of an existing vertex on both axes (a square box,
        // not a circle) reuses that vertex. For example, (1001.2, 0.8) joins (1000, 0).
        int GetOrCreateVertex(double x, double y)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                if (Math.Abs(vertices[i].X - x) <= NodeMergeToleranceMm && Math.Abs(vertices[i].Y - y) <= NodeMergeToleranceMm)
                {
                    return i;
                }
            }
            vertices.Add(new Point(x, y));
            return vertices.Count - 1;
        }

        var edges = new List<Edge>();
        foreach (var line in planeLines)
        {
            int from = GetOrCreateVertex(line.StartNode!.X, line.StartNode.Y);
            int to = GetOrCreateVertex(line.EndNode!.X, line.EndNode.Y);
            // A line whose two ends merge into one vertex is too short to be an edge.
            if (from == to)
            {
                continue;
            }

            // Every path starts at the start node and ends at the end node; OutAngle and the area
            // sum rely on this order.
            var path = line.TryGetArcMetrics(out var metrics)
                ? ArcGeometryHelper.SampleArcPoints(in metrics)
                : new List<Point> { new(line.StartNode.X, line.StartNode.Y), new(line.EndNode.X, line.EndNode.Y) };
            edges.Add(new Edge { Line = line, From = from, To = to, Path = path });
        }

        // Walls with a free end can't bound a face; removing one may free its neighbour.
        bool pruned = true;
        // Repeats until a pass removes nothing. For a spur A–B–C hanging off a room at C, the
        // first pass drops A–B because A has degree 1, and the second pass drops B–C. Two walls
        // joining the same two vertices keep degree 2 and survive.
        while (pruned && edges.Count > 0)
        {
            var degree = new Dictionary<int, int>();
            foreach (var e in edges)
            {
                degree[e.From] = degree.GetValueOrDefault(e.From) + 1;
                degree[e.To] = degree.GetValueOrDefault(e.To) + 1;
            }
            int before = edges.Count;
            edges.RemoveAll(e => degree[e.From] < 2 || degree[e.To] < 2);
            pruned = edges.Count != before;
        }

        // Two edges can still close a face, for example an arc and a straight wall that share both
        // ends.
        if (edges.Count < 2)
        {
            return;
        }

        // Half-edge 2i runs edge i from start to end, 2i+1 runs it backwards.
        int halfCount = edges.Count * 2;
        // h >> 1 is the edge index and h & 1 the direction. Half-edge 5 runs edge 2 backwards, so
        // it starts at that edge's To vertex.
        int Origin(int h) => (h & 1) == 0 ? edges[h >> 1].From : edges[h >> 1].To;
        // The direction of the first path segment leaving the origin. For an arc this is its first
        // sampled chord, which is close to the tangent.
        double OutAngle(int h)
        {
            var path = edges[h >> 1].Path;
            var (a, b) = (h & 1) == 0 ? (path[0], path[1]) : (path[^1], path[^2]);
            return Math.Atan2(b.Y - a.Y, b.X - a.X);
        }

        // Collects, for each vertex, every half-edge that leaves it.
        var outgoing = new Dictionary<int, List<int>>();
        for (int h = 0; h < halfCount; h++)
        {
            int origin = Origin(h);
            if (!outgoing.TryGetValue(origin, out var list))
            {
                list = new List<int>();
                outgoing[origin] = list;
            }
            list.Add(h);
        }
        // Each fan is sorted by angle from −π upward, that is counter-clockwise, and positionInFan
        // records each half-edge's index in its fan.
        var positionInFan = new int[halfCount];
        foreach (var list in outgoing.Values)
        {
            list.Sort((a, b) => OutAngle(a).CompareTo(OutAngle(b)));
            for (int i = 0; i < list.Count; i++) positionInFan[list[i]] = i;
        }

        // Arriving at a vertex, the walk leaves by the edge just clockwise of the one it came
        // back along, so each face lies on the left of its walk: bounded faces come out
        // counter-clockwise (positive area), the outer boundary of each group clockwise.
        int Next(int h)
        {
            // The twin leaves the vertex that h arrives at. The entry just before the twin in the
            // fan is its clockwise neighbour, wrapping from index 0 to the last. With fan angles
            // −90°, 0° and 90° and the twin at 0°, the walk leaves at −90°.
            int twin = h ^ 1;
            var fan = outgoing[Origin(twin)];
            int pos = positionInFan[twin];
            return fan[(pos - 1 + fan.Count) % fan.Count];
        }

        // Every half-edge lies on exactly one face, so marking visited half-edges walks each face
        // once.
        var visited = new bool[halfCount];
        var faces = new List<Face>();
        for (int start = 0; start < halfCount; start++)
        {
            if (visited[start]) continue;

            var face = new Face();
            var faceVertices = new HashSet<int>();
            bool simple = true;
            int h = start;
            while (!visited[h])
            {
                visited[h] = true;
                face.HalfEdges.Add(h);
                // A vertex met twice makes the face not simple. This happens when two loops touch
                // at one corner, or when a bridge wall is walked both ways.
                if (!faceVertices.Add(Origin(h))) simple = false;
                h = Next(h);
            }

            foreach (int he in face.HalfEdges)
            {
                var edge = edges[he >> 1];
                bool forward = (he & 1) == 0;
                var a = forward ? edge.Path[0] : edge.Path[^1];
                var b = forward ? edge.Path[^1] : edge.Path[0];
                // Shoelace over chord ends, plus twice each arc's segment area, negated when the
                // arc is walked backwards. A 3000 mm square walked counter-clockwise sums to
                // 18,000,000, which is twice 9,000,000 mm², or 9 m².
                face.DoubledArea += a.X * b.Y - b.X * a.Y;
                if (edge.Line.TryGetArcMetrics(out var metrics))
                {
                    double segment = 2.0 * metrics.SignedSegmentAreaMm2;
                    face.DoubledArea += forward ? segment : -segment;
                }
                face.HasRailing |= edge.Line.IsBalconyRailing;
            }
            face.IsSimple = simple && h == start;
            faces.Add(face);
        }

        // Outer boundaries first, so every outside wall points into the building; then rooms
        // (railing loops last). A wall keeps the first sign it gets.
        var ordered = faces.Where(f => f.DoubledArea <= -MinDoubledAreaMm2)
            .Concat(faces.Where(f => f.DoubledArea >= MinDoubledAreaMm2).OrderBy(f => f.HasRailing ? 1 : 0));
        foreach (var face in ordered)
        {
            // Rooms give −1 and outer boundaries +1, multiplied by +1 for a forward walk or −1 for
            // a backward one. An outside wall walked forward by its boundary gets +1. Walked
            // backward by the room inside, it gets (−1)(−1) = +1, so both faces agree.
            int orientationSign = face.DoubledArea > 0 ? -1 : 1;
            foreach (int he in face.HalfEdges)
            {
                var lineId = edges[he >> 1].Line.Id;
                if (!result.WallLineEligible(lineId))
                {
                    result.SetWallInwardSign(lineId, orientationSign * ((he & 1) == 0 ? 1 : -1));
                }
            }
        }

        // Only simple counter-clockwise faces of at least 500 mm² become rooms; outer boundaries
        // have negative area and drop out here.
        foreach (var face in faces)
        {
            if (!face.IsSimple || face.DoubledArea < MinDoubledAreaMm2)
            {
                continue;
            }

            var polygon = new List<Point>();
            var insets = new List<double>();
            foreach (int he in face.HalfEdges)
            {
                var edge = edges[he >> 1];
                bool forward = (he & 1) == 0;
                // This reads the inward signs set above, which is why signs are assigned for all
                // faces before any room is measured.
                double inset = GetInnerFaceInset(edge.Line, forward, result.GetWallInwardSign(edge.Line.Id));
                int n = edge.Path.Count;
                // Each edge adds its points except the last, which the next edge starts with;
                // backward walks take the points in reverse. Each point carries the inset of the
                // segment leaving it, and near-duplicate points are skipped.
                for (int i = 0; i < n - 1; i++)
                {
                    var p = forward ? edge.Path[i] : edge.Path[n - 1 - i];
                    if (polygon.Count > 0 && (polygon[^1] - p).LengthSquared < 1e-9) continue;
                    polygon.Add(p);
                    insets.Add(inset);
                }
            }

            // The graph was built from chord endpoints, so a sampled arc can still cross another
            // wall; the sampled outline is therefore checked again.
            if (polygon.Count < 3 || IsSelfIntersecting(polygon))
            {
                continue;
            }

            // A contour names the room only when its line set equals the face's set exactly;
            // otherwise ContourId and ContourName stay null.
            var faceLineIds = face.HalfEdges.Select(he => edges[he >> 1].Line.Id).ToHashSet();
            var contour = contourLineSets.FirstOrDefault(c => c.Ids.SetEquals(faceLineIds)).Contour;

            // The total area keeps the arc bulges. The useful area comes from the inset sampled
            // outline and is clamped to the range 0 to total, so walls thicker than the room give
            // 0 and not a negative area.
            double totalAreaMm2 = face.DoubledArea * 0.5;
            double usefulAreaMm2 = Math.Clamp(SignedArea(InsetPolygon(polygon, insets)), 0.0, totalAreaMm2);

            result.AddClosedContour(new ClosedContourAreaInfo
            {
                PlaneId = planeId,
                ContourId = contour?.Id,
                ContourName = contour?.Name,
                PolygonPoints = polygon,
                CenterPoint = GetLabelPoint(polygon),
                TotalAreaM2 = totalAreaMm2 / Mm2PerM2,
                UsefulAreaM2 = usefulAreaMm2 / Mm2PerM2
            });
        }
    }

    /// <summary>
    /// Distance from the line to the wall face that looks into the face walked on the left.
    /// The wall body centre sits at inwardSign·offset along the line's right normal (dy, −dx),
    /// the same offset the layout and 3D scene use.
    /// </summary>
    private static double GetInnerFaceInset(LineModel line, bool forward, int inwardSign)
    {
        // A negative thickness counts as 0. For a 300 mm wall with Exterior alignment and inward
        // sign +1, half is 150 and centre is +150, so the inset is 0 walking forward and 300
        // walking backward. Any other alignment gives 150 either way.
        double half = Math.Max(0.0, line.Thickness) / 2.0;
        double center = line.Alignment switch
        {
            BlockAlignment.Exterior => inwardSign * half,
            BlockAlignment.Interior => -inwardSign * half,
            _ => 0.0
        };
        // Walking forward the face lies on the −normal side, walking backward on the +normal side.
        return forward ? half - center : half + center;
    }

    private static List<Point> InsetPolygon(List<Point> polygon, List<double> insets)
    {
        int n = polygon.Count;
        var result = new List<Point>(n);
        for (int i = 0; i < n; i++)
        {
            int prev = (i - 1 + n) % n;
            // Each new corner is where the previous and the current segments meet after each is
            // shifted left by its inset; t is the distance along the shifted previous segment. For
            // corner (0,0) between (0,3000)→(0,0) and (0,0)→(3000,0), both with inset 150: prevA
            // is (150,3000), curA is (0,150), cross is 1, t is 2850, and the corner is (150,150).
            var (prevA, prevDir) = OffsetSegment(polygon[prev], polygon[i], insets[prev]);
            var (curA, curDir) = OffsetSegment(polygon[i], polygon[(i + 1) % n], insets[i]);

            double cross = prevDir.X * curDir.Y - prevDir.Y * curDir.X;
            if (Math.Abs(cross) < 1e-9)
            {
                // Collinear neighbours (sampled arcs, straight runs): the shifted corner itself.
                result.Add(curA);
                continue;
            }
            var diff = curA - prevA;
            double t = (diff.X * curDir.Y - diff.Y * curDir.X) / cross;
            result.Add(prevA + prevDir * t);
        }
        return result;
    }

    /// <summary>
    /// The left normal (−dy, dx) points into a counter-clockwise room. A zero-length segment keeps
    /// a zero direction, so its cross product is 0 and the caller takes the collinear branch.
    /// </summary>
    private static (Point Start, Vector Direction) OffsetSegment(Point a, Point b, double inset)
    {
        var dir = b - a;
        if (dir.LengthSquared > 0) dir.Normalize();
        var leftNormal = new Vector(-dir.Y, dir.X);
        return (a + leftNormal * inset, dir);
    }

    /// <summary>
    /// Shoelace with wrap-around from the last point to the first; positive for counter-clockwise
    /// outlines.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> polygon)
    {
        double doubled = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            doubled += a.X * b.Y - b.X * a.Y;
        }
        return doubled * 0.5;
    }

    /// <summary>
    /// Compares every pair of non-adjacent segments, which is quadratic in the number of sampled
    /// points.
    /// </summary>
    private static bool IsSelfIntersecting(List<Point> polygon)
    {
        int n = polygon.Count;
        for (int i = 0; i < n; i++)
        {
            var a1 = polygon[i];
            var a2 = polygon[(i + 1) % n];
            for (int j = i + 2; j < n; j++)
            {
                // Neighbouring segments share a corner; the first and last are neighbours too.
                if (i == 0 && j == n - 1) continue;
                if (SegmentsCross(a1, a2, polygon[j], polygon[(j + 1) % n])) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses strict signs, so only proper crossings count; segments that touch at an end or overlap
    /// along one line do not.
    /// </summary>
    private static bool SegmentsCross(Point p1, Point p2, Point q1, Point q2)
    {
        static double Cross(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        double d1 = Cross(q1, q2, p1);
        double d2 = Cross(q1, q2, p2);
        double d3 = Cross(p1, p2, q1);
        double d4 = Cross(p1, p2, q2);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// The area centroid; for a concave outline whose centroid falls outside, the middle of the
    /// widest inside stretch of the horizontal line through the centroid.
    /// </summary>
    private static Point GetLabelPoint(List<Point> polygon)
    {
        // The area-weighted centroid: the sums of (xi + xi+1)·cross are divided by 3·doubledArea,
        // which equals 6·area.
        double doubledArea = 0, cx = 0, cy = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            double cross = a.X * b.Y - b.X * a.Y;
            doubledArea += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }
        // A zero-area outline has no centroid, so its first point is used.
        if (Math.Abs(doubledArea) < 1e-9)
        {
            return polygon[0];
        }

        var centroid = new Point(cx / (3.0 * doubledArea), cy / (3.0 * doubledArea));
        if (ContainsPoint(polygon, centroid))
        {
            return centroid;
        }

        var crossings = new List<double>();
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            // The half-open test on Y counts a vertex lying on the line once, not twice.
            if ((a.Y > centroid.Y) != (b.Y > centroid.Y))
            {
                crossings.Add(a.X + (centroid.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
        }
        // The sorted crossings pair up into inside stretches by the even-odd rule. With crossings
        // 0, 1000, 4000 and 7000, the stretches are 1000 and 3000 wide, so the label goes to x =
        // 5500. With no crossings the centroid's X is kept.
        crossings.Sort();
        double bestWidth = -1, bestX = centroid.X;
        for (int i = 0; i + 1 < crossings.Count; i += 2)
        {
            double width = crossings[i + 1] - crossings[i];
            if (width > bestWidth)
            {
                bestWidth = width;
                bestX = (crossings[i] + crossings[i + 1]) * 0.5;
            }
        }
        return new Point(bestX, centroid.Y);
    }

    private static bool ContainsPoint(List<Point> polygon, Point point)
    {
        bool inside = false;
        // An even-odd ray cast to the right. The Y test ensures that a.Y ≠ b.Y, so the division
        // never divides by zero.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.Y > point.Y) != (b.Y > point.Y) &&
                point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Everything the analysis reads: any change to it makes the cached result stale.
    /// </summary>
    private static int ComputeSignature(ProjectDocument project)
    {
        // The first plane's Id is part of the signature. Every line's nodes, sagitta, thickness,
        // alignment and flags are added in order, as are each contour's Id and its name, which the
        // result carries; reordering lines therefore changes the signature. HashCode is seeded per
        // process, so signatures are comparable only within one run.
        var hash = new HashCode();
        hash.Add(project.Planes?.FirstOrDefault()?.Id ?? Guid.Empty);
        void AddLine(LineModel line)
        {
            if (line == null) return;
            hash.Add(line.Id);
            hash.Add(line.PlaneId);
            hash.Add(line.StartNode?.X);
            hash.Add(line.StartNode?.Y);
            hash.Add(line.EndNode?.X);
            hash.Add(line.EndNode?.Y);
            hash.Add(line.ArcSagitta);
            hash.Add(line.Thickness);
            hash.Add(line.Alignment);
            hash.Add(line.IsVisible);
            hash.Add(line.IsAuxiliary);
            hash.Add(line.IsBalconyRailing);
        }
        foreach (var line in project.Lines ?? []) AddLine(line);
        foreach (var contour in project.Contours ?? [])
        {
            if (contour == null) continue;
            hash.Add(contour.Id);
            hash.Add(contour.Name);
            foreach (var line in contour.Lines ?? []) AddLine(line);
        }
        return hash.ToHashCode();
    }
}
