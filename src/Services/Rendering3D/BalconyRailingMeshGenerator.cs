/*
 * Turns the project's visible balcony-railing wall lines into WPF 3D models, one Model3DGroup per
 * render plane. BuildProjectRailings first scans every visible, non-auxiliary wall polygon to
 * learn which endpoints meet masonry walls and how many railing lines share each node. It then
 * groups the railing lines by plane and has BuildPolygonRailing fill three meshes per plane: a
 * steel frame mesh, a lighter steel beam mesh and a glass mesh. Straight and arc lines go to
 * separate builders that place posts and then add spindles, glass panels or horizontal cables by
 * style. All solids are extruded footprints built through AddBox, AddTube, AddArcTube and AddQuad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Views;
using System.Windows;
using System.Windows.Media;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Stateless. Each call builds fresh meshes and materials, so the results of separate calls share
/// no objects.
/// </summary>
public static class BalconyRailingMeshGenerator
{
    /// <summary>
    /// Full turn in radians, used by SignedSweep to bring angle differences into [0, 2π).
    /// </summary>
    private const double Tau = Math.PI * 2;
    private const double TopTubeHeight = 50;
    private const double FootrestHeight = 84;
    private const double FootrestThickness = 8;
    /// <summary>
    /// Depth of the top beam band. Posts, spindles, glass and cables stop this far below the
    /// railing top, and the beam fills the band.
    /// </summary>
    private const double FootrestClearanceFromTop = 40;
    /// <summary>
    /// Gap along the line between a post and the first spindle, clamp or glass edge. The arc code
    /// divides it by the radius to turn it into an angle.
    /// </summary>
    private const double ClearanceFromPanel = 25;

    /// <summary>
    /// Returns an empty dictionary when the project is null, has no wall polygons or has no visible
    /// railing lines. A plane gets an entry only if at least one of its meshes received geometry.
    /// </summary>
    public static Dictionary<Guid, Model3DGroup> BuildProjectRailings(
        ProjectDocument project,
        HashSet<Guid> validPlaneIds,
        Guid defaultPlaneId)
    {
        var groups = new Dictionary<Guid, Model3DGroup>();
        if (project == null)
        {
            return groups;
        }

        var polygons = CadCanvas.BuildProjectWallPolygons(project);
        if (polygons.Count == 0)
        {
            return groups;
        }

        var railings = polygons.Values
            .Where(p => p.Line.IsVisible && !p.Line.IsAuxiliary && p.Line.IsBalconyRailing)
            .ToList();
        if (railings.Count == 0)
        {
            return groups;
        }

        // Both sets are keyed by the resolved render plane plus node id. Lines whose plane is
        // empty or unknown are therefore merged into the default plane and interact with each
        // other there.
        var endpointsCoveredByMasonryWall = new HashSet<(Guid planeId, Guid nodeId)>();
        var balconyNodeUsage = new Dictionary<(Guid planeId, Guid nodeId), int>();
        // This loop covers all visible, non-auxiliary lines, not only railings, because masonry
        // endpoints must be known. The masonry test runs first, so a line flagged both masonry and
        // railing counts only as masonry.
        foreach (var polygon in polygons.Values.Where(p => p.Line.IsVisible && !p.Line.IsAuxiliary))
        {
            Guid renderPlaneId = ResolveRenderPlaneId(polygon.Line.PlaneId, validPlaneIds, defaultPlaneId);
            if (polygon.Line.IsMasonryWall)
            {
                endpointsCoveredByMasonryWall.Add((renderPlaneId, polygon.Line.StartNodeId));
                endpointsCoveredByMasonryWall.Add((renderPlaneId, polygon.Line.EndNodeId));
                continue;
            }

            if (!polygon.Line.IsBalconyRailing)
            {
                continue;
            }

            (Guid planeId, Guid nodeId) start = (renderPlaneId, polygon.Line.StartNodeId);
            (Guid planeId, Guid nodeId) end = (renderPlaneId, polygon.Line.EndNodeId);
            // Counts how many railing lines end at each node. Two railings meeting at a corner
            // give a count of 2, which later drops the end setback at that node to zero.
            balconyNodeUsage[start] = balconyNodeUsage.GetValueOrDefault(start) + 1;
            balconyNodeUsage[end] = balconyNodeUsage.GetValueOrDefault(end) + 1;
        }

        // The RGB(55, 71, 79) colour is the fallback used when no configured railing colour is
        // found.
        var railingColor = ProjectConstants.GetColor(
            ProjectConstants.Color2DBalconyRailing,
            Color.FromRgb(55, 71, 79));
        // Lightens each channel 14% toward white. With the fallback colour, R = 55 + 200·0.14 =
        // 83, G = 71 + 184·0.14 = 96.76 → 96 and B = 79 + 176·0.14 = 103.64 → 103.
        var postColor = BlendToWhite(railingColor, 0.14);
        var steelMat = CreateMetalMaterial(railingColor, 34);
        var steelAccentMat = CreateMetalMaterial(postColor, 48);
        var glassMat = CreateGlassMaterial();

        // Uses the same plane resolution as the lookup sets above, so the masonry and usage
        // lookups below match the keys stored there.
        foreach (var planeGroup in railings.GroupBy(p => ResolveRenderPlaneId(p.Line.PlaneId, validPlaneIds, defaultPlaneId)))
        {
            Guid planeId = planeGroup.Key;
            var steelFrame = new MeshGeometry3D();
            var steelPost = new MeshGeometry3D();
            var glass = new MeshGeometry3D();
            // Shared by every line on this plane, so a post placed at a corner by one line
            // suppresses a second post from the adjoining line.
            var posts = new List<Point>();

            foreach (var polygon in planeGroup)
            {
                double baseZ = polygon.Line.BaseElevationZ;
                // Railing height is held to 300..3500. A value of 200 becomes 300 and 5000 becomes
                // 3500, which keeps at least 260 of height below the beam band.
                double height = Math.Clamp(polygon.Line.RailingHeight, 300, 3500);
                double topZ = baseZ + height;
                bool touchesMasonry = endpointsCoveredByMasonryWall.Contains((planeId, polygon.Line.StartNodeId));
                bool touchesMasonryEnd = endpointsCoveredByMasonryWall.Contains((planeId, polygon.Line.EndNodeId));
                bool sharesStart = balconyNodeUsage.GetValueOrDefault((planeId, polygon.Line.StartNodeId)) >= 2;
                bool sharesEnd = balconyNodeUsage.GetValueOrDefault((planeId, polygon.Line.EndNodeId)) >= 2;

                BuildPolygonRailing(
                    polygon,
                    baseZ,
                    topZ,
                    touchesMasonry,
                    touchesMasonryEnd,
                    sharesStart,
                    sharesEnd,
                    posts,
                    steelFrame,
                    steelPost,
                    glass);
            }

            // Empty meshes are skipped by AddMesh. An all-empty model is therefore not stored.
            var model = new Model3DGroup();
            AddMesh(model, steelFrame, steelMat);
            AddMesh(model, steelPost, steelAccentMat);
            AddMesh(model, glass, glassMat);
            if (model.Children.Count > 0)
            {
                groups[planeId] = model;
            }
        }

        return groups;
    }

    /// <summary>
    /// A plane id that is empty or not in validPlaneIds falls back to defaultPlaneId.
    /// </summary>
    private static Guid ResolveRenderPlaneId(Guid planeId, HashSet<Guid> validPlaneIds, Guid defaultPlaneId)
        => planeId != Guid.Empty && validPlaneIds.Contains(planeId) ? planeId : defaultPlaneId;

    /// <summary>
    /// Adds the top beam, works out the end setbacks, and then hands the rest to the straight or
    /// arc builder.
    /// </summary>
    private static void BuildPolygonRailing(
        Wall2DPolygonInfo polygon,
        double baseZ,
        double topZ,
        bool touchesMasonry,
        bool touchesMasonryEnd,
        bool sharesStart,
        bool sharesEnd,
        List<Point> posts,
        MeshGeometry3D steelFrame,
        MeshGeometry3D steelPost,
        MeshGeometry3D glass)
    {
        // Everything below the beam stops 40 under the railing top. The beam occupies the band
        // from glassTopZ to topZ.
        double glassTopZ = topZ - FootrestClearanceFromTop;
        // The beam follows the polygon's full plus and minus outline, not the centreline, and goes
        // into the lighter accent mesh.
        AddBottomMountBeam(steelPost, polygon, glassTopZ, topZ);

        // A node shared by two railing lines gets no setback, so both lines place their end posts
        // on the same point and deduplication keeps one. A free end is set back 27, or 31 where it
        // meets a masonry wall.
        double startOffset = sharesStart ? 0 : (touchesMasonry ? 31 : 27);
        double endOffset = sharesEnd ? 0 : (touchesMasonryEnd ? 31 : 27);

        if (!polygon.IsArc)
        {
            // The frame mesh is passed in the callee's steelPost slot. Posts, rails, spindles,
            // clamps and cables therefore use the darker railing material.
            BuildLineRailing(polygon, baseZ, glassTopZ, startOffset, endOffset, posts, steelFrame, glass);
        }
        else
        {
            BuildArcRailing(polygon, baseZ, glassTopZ, startOffset, endOffset, posts, steelFrame, glass);
        }
    }

    /// <summary>
    /// Runs along the centreline between the midpoints of the polygon's start and end edges. It
    /// places evenly spaced posts, then adds the in-fill for the line's style.
    /// </summary>
    private static void BuildLineRailing(
        Wall2DPolygonInfo polygon,
        double baseZ,
        double topRailZ,
        double startOffset,
        double endOffset,
        List<Point> posts,
        MeshGeometry3D steelPost,
        MeshGeometry3D glass)
    {
        Point start = Midpoint(polygon.StartPlus, polygon.StartMinus);
        Point end = Midpoint(polygon.EndPlus, polygon.EndMinus);
        Vector direction = end - start;
        double length = direction.Length;
        // Lines shorter than 60 get no posts or in-fill. Their top beam has already been added by
        // the caller.
        if (length < 60)
        {
            return;
        }

        Vector tangent = direction / length;
        // The tangent turned a quarter turn clockwise. Boxes and tubes use it as their width
        // direction.
        Vector normal = new(tangent.Y, -tangent.X);
        // Each setback is capped at 45% of the length, so short lines still keep at least 10% of
        // their length between the two trims.
        double trimStart = Math.Min(startOffset, length * 0.45);
        double trimEnd = Math.Min(endOffset, length * 0.45);
        // The post run is at least 20 long, even if the trims would leave less.
        double usable = Math.Max(trimStart + 20, length - trimEnd) - trimStart;
        // Posts are aimed at about 1050 apart. For a length of 3000 with both setbacks 27, usable
        // = 2946, 2946 / 1050 ≈ 2.81, which rounds to 3 intervals. That gives 4 posts at 27, 1009,
        // 1991 and 2973.
        int intervals = Math.Max(1, (int)Math.Round(usable / 1050));
        var distances = new double[intervals + 1];
        for (int i = 0; i <= intervals; i++)
        {
            // The post distances are kept so the style code can fill each gap between neighbouring
            // posts.
            distances[i] = trimStart + usable * (i / (double)intervals);
            Point station = start + tangent * distances[i];
            AddVerticalPost(steelPost, posts, station, tangent, normal, baseZ, topRailZ);
        }

        BalconyRailingStyle style = polygon.Line.RailingStyle;
        double height = topRailZ - baseZ;
        if (style == BalconyRailingStyle.Spindles)
        {
            // The bottom rail is a 36-wide, 24-tall bar starting up to 70 above the base. The top
            // rail sits up to 42 below topRailZ and is also 24 tall. Both run the full untrimmed
            // centreline.
            double lowerZ = baseZ + Math.Min(70, height * 0.12);
            double footrestBottomZ = lowerZ + 24;
            double footrestTopZ = topRailZ - Math.Min(42, height * 0.08);
            double footrestLowerEndZ = footrestTopZ - 24;
            AddTube(steelPost, start, end, tangent, normal, 36, lowerZ, footrestBottomZ);
            // The top rail is added only when more than 60 remains between the rails. Otherwise
            // the spindles run up to topRailZ.
            if (footrestLowerEndZ > footrestBottomZ + 60)
            {
                AddTube(steelPost, start, end, tangent, normal, 36, footrestLowerEndZ, footrestTopZ);
            }

            double spindleEndZ = footrestLowerEndZ > footrestBottomZ + 60 ? footrestLowerEndZ : topRailZ;
            for (int i = 0; i < intervals; i++)
            {
                // Spindles keep ClearanceFromPanel from each post. Gaps shorter than 90 after that
                // get none.
                double panelStart = distances[i] + ClearanceFromPanel;
                double panelEnd = distances[i + 1] - ClearanceFromPanel;
                double panelLength = panelEnd - panelStart;
                if (panelLength < 90)
                {
                    continue;
                }

                // Spindles are spaced no more than 120 apart and never touch the gap ends. For a
                // gap of 932, floor(932 / 120) = 7 spindles at steps of 932 / 8 = 116.5.
                int spindleIntervals = Math.Max(1, (int)Math.Floor(panelLength / 120));
                double step = panelLength / (spindleIntervals + 1);
                for (int i2 = 1; i2 <= spindleIntervals; i2++)
                {
                    Point spindle = start + tangent * (panelStart + step * i2);
                    AddBox(steelPost, spindle, tangent, normal, 16, 16, footrestBottomZ, spindleEndZ);
                }
            }
        }
        else if (style == BalconyRailingStyle.TemperedGlass)
        {
            // The glass spans from up to 65 above the base to up to 22 below topRailZ. The style
            // is dropped when that span is 80 or less.
            double bottomRailZ = baseZ + Math.Min(65, height * 0.1);
            double topClampZ = topRailZ - Math.Min(22, height * 0.05);
            if (topClampZ <= bottomRailZ + 80)
            {
                return;
            }

            // Clamp pairs sit at 22% and 78% of the glass span. Each clamp is 32 tall and centred
            // on its level.
            double lowerClampZ = bottomRailZ + (topClampZ - bottomRailZ) * 0.22;
            double upperClampZ = bottomRailZ + (topClampZ - bottomRailZ) * 0.78;
            for (int i = 0; i < intervals; i++)
            {
                // The glass edge is kept 41 from each post. Gaps left with 30 or less get no panel
                // and no clamps.
                double panelStart = distances[i] + ClearanceFromPanel + 16;
                double panelEnd = distances[i + 1] - ClearanceFromPanel - 16;
                if (panelEnd <= panelStart + 30)
                {
                    continue;
                }

                // Clamps sit 35 from each post, so they overlap the glass edge that starts at 41.
                Point startClampAnchor = start + tangent * (distances[i] + ClearanceFromPanel + 10);
                Point endClampAnchor = start + tangent * (distances[i + 1] - ClearanceFromPanel - 10);
                foreach (double z in new[] { lowerClampZ, upperClampZ })
                {
                    AddBox(steelPost, startClampAnchor, tangent, normal, 24, 26, z - 16, z + 16);
                    AddBox(steelPost, endClampAnchor, tangent, normal, 24, 26, z - 16, z + 16);
                }

                // Each panel is a 14-thick slab drawn into the glass mesh, not the steel mesh.
                AddTube(glass, start + tangent * panelStart, start + tangent * panelEnd,
                    tangent, normal, 14, bottomRailZ, topClampZ);
            }
        }
        else
        {
            // Any style other than Spindles or TemperedGlass gets horizontal cables. Here upperZ
            // is the lowest cable level and lowerZ the highest.
            double upperZ = baseZ + Math.Min(105, height * 0.15);
            double lowerZ = topRailZ - Math.Min(75, height * 0.12);
            if (lowerZ <= upperZ + 40)
            {
                return;
            }

            // At least two cables, about 165 apart. With railing height 1000, topRailZ − baseZ =
            // 960, so the cables span from 105 to 885 above the base. That is 780 / 165 ≈ 4.73 →
            // 5, plus 1 = 6 cables, 156 apart.
            int cableCount = Math.Max(2, (int)Math.Round((lowerZ - upperZ) / 165) + 1);
            for (int i = 0; i < cableCount; i++)
            {
                double ratio = cableCount == 1 ? 0.5 : i / (double)(cableCount - 1);
                double z = upperZ + (lowerZ - upperZ) * ratio;
                AddTube(steelPost, start, end, tangent, normal, 18, z - 20, z + 20);
            }
        }
    }

    /// <summary>
    /// Arc version of BuildLineRailing. Posts, spindles and clamps are placed by angle on a single
    /// radius, and rails, cables and glass are drawn as arc tubes.
    /// </summary>
    private static void BuildArcRailing(
        Wall2DPolygonInfo polygon,
        double baseZ,
        double topRailZ,
        double startOffset,
        double endOffset,
        List<Point> posts,
        MeshGeometry3D steelPost,
        MeshGeometry3D glass)
    {
        double offsetMid = (polygon.OffsetPlus + polygon.OffsetMinus) * 0.5;
        const double PostMinimumRadius = 40;
        // The radius at the middle of the wall's thickness, never less than 40.
        double radius = Math.Max(PostMinimumRadius, polygon.Arc.GetOffsetRadius(offsetMid));
        Point start = Midpoint(polygon.StartPlus, polygon.StartMinus);
        Point end = Midpoint(polygon.EndPlus, polygon.EndMinus);
        double startAngle = Math.Atan2(
            start.Y - polygon.Arc.Center.Y,
            start.X - polygon.Arc.Center.X);
        double endAngle = Math.Atan2(
            end.Y - polygon.Arc.Center.Y,
            end.X - polygon.Arc.Center.X);
        // Signed sweep from the start midpoint to the end midpoint: positive when
        // counterclockwise, negative when clockwise.
        double sweep = SignedSweep(
            startAngle,
            endAngle,
            polygon.Arc.IsCounterClockwise,
            Math.Abs(polygon.Arc.SweepAngleRad));
        double arcLength = radius * Math.Abs(sweep);
        if (arcLength < 60)
        {
            return;
        }

        // Sign of travel. Angular trims and clamp offsets are multiplied by it so they always move
        // inward from each end.
        double direction = sweep >= 0 ? 1 : -1;
        // Setbacks are capped at 45% of the arc length and turned into angles by dividing by the
        // radius.
        double trimStart = Math.Min(startOffset, arcLength * 0.45) / radius * direction;
        double trimEnd = Math.Min(endOffset, arcLength * 0.45) / radius * direction;
        double usableStart = startAngle + trimStart;
        double usableSweep = sweep - trimEnd - trimStart;
        double usableLength = radius * Math.Abs(usableSweep);
        // Arc posts are aimed at about 1000 apart, not 1050 as on straight lines.
        int intervals = Math.Max(1, (int)Math.Round(usableLength / 1000));
        var angles = new double[intervals + 1];
        for (int i = 0; i <= intervals; i++)
        {
            double angle = usableStart + usableSweep * (i / (double)intervals);
            angles[i] = angle;
            Point station = PointOnArc(polygon.Arc.Center, radius, angle);
            // Derivative of (cos, sin) in the direction of travel. It orients the square post and
            // spindle boxes along the arc.
            Vector tangent = new Vector(-direction * Math.Sin(angle), direction * Math.Cos(angle));
            Vector normal = new Vector(tangent.Y, -tangent.X);
            AddVerticalPost(steelPost, posts, station, tangent, normal, baseZ, topRailZ);
        }

        BalconyRailingStyle style = polygon.Line.RailingStyle;
        double height = topRailZ - baseZ;
        if (style == BalconyRailingStyle.Spindles)
        {
            double lowerZ = baseZ + Math.Min(70, height * 0.12);
            double footrestBottomZ = lowerZ + 24;
            double footrestTopZ = topRailZ - Math.Min(42, height * 0.08);
            double footrestLowerEndZ = footrestTopZ - 24;
            // The rails and cables in this method follow the whole sweep from startAngle, not the
            // trimmed post run.
            AddArcTube(steelPost, polygon.Arc.Center, radius, startAngle, sweep, 36, lowerZ, footrestBottomZ);
            if (footrestLowerEndZ > footrestBottomZ + 60)
            {
                AddArcTube(steelPost, polygon.Arc.Center, radius, startAngle, sweep, 36, footrestLowerEndZ, footrestTopZ);
            }

            double spindleEndZ = footrestLowerEndZ > footrestBottomZ + 60 ? footrestLowerEndZ : topRailZ;
            // The straight-line post clearance turned into an angle at this radius.
            double cageOffset = ClearanceFromPanel / radius;
            for (int i = 0; i < intervals; i++)
            {
                double p1 = angles[i] + direction * cageOffset;
                double p2 = angles[i + 1] - direction * cageOffset;
                double panelLength = radius * Math.Abs(p2 - p1);
                if (panelLength < 90)
                {
                    continue;
                }

                int spindleIntervals = Math.Max(1, (int)Math.Floor(panelLength / 120));
                for (int j = 1; j <= spindleIntervals; j++)
                {
                    // Spindles are spread at equal angles strictly inside each gap, using the same
                    // count rule as straight lines.
                    double spindleAngle = p1 + (p2 - p1) * (j / (double)(spindleIntervals + 1));
                    Point spindle = PointOnArc(polygon.Arc.Center, radius, spindleAngle);
                    Vector tangent = new Vector(-direction * Math.Sin(spindleAngle), direction * Math.Cos(spindleAngle));
                    Vector normal = new Vector(tangent.Y, -tangent.X);
                    AddBox(steelPost, spindle, tangent, normal, 16, 16, footrestBottomZ, spindleEndZ);
                }
            }
        }
        else if (style == BalconyRailingStyle.TemperedGlass)
        {
            double lowerZ = baseZ + Math.Min(65, height * 0.1);
            double upperZ = topRailZ - Math.Min(22, height * 0.05);
            if (upperZ <= lowerZ + 80)
            {
                return;
            }

            double lowerClampZ = lowerZ + (upperZ - lowerZ) * 0.22;
            double upperClampZ = lowerZ + (upperZ - lowerZ) * 0.78;
            for (int i = 0; i < intervals; i++)
            {
                // The 41 glass inset as an angle. Gaps whose remaining arc length is 30 or less
                // are skipped.
                double panelAngularOffset = (ClearanceFromPanel + 16) / radius;
                double p1 = angles[i] + direction * panelAngularOffset;
                double p2 = angles[i + 1] - direction * panelAngularOffset;
                if (radius * Math.Abs(p2 - p1) <= 30)
                {
                    continue;
                }

                // Clamp anchors 35 along the arc from each post, matching the straight-line clamp
                // offset.
                double[] clampAngles = { angles[i] + direction * (35 / radius), angles[i + 1] - direction * (35 / radius) };
                foreach (double angle in clampAngles)
                {
                    Point anchor = PointOnArc(polygon.Arc.Center, radius, angle);
                    Vector tangent = new Vector(-direction * Math.Sin(angle), direction * Math.Cos(angle));
                    Vector normal = new Vector(tangent.Y, -tangent.X);
                    AddBox(steelPost, anchor, tangent, normal, 24, 26, lowerClampZ - 16, lowerClampZ + 16);
                    AddBox(steelPost, anchor, tangent, normal, 24, 26, upperClampZ - 16, upperClampZ + 16);
                }

                // The glass follows the arc from p1 to p2, 14 thick, centred on the post radius.
                AddArcTube(glass, polygon.Arc.Center, radius, p1, p2 - p1, 14, lowerZ, upperZ);
            }
        }
        else
        {
            double upperZ = baseZ + Math.Min(105, height * 0.15);
            double lowerZ = topRailZ - Math.Min(75, height * 0.12);
            if (lowerZ <= upperZ + 40)
            {
                return;
            }

            // Same cable count rule as straight lines, but each cable is an 18-wide arc tube over
            // the full sweep.
            int cableCount = Math.Max(2, (int)Math.Round((lowerZ - upperZ) / 165) + 1);
            for (int i = 0; i < cableCount; i++)
            {
                double ratio = cableCount == 1 ? 0.5 : i / (double)(cableCount - 1);
                double z = upperZ + (lowerZ - upperZ) * ratio;
                AddArcTube(steelPost, polygon.Arc.Center, radius, startAngle, sweep, 18, z - 20, z + 20);
            }
        }
    }

    /// <summary>
    /// Extrudes the polygon's outline between the two heights. A straight line gives one prism. An
    /// arc gives a strip of prisms between matching points on the plus and minus faces.
    /// </summary>
    private static void AddBottomMountBeam(
        MeshGeometry3D mesh,
        Wall2DPolygonInfo polygon,
        double bottomBeamZ,
        double topBeamZ)
    {
        if (!polygon.IsArc)
        {
            AddBeamQuad(mesh, polygon.StartPlus, polygon.EndPlus, polygon.EndMinus, polygon.StartMinus, bottomBeamZ, topBeamZ);
            return;
        }

        // Face radii are kept at 20 or more before sampling.
        double plusRadius = Math.Max(20, polygon.GetFaceRadius(1));
        double minusRadius = Math.Max(20, polygon.GetFaceRadius(-1));
        double sweep = Math.Abs(polygon.Arc.SweepAngleRad);
        var plus = ArcBeamPoints(polygon.Arc.Center, plusRadius, polygon.StartPlus, polygon.EndPlus, polygon.Arc.IsCounterClockwise, sweep);
        var minus = ArcBeamPoints(polygon.Arc.Center, minusRadius, polygon.StartMinus, polygon.EndMinus, polygon.Arc.IsCounterClockwise, sweep);
        // The two faces may sample different point counts, so only the shorter count is used for
        // pairing.
        int segments = Math.Min(plus.Count, minus.Count) - 1;
        for (int i = 0; i < segments; i++)
        {
            AddBeamQuad(mesh, plus[i], plus[i + 1], minus[i + 1], minus[i], bottomBeamZ, topBeamZ);
        }
    }

    private static void AddBeamQuad(
        MeshGeometry3D mesh,
        Point p1,
        Point p2,
        Point p3,
        Point p4,
        double bottomZ,
        double topZ)
        => AddQuad(mesh, p1, p2, p3, p4, bottomZ, topZ);

    /// <summary>
    /// Approximates a curved bar with straight prisms. The bar spans radius ± diameter/2 and is cut
    /// into pieces of at most 4° each.
    /// </summary>
    private static void AddArcTube(
        MeshGeometry3D mesh,
        Point center,
        double radius,
        double startAngle,
        double sweep,
        double diameter,
        double bottomZ,
        double topZ)
    {
        // At least 4 pieces. A 90° sweep gives ceil(90 / 4) = 23 pieces.
        int pieces = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI * 4 / 180)));
        double outer = radius + diameter * 0.5;
        // The inner edge never comes closer than 10 to the centre.
        double inner = Math.Max(10, radius - diameter * 0.5);
        for (int i = 0; i < pieces; i++)
        {
            double a0 = startAngle + sweep * (i / (double)pieces);
            double a1 = startAngle + sweep * ((i + 1) / (double)pieces);
            AddQuad(
                mesh,
                new Point(center.X + outer * Math.Cos(a0), center.Y + outer * Math.Sin(a0)),
                new Point(center.X + outer * Math.Cos(a1), center.Y + outer * Math.Sin(a1)),
                new Point(center.X + inner * Math.Cos(a1), center.Y + inner * Math.Sin(a1)),
                new Point(center.X + inner * Math.Cos(a0), center.Y + inner * Math.Sin(a0)),
                bottomZ,
                topZ);
        }
    }

    /// <summary>
    /// Adds an 84 × 84, 8-tall base plate and a 50 × 50 post above it. Nothing is added when a post
    /// already exists within 30 of this point.
    /// </summary>
    private static void AddVerticalPost(
        MeshGeometry3D mesh,
        List<Point> existing,
        Point center,
        Vector tangent,
        Vector normal,
        double bottomZ,
        double topZ)
    {
        foreach (var prior in existing)
        {
            // Compares squared distances against 30², so no square root is needed.
            if ((prior - center).LengthSquared < 30 * 30)
            {
                return;
            }
        }

        existing.Add(center);
        AddBox(mesh, center, tangent, normal, 84, 84, bottomZ, bottomZ + 8);
        AddBox(mesh, center, tangent, normal, 50, 50, bottomZ + 8, topZ);
    }

    /// <summary>
    /// Rectangle centred on the point, length along the tangent and width along the normal,
    /// extruded from bottomZ to topZ.
    /// </summary>
    private static void AddBox(
        MeshGeometry3D mesh,
        Point center,
        Vector tangent,
        Vector normal,
        double length,
        double width,
        double bottomZ,
        double topZ)
    {
        Vector halfTangent = tangent * (length * 0.5);
        Vector halfNormal = normal * (width * 0.5);
        AddQuad(
            mesh,
            center - halfTangent + halfNormal,
            center + halfTangent + halfNormal,
            center + halfTangent - halfNormal,
            center - halfTangent - halfNormal,
            bottomZ,
            topZ);
    }

    /// <summary>
    /// Flat bar from start to end, widened by diameter along the given normal. Bars shorter than 2
    /// are skipped.
    /// </summary>
    private static void AddTube(
        MeshGeometry3D mesh,
        Point start,
        Point end,
        Vector tangent,
        Vector normal,
        double diameter,
        double bottomZ,
        double topZ)
    {
        if ((end - start).LengthSquared < 4)
        {
            return;
        }

        Vector halfWidth = normal * (diameter * 0.5);
        AddQuad(mesh, start + halfWidth, end + halfWidth, end - halfWidth, start - halfWidth, bottomZ, topZ);
    }

    /// <summary>
    /// Extrudes a four-point footprint into a closed six-faced prism.
    /// </summary>
    private static void AddQuad(
        MeshGeometry3D mesh,
        Point p1,
        Point p2,
        Point p3,
        Point p4,
        double bottomZ,
        double topZ)
    {
        // Shoelace sum: twice the signed footprint area, positive when the points run
        // counterclockwise.
        double orientation = p1.X * p2.Y - p2.X * p1.Y
            + p2.X * p3.Y - p3.X * p2.Y
            + p3.X * p4.Y - p4.X * p3.Y
            + p4.X * p1.Y - p1.X * p4.Y;
        // Skips footprints with near-zero area and prisms 0.5 or less tall.
        if (Math.Abs(orientation) < 0.01 || topZ <= bottomZ + 0.5)
        {
            return;
        }

        // Swapping p2 and p4 reverses a clockwise footprint, so the faces below are always wound
        // the same way.
        if (orientation < 0)
        {
            (p2, p4) = (p4, p2);
        }

        var b1 = new Point3D(p1.X, p1.Y, bottomZ);
        var b2 = new Point3D(p2.X, p2.Y, bottomZ);
        var b3 = new Point3D(p3.X, p3.Y, bottomZ);
        var b4 = new Point3D(p4.X, p4.Y, bottomZ);
        var t1 = new Point3D(p1.X, p1.Y, topZ);
        var t2 = new Point3D(p2.X, p2.Y, topZ);
        var t3 = new Point3D(p3.X, p3.Y, topZ);
        var t4 = new Point3D(p4.X, p4.Y, topZ);

        // The top face is wound counterclockwise seen from +Z and the bottom face in reverse. The
        // side faces use bottom-edge then top-edge order, which makes each side's triangle normal
        // point away from a counterclockwise footprint.
        AddPrismSide(mesh, t1, t2, t3, t4);
        AddPrismSide(mesh, b1, b4, b3, b2);
        AddPrismSide(mesh, b1, b2, t2, t1);
        AddPrismSide(mesh, b2, b3, t3, t2);
        AddPrismSide(mesh, b3, b4, t4, t3);
        AddPrismSide(mesh, b4, b1, t1, t4);
    }

    /// <summary>
    /// Appends a quad as two triangles (0,1,2) and (0,2,3) over four new vertices. Because vertices
    /// are not shared with neighbouring faces, each face shades flat.
    /// </summary>
    private static void AddPrismSide(
        MeshGeometry3D mesh,
        Point3D p1,
        Point3D p2,
        Point3D p3,
        Point3D p4)
    {
        // Indices are offsets from the current vertex count, so several faces can be appended to
        // one mesh.
        int index = mesh.Positions.Count;
        mesh.Positions.Add(p1);
        mesh.Positions.Add(p2);
        mesh.Positions.Add(p3);
        mesh.Positions.Add(p4);
        mesh.TriangleIndices.Add(index);
        mesh.TriangleIndices.Add(index + 1);
        mesh.TriangleIndices.Add(index + 2);
        mesh.TriangleIndices.Add(index);
        mesh.TriangleIndices.Add(index + 2);
        mesh.TriangleIndices.Add(index + 3);
    }

    /// <summary>
    /// Samples the arc from start to end at the given radius. The exact start and end points are
    /// kept, so the beam meets the polygon's straight corners.
    /// </summary>
    private static List<Point> ArcBeamPoints(
        Point center,
        double radius,
        Point start,
        Point end,
        bool isCounterClockwise,
        double totalSweep)
    {
        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
        double signedSweep = SignedSweep(startAngle, endAngle, isCounterClockwise, totalSweep);
        // At least 6 segments, at most 4° each. A 90° sweep gives 23 segments and 24 points.
        int segments = Math.Max(6, (int)Math.Ceiling(Math.Abs(signedSweep) / (Math.PI * 4 / 180)));
        var result = new List<Point>(segments + 1) { start };
        for (int i = 1; i < segments; i++)
        {
            double angle = startAngle + signedSweep * (i / (double)segments);
            result.Add(new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
        }

        result.Add(end);
        return result;
    }

    private static double SignedSweep(double startAngle, double endAngle, bool isCounterClockwise, double totalSweep)
    {
        // Raw angle from start to end in the arc's direction, brought into [0, 2π) even though the
        // C# remainder keeps the sign of its operand.
        double sweep = ((isCounterClockwise ? endAngle - startAngle : startAngle - endAngle) % Tau + Tau) % Tau;

        // When the raw angle exceeds the arc's own sweep by more than π, the end lies just behind
        // the start, so the sweep becomes 0. For example, a sweep of 0.1 against a raw angle of
        // 6.2 gives 0.
        if (sweep - totalSweep > Math.PI)
        {
            sweep = 0;
        }
        else if (totalSweep - sweep > Math.PI)
        {
            // When the arc's sweep exceeds the raw angle by more than π, a full turn is added,
            // capped just under 2π. A full circle whose start and end coincide (raw 0, total 2π)
            // gives 2π − 0.001.
            sweep = Math.Min(Tau - 0.001, sweep + Tau);
        }

        // Clockwise arcs return a negative sweep.
        return isCounterClockwise ? sweep : -sweep;
    }

    private static Point PointOnArc(Point center, double radius, double angle)
        => new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));

    private static Point Midpoint(Point a, Point b) => new((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    /// <summary>
    /// Moves each channel toward 255 by the given fraction. The cast to byte truncates, and the
    /// result is opaque.
    /// </summary>
    private static Color BlendToWhite(Color color, double amount)
        => Color.FromRgb(
            (byte)Math.Clamp(color.R + (255 - color.R) * amount, 0, 255),
            (byte)Math.Clamp(color.G + (255 - color.G) * amount, 0, 255),
            (byte)Math.Clamp(color.B + (255 - color.B) * amount, 0, 255));

    /// <summary>
    /// Diffuse base colour plus a semi-transparent white highlight. A higher specularPower gives a
    /// tighter highlight.
    /// </summary>
    private static Material CreateMetalMaterial(Color color, double specularPower)
    {
        var group = new MaterialGroup();
        var diffuseBrush = new SolidColorBrush(color);
        diffuseBrush.Freeze();
        group.Children.Add(new DiffuseMaterial(diffuseBrush));
        var specularBrush = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
        group.Children.Add(new SpecularMaterial(specularBrush, specularPower));
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Translucent light blue diffuse layer, alpha 105 of 255, with a stronger, tighter white
    /// highlight than the metals.
    /// </summary>
    private static Material CreateGlassMaterial()
    {
        var group = new MaterialGroup();
        var diffuseBrush = new SolidColorBrush(Color.FromArgb(105, 130, 212, 248));
        diffuseBrush.Freeze();
        group.Children.Add(new DiffuseMaterial(diffuseBrush));
        var specularBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        group.Children.Add(new SpecularMaterial(specularBrush, 68));
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Adds the mesh with its material on both faces, so backs of faces stay visible. Meshes
    /// without vertices are skipped.
    /// </summary>
    private static void AddMesh(Model3DGroup model, MeshGeometry3D mesh, Material material)
    {
        if (mesh.Positions.Count == 0)
        {
            return;
        }

        // Freezing makes the mesh and model read-only, so they can be handed to other threads.
        mesh.Freeze();
        var geometryModel = new GeometryModel3D(mesh, material) { BackMaterial = material };
        geometryModel.Freeze();
        model.Children.Add(geometryModel);
    }
}
