/*
 * Turns a building footprint into roof geometry. Sloped surfaces are appended to roofMesh, and
 * ridge, hip and rafter lines go to ribs through AddRib; both meshes are only ever added to. Three
 * builders cover different inputs: a single sloping plane over the outline or merged rectangles; a
 * hip roof fitted to each smoothed outline, falling back to a core rectangle roof plus fan-shaped
 * overhang slopes; and gable or hip roofs over the core rectangle and its wings. They share the
 * polygon helpers below for cleanup, outward offsetting, ear-clipping triangulation, ridge
 * projection and scanline spans, and the last method clears the 3D ruler state.
 */
using DaltaZo.Models;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

// 別名: 3D では平面 Point と空間 Point3D を区別できるように
using Pt = System.Windows.Point;
using Pt3 = System.Windows.Media.Media3D.Point3D;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl
    {
        // ════════════════════════════════════════════════
        //  屋根メッシュ生成
        // ════════════════════════════════════════════════

        private static void BuildMonoPitchRoof(FootprintGrid data, bool useOutline, double pitch,
            double eaveMm, double baseZ, MeshGeometry3D ribs, MeshGeometry3D roofMesh)
        {
            // Lays one sloping plane over the footprint, with every height taken from
            // InterpolateAcrossFootprint. isVertical is true when the main core rectangle is no
            // wider than it is tall; it picks which total-bounds dimension is the span and which
            // axis the ribs run across.
            var isVertical = data.MainCoreRect.Width <= data.MainCoreRect.Height;
            var span = isVertical ? data.TotalBounds2D.Width : data.TotalBounds2D.Height;
            // Rise is capped at 85% of the span. For example, a 6000 span at 30° gives 6000 ×
            // 0.577 ≈ 3464, under the 5100 cap, while at 45° the 6000 result is cut to 5100.
            var rise = Math.Min(span * Math.Tan(pitch), span * 0.85);

            // Every rib end and surface vertex below takes its height from this one helper, so
            // ribs and surface follow the same plane apart from the surface's fixed lift.
            double ZAt(double x, double y) => InterpolateAcrossFootprint(x, y, isVertical, data, baseZ, rise);

            if (useOutline)
            {
                foreach (var outline in data.SmoothOuterPolygons)
                {
                    // TriangulatePolygon is used here only for its cleaned point list. Points
                    // within 2 units of the previous one are dropped, a repeated closing point is
                    // removed, and the order is turned to positive signed area, which
                    // OffsetPolygon needs so its offset goes outward.
                    var cleaned = TriangulatePolygon(outline).Points;
                    // Outlines that collapse to fewer than three points have no area and are
                    // skipped.
                    if (cleaned.Count < 3)
                    {
                        continue;
                    }

                    // The cleaned outline is grown by the eave depth and triangulated. The
                    // triangles index the re-cleaned copy of the offset points, which is why those
                    // points, not the offset array, are written to the mesh.
                    var (points, triangles) = TriangulatePolygon(OffsetPolygon(cleaned, eaveMm));
                    // Positions are appended to a shared mesh, so triangle indices must be shifted
                    // by the number of positions already there.
                    var baseIndex = roofMesh.Positions.Count;
                    foreach (var p in points)
                    {
                        // The surface sits 25 units above the height used for the ribs.
                        roofMesh.Positions.Add(new Pt3(p.X, p.Y, ZAt(p.X, p.Y) + 25.0));
                    }

                    foreach (var (i0, i1, i2) in triangles)
                    {
                        roofMesh.TriangleIndices.Add(baseIndex + i0);
                        roofMesh.TriangleIndices.Add(baseIndex + i1);
                        roofMesh.TriangleIndices.Add(baseIndex + i2);
                    }

                    var bounds = GetBounds(points);
                    // Ribs are straight chords every 700 units, starting 200 inside the bounds.
                    // Vertical footprints use horizontal lines at fixed y; others use vertical
                    // lines at fixed x. One rib is drawn per inside span, so a concave outline can
                    // get several ribs on one line.
                    if (isVertical)
                    {
                        for (var y = bounds.Top + 200.0; y <= bounds.Bottom - 200.0; y += 700.0)
                        {
                            foreach (var (from, to) in GetScanlineSpans(points, y, true))
                            {
                                AddRib(ribs, new Pt3(from, y, ZAt(from, y)), new Pt3(to, y, ZAt(to, y)), 36, 6);
                            }
                        }
                    }
                    else
                    {
                        for (var x = bounds.Left + 200.0; x <= bounds.Right - 200.0; x += 700.0)
                        {
                            foreach (var (from, to) in GetScanlineSpans(points, x, false))
                            {
                                AddRib(ribs, new Pt3(x, from, ZAt(x, from)), new Pt3(x, to, ZAt(x, to)), 36, 6);
                            }
                        }
                    }
                }
                // Outline mode ends here; the rectangle branch below runs only when useOutline is
                // false.
                return;
            }

            foreach (var rect in data.MergedRects)
            {
                // An eave is added only on sides within 10 units of the overall bounds, so
                // rectangles sharing an interior edge meet there without overhang. A rect whose
                // left is 5 from the bounds' left gets left - eaveMm; one whose left is 3000
                // inside keeps its own left.
                var left = rect.Left - (rect.Left <= data.TotalBounds2D.Left + 10.0 ? eaveMm : 0.0);
                var right = rect.Right + (rect.Right >= data.TotalBounds2D.Right - 10.0 ? eaveMm : 0.0);
                var top = rect.Top - (rect.Top <= data.TotalBounds2D.Top + 10.0 ? eaveMm : 0.0);
                var bottom = rect.Bottom + (rect.Bottom >= data.TotalBounds2D.Bottom - 10.0 ? eaveMm : 0.0);
                if (isVertical)
                {
                    // Rafters run every 700 units, starting 150 inside the eave-extended
                    // rectangle, each spanning it end to end.
                    for (var y = top + 150.0; y <= bottom - 150.0; y += 700.0)
                    {
                        AddRib(ribs, new Pt3(left, y, ZAt(left, y)), new Pt3(right, y, ZAt(right, y)), 36, 6);
                    }
                }
                else
                {
                    for (var x = left + 150.0; x <= right - 150.0; x += 700.0)
                    {
                        AddRib(ribs, new Pt3(x, top, ZAt(x, top)), new Pt3(x, bottom, ZAt(x, bottom)), 36, 6);
                    }
                }

                // Each rectangle gets one quad, with corner heights from the same plane and the
                // same 25-unit lift as the outline surface.
                AddQuad(roofMesh,
                    new Pt3(left, top, ZAt(left, top) + 25.0),
                    new Pt3(right, top, ZAt(right, top) + 25.0),
                    new Pt3(right, bottom, ZAt(right, bottom) + 25.0),
                    new Pt3(left, bottom, ZAt(left, bottom) + 25.0));
            }
        }

        /// <summary>
        /// For each smoothed outline, tries a hip roof whose ridge comes from the offset outline's
        /// bounding box. If that ridge strays outside the outline, it falls back to a rectangle
        /// roof on the main core plus overhang slopes for the parts far outside the core. Returns
        /// true if at least one outline produced geometry. A false result means every outline was
        /// skipped or failed both routes, leaving the meshes unchanged.
        /// </summary>
        private static bool TryBuildOutlineRoof(RoofStructureType roofType, double pitch, double eaveMm,
            FootprintGrid data, double baseZ, MeshGeometry3D ribs, MeshGeometry3D roofMesh)
        {
            var built = false;
            foreach (var outline in data.SmoothOuterPolygons)
            {
                var cleaned = TriangulatePolygon(outline).Points;
                if (cleaned.Count < 3)
                {
                    continue;
                }

                var offset = OffsetPolygon(cleaned, eaveMm);
                var bounds = GetBounds(offset);
                var isVertical = bounds.Width <= bounds.Height;
                var shortSide = isVertical ? bounds.Width : bounds.Height;
                // Ridge height is half the short side times tan(pitch). A 6000 × 10000 offset box
                // at 30° gives 3000 × 0.577 ≈ 1732 above baseZ.
                var ridgeZ = baseZ + shortSide * 0.5 * Math.Tan(pitch);
                Pt ridgeStart, ridgeEnd;
                // The ridge runs along the long axis through the box centre, inset from each end
                // by half the short side. For the 6000 × 10000 box it runs from Top + 3000 to
                // Bottom - 3000, 4000 long. A square box gives a zero-length ridge at the centre.
                if (isVertical)
                {
                    var centerX = (bounds.Left + bounds.Right) * 0.5;
                    var startY = bounds.Top + bounds.Width * 0.5;
                    var endY = bounds.Bottom - bounds.Width * 0.5;
                    ridgeStart = startY <= endY ? new Pt(centerX, startY) : new Pt(centerX, (bounds.Top + bounds.Bottom) * 0.5);
                    ridgeEnd = startY <= endY ? new Pt(centerX, endY) : ridgeStart;
                }
                else
                {
                    var centerY = (bounds.Top + bounds.Bottom) * 0.5;
                    var startX = bounds.Left + bounds.Height * 0.5;
                    var endX = bounds.Right - bounds.Height * 0.5;
                    ridgeStart = startX <= endX ? new Pt(startX, centerY) : new Pt((bounds.Left + bounds.Right) * 0.5, centerY);
                    ridgeEnd = startX <= endX ? new Pt(endX, centerY) : ridgeStart;
                }

                // The hip roof is used only when the ridge's projections stay inside every edge of
                // the offset outline.
                if (IsRidgeInsideOutline(offset, ridgeStart, ridgeEnd))
                {
                    BuildOutlineHipRoof(offset, ridgeStart, ridgeEnd, baseZ, ridgeZ, ribs, roofMesh);
                    built = true;
                }
                else
                {
                    var core = data.MainCoreRect;
                    // The fallback needs a core at least 400 units on each side; otherwise this
                    // outline contributes nothing.
                    if (core.Width >= 400.0 && core.Height >= 400.0)
                    {
                        var coreVertical = core.Width <= core.Height;
                        // Matches the ridge height BuildRectRoof will compute for the core (short
                        // side plus both eaves, halved, times tan), so the overhang slopes can be
                        // kept below it.
                        var coreSpan = (coreVertical ? core.Width : core.Height) + 2.0 * eaveMm;
                        var coreRidgeZ = baseZ + coreSpan * 0.5 * Math.Tan(pitch);
                        BuildRectRoof(roofType, pitch, core.Left, core.Right, core.Top, core.Bottom,
                            eaveMm, eaveMm, eaveMm, eaveMm, coreVertical, baseZ, ribs, roofMesh);
                        // The cleaned outline, not the offset one, is passed, because
                        // BuildOverhangSlopes applies the eave offset itself.
                        BuildOverhangSlopes(cleaned, core, eaveMm, pitch, baseZ, coreRidgeZ, ribs, roofMesh);
                        built = true;
                    }
                }
            }
            return built;
        }

        /// <summary>
        /// Builds a hip roof over an arbitrary outline by joining each edge at eave height to its
        /// closest-point projection on the ridge segment at ridge height. It expects the positive
        /// orientation produced by TriangulatePolygon and kept by OffsetPolygon.
        /// </summary>
        private static void BuildOutlineHipRoof(Pt[] outline, Pt ridgeStart, Pt ridgeEnd,
            double eaveZ, double ridgeZ, MeshGeometry3D ribs, MeshGeometry3D roofMesh)
        {
            // A ridge of 20 units or less, such as the single point from a square box, gets no
            // ridge rib.
            if ((ridgeEnd - ridgeStart).Length > 20.0)
            {
                AddRib(ribs, new Pt3(ridgeStart.X, ridgeStart.Y, ridgeZ), new Pt3(ridgeEnd.X, ridgeEnd.Y, ridgeZ), 45, 6);
            }

            var count = outline.Length;
            var sinceRib = 0.0;
            for (var i = 0; i < count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % count];
                var length = (b - a).Length;
                // Edges shorter than one unit produce neither a face nor a rib.
                if (length < 1.0)
                {
                    continue;
                }

                var ridgeA = ClosestPointOnSegment(a, ridgeStart, ridgeEnd);
                var ridgeB = ClosestPointOnSegment(b, ridgeStart, ridgeEnd);
                var eaveA3 = new Pt3(a.X, a.Y, eaveZ);
                var eaveB3 = new Pt3(b.X, b.Y, eaveZ);
                var ridgeA3 = new Pt3(ridgeA.X, ridgeA.Y, ridgeZ);
                var ridgeB3 = new Pt3(ridgeB.X, ridgeB.Y, ridgeZ);
                // When both ends of an edge project to nearly the same ridge point, as on the hip
                // ends, the face closes to a triangle. Otherwise it is a quad from the edge up to
                // the matching stretch of ridge.
                if ((ridgeB - ridgeA).Length <= 5.0)
                {
                    AddTriangle(roofMesh, eaveA3, eaveB3, ridgeA3);
                }
                else
                {
                    AddQuad(roofMesh, eaveA3, eaveB3, ridgeB3, ridgeA3);
                }

                // Long edges get evenly spaced rafters, including both ends. The division count is
                // length / 700 rounded, at least 1, so a 2100 edge gets 3 divisions and 4 rafters
                // at t = 0, 1/3, 2/3 and 1.
                if (length >= 650.0)
                {
                    var divisions = Math.Max(1, (int)Math.Round(length / 700.0));
                    for (var j = 0; j <= divisions; j++)
                    {
                        var t = (double)j / divisions;
                        var p = new Pt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                        var onRidge = ClosestPointOnSegment(p, ridgeStart, ridgeEnd);
                        AddRib(ribs, new Pt3(p.X, p.Y, eaveZ), new Pt3(onRidge.X, onRidge.Y, ridgeZ), 34, 6);
                    }
                    sinceRib = 0.0;
                }
                else
                {
                    // Runs of short edges share a distance counter. A rafter goes at an edge's
                    // start only when the counter is reset; the counter grows by each edge length
                    // and resets once it reaches 620. On a curve of 200-unit edges this puts a
                    // rafter at every fourth vertex.
                    if (sinceRib <= 1.0)
                    {
                        AddRib(ribs, eaveA3, ridgeA3, 34, 6);
                    }
                    sinceRib += length;
                    if (sinceRib >= 620.0)
                    {
                        sinceRib = 0.0;
                    }
                }
            }
        }

        /// <summary>
        /// Adds fan-shaped slopes over stretches of the outline that IsFarOutside reports as far
        /// outside the core rectangle. Each stretch leans from its eave line up to a single apex
        /// pushed toward the core's centre.
        /// </summary>
        private static void BuildOverhangSlopes(List<Pt> outline, Rect core, double eaveMm, double pitch,
            double baseZ, double ridgeZ, MeshGeometry3D ribs, MeshGeometry3D roofMesh)
        {
            var count = outline.Count;
            // Scanning starts at a vertex that is not far outside, so every run found below is
            // bracketed on both sides. If all vertices are far outside, there is no bracket and
            // nothing is built.
            var start = -1;
            for (var i = 0; i < count; i++)
            {
                if (!IsFarOutside(outline[i], core))
                {
                    start = i;
                    break;
                }
            }
            if (start < 0)
            {
                return;
            }

            var step = 0;
            while (step < count)
            {
                var index = (start + step) % count;
                if (!IsFarOutside(outline[index], core))
                {
                    step++;
                    continue;
                }

                // A run holds the inside vertex before it, each consecutive far-outside vertex,
                // and the first inside vertex after it. When step reaches count, the closing index
                // wraps back to start, which is inside by construction.
                var run = new List<Pt> { outline[(index - 1 + count) % count] };
                while (step < count && IsFarOutside(outline[(start + step) % count], core))
                {
                    run.Add(outline[(start + step++) % count]);
                }
                run.Add(outline[(start + step) % count]);
                if (run.Count < 3)
                {
                    continue;
                }

                var first = run[0];
                var last = run[run.Count - 1];
                var chord = (last - first).Length;
                // Stretches whose bracketing chord is under 400 units get no slope.
                if (chord < 400.0)
                {
                    continue;
                }

                var mid = new Pt((first.X + last.X) * 0.5, (first.Y + last.Y) * 0.5);
                var toCenter = new Pt((core.Left + core.Right) * 0.5, (core.Top + core.Bottom) * 0.5) - mid;
                if (toCenter.LengthSquared > 0.0001)
                {
                    toCenter.Normalize();
                }
                // Rise follows the pitch over half the chord plus the eave, but is held to 92% of
                // the core roof's rise. Depth, the plan distance to the apex, is capped at 42% of
                // the core's shorter side, with tan(pitch) floored at 0.2. For chord 3000, eave
                // 600 and 30°: (1500 + 600) × 0.577 ≈ 1212; with a core rise of 2000 the cap is
                // 1840, so rise is 1212.
                var rise = Math.Min((chord * 0.5 + eaveMm) * Math.Tan(pitch), (ridgeZ - baseZ) * 0.92);
                var depth = Math.Min(Math.Min(core.Width, core.Height) * 0.42, rise / Math.Max(0.2, Math.Tan(pitch)));
                var apex = new Pt3(mid.X + toCenter.X * depth, mid.Y + toCenter.Y * depth, baseZ + rise);

                // Each run point moves eaveMm along the right-hand normal of the direction between
                // its neighbours, one-sided at the ends. With the positive orientation this normal
                // points outward.
                var eave = new List<Pt>(run.Count);
                for (var i = 0; i < run.Count; i++)
                {
                    var direction = run[Math.Min(run.Count - 1, i + 1)] - run[Math.Max(0, i - 1)];
                    if (direction.LengthSquared > 0.0001)
                    {
                        direction.Normalize();
                    }
                    eave.Add(run[i] + new Vector(direction.Y, -direction.X) * eaveMm);
                }

                // Each eave segment forms one triangle to the apex. Rafters run to the apex from
                // the first and last segment starts, from any start at least 580 units past the
                // previous rafter, and finally from the last eave point.
                var sinceRib = 0.0;
                for (var i = 0; i < eave.Count - 1; i++)
                {
                    var a = new Pt3(eave[i].X, eave[i].Y, baseZ);
                    var b = new Pt3(eave[i + 1].X, eave[i + 1].Y, baseZ);
                    AddTriangle(roofMesh, a, b, apex);
                    if (i == 0 || i == eave.Count - 2 || sinceRib >= 580.0)
                    {
                        AddRib(ribs, a, apex, 32, 6);
                        sinceRib = 0.0;
                    }
                    sinceRib += (eave[i + 1] - eave[i]).Length;
                }
                AddRib(ribs, new Pt3(eave[eave.Count - 1].X, eave[eave.Count - 1].Y, baseZ), apex, 32, 6);
            }
        }

        /// <summary>
        /// Roofs the main core rectangle with full eaves, oriented by its own proportions, then
        /// each wing at least 300 units on both sides. A wing within 60 units of a core edge is
        /// extended into the core, gets no eave on the side facing it, and has its ridge
        /// perpendicular to the shared edge. Other wings get a standalone roof.
        /// </summary>
        private static void BuildRectangularRoofs(RoofStructureType roofType, double pitch, double eaveMm,
            FootprintGrid data, double baseZ, MeshGeometry3D ribs, MeshGeometry3D roofMesh)
        {
            var core = data.MainCoreRect;
            BuildRectRoof(roofType, pitch, core.Left, core.Right, core.Top, core.Bottom,
                eaveMm, eaveMm, eaveMm, eaveMm, core.Width <= core.Height, baseZ, ribs, roofMesh);
            foreach (var wing in data.WingRects)
            {
                if (wing.Width < 300.0 || wing.Height < 300.0)
                {
                    continue;
                }

                // touchesBottom means the wing's top meets the core's bottom, so the wing lies
                // below the core. Top/bottom contact is checked first, so a wing touching on two
                // sides is treated as a top/bottom wing.
                var touchesBottom = Math.Abs(wing.Top - core.Bottom) <= 60.0;
                var touchesTop = Math.Abs(wing.Bottom - core.Top) <= 60.0;
                var touchesRight = Math.Abs(wing.Left - core.Right) <= 60.0;
                var touchesLeft = Math.Abs(wing.Right - core.Left) <= 60.0;
                var left = wing.Left;
                var right = wing.Right;
                var top = wing.Top;
                var bottom = wing.Bottom;
                if (touchesBottom || touchesTop)
                {
                    // The overlap pushes the wing roof into the core roof. A core 8000 high and a
                    // wing 4000 wide give min(3840, 2000) = 2000.
                    var overlap = Math.Min(core.Height * 0.48, wing.Width * 0.5);
                    if (touchesBottom)
                    {
                        top -= overlap;
                    }
                    else
                    {
                        bottom += overlap;
                    }
                    // isVertical is forced true so the ridge runs away from the core. The zero
                    // eave on the core side makes BuildRectRoof leave that end open, with no hip
                    // and no gable triangle.
                    BuildRectRoof(roofType, pitch, left, right, top, bottom, eaveMm, eaveMm,
                        touchesBottom ? 0.0 : eaveMm, touchesTop ? 0.0 : eaveMm, true, baseZ, ribs, roofMesh);
                }
                else if (touchesLeft || touchesRight)
                {
                    var overlap = Math.Min(core.Width * 0.48, wing.Height * 0.5);
                    if (touchesRight)
                    {
                        left -= overlap;
                    }
                    else
                    {
                        right += overlap;
                    }
                    BuildRectRoof(roofType, pitch, left, right, top, bottom,
                        touchesRight ? 0.0 : eaveMm, touchesLeft ? 0.0 : eaveMm, eaveMm, eaveMm, false, baseZ, ribs, roofMesh);
                }
                else
                {
                    BuildRectRoof(roofType, pitch, left, right, top, bottom,
                        eaveMm, eaveMm, eaveMm, eaveMm, wing.Width <= wing.Height, baseZ, ribs, roofMesh);
                }
            }
        }

        /// <summary>
        /// Builds a gable or hip roof over one rectangle in local coordinates. Along runs parallel
        /// to the ridge (the top-bottom range when isVertical, left-right otherwise), cross runs
        /// across it, and At maps back to world space. The rectangle first grows by the four eave
        /// depths; an end with an eave of 1 or less is treated as joined to another roof and left
        /// open.
        /// </summary>
        private static void BuildRectRoof(RoofStructureType roofType, double pitch,
            double left, double right, double top, double bottom,
            double eaveLeft, double eaveRight, double eaveTop, double eaveBottom,
            bool isVertical, double baseZ, MeshGeometry3D ribs, MeshGeometry3D roofMesh)
        {
            Pt3 At(double along, double cross, double z) => ToWorldPoint(along, cross, z, isVertical);
            void Triangle(Pt3 a, Pt3 b, Pt3 c) => AddOrientedTriangle(roofMesh, isVertical, a, b, c);
            void Quad(Pt3 a, Pt3 b, Pt3 c, Pt3 d) => AddOrientedQuad(roofMesh, isVertical, a, b, c, d);

            var outerLeft = left - eaveLeft;
            var outerRight = right + eaveRight;
            var outerTop = top - eaveTop;
            var outerBottom = bottom + eaveBottom;
            // The ridge rises half the outer cross width times tan(pitch); an outer width of 7000
            // at 30° gives 3500 × 0.577 ≈ 2021.
            var rise = (isVertical ? outerRight - outerLeft : outerBottom - outerTop) * 0.5 * Math.Tan(pitch);
            var ridgeZ = baseZ + rise;
            var alongStart = isVertical ? outerTop : outerLeft;
            var alongEnd = isVertical ? outerBottom : outerRight;
            var crossStart = isVertical ? outerLeft : outerTop;
            var crossEnd = isVertical ? outerRight : outerBottom;
            var crossMid = (crossStart + crossEnd) * 0.5;
            var length = alongEnd - alongStart;
            var width = crossEnd - crossStart;
            var startEave = isVertical ? eaveTop : eaveLeft;
            var endEave = isVertical ? eaveBottom : eaveRight;

            if (roofType == RoofStructureType.HipRoof)
            {
                // Each hipped end is inset by half the width, but never more than 48% of the
                // length, so the ridge keeps at least 4% of the length. A 12000 × 7000 roof gets
                // 3500 insets and a 5000 ridge; a 6000 × 7000 one gets 2880 insets and a 240
                // ridge.
                var startHip = startEave > 1.0 ? Math.Min(length * 0.48, width * 0.5) : 0.0;
                var endHip = endEave > 1.0 ? Math.Min(length * 0.48, width * 0.5) : 0.0;
                var ridgeStart = At(alongStart + startHip, crossMid, ridgeZ);
                var ridgeEnd = At(alongEnd - endHip, crossMid, ridgeZ);
                AddRib(ribs, ridgeStart, ridgeEnd, 45, 6);
                if (startHip > 1.0)
                {
                    AddRib(ribs, At(alongStart, crossStart, baseZ), ridgeStart, 42, 6);
                    AddRib(ribs, At(alongStart, crossEnd, baseZ), ridgeStart, 42, 6);
                    Triangle(At(alongStart, crossStart, baseZ), ridgeStart, At(alongStart, crossEnd, baseZ));
                }
                if (endHip > 1.0)
                {
                    AddRib(ribs, At(alongEnd, crossStart, baseZ), ridgeEnd, 42, 6);
                    AddRib(ribs, At(alongEnd, crossEnd, baseZ), ridgeEnd, 42, 6);
                    Triangle(At(alongEnd, crossEnd, baseZ), ridgeEnd, At(alongEnd, crossStart, baseZ));
                }
                // Rafters run every 700 units between the hip ends only, from each eave line to
                // the ridge.
                for (var along = alongStart + startHip; along <= alongEnd - endHip; along += 700.0)
                {
                    AddRib(ribs, At(along, crossStart, baseZ), At(along, crossMid, ridgeZ), 34, 6);
                    AddRib(ribs, At(along, crossEnd, baseZ), At(along, crossMid, ridgeZ), 34, 6);
                }
                // The two long slopes run from the full-length eave lines to the ridge ends, so
                // they are trapezoids with hips and rectangles without.
                Quad(At(alongStart, crossStart, baseZ), At(alongEnd, crossStart, baseZ), ridgeEnd, ridgeStart);
                Quad(At(alongEnd, crossEnd, baseZ), At(alongStart, crossEnd, baseZ), ridgeStart, ridgeEnd);
                return;
            }

            AddRib(ribs, At(alongStart, crossMid, ridgeZ), At(alongEnd, crossMid, ridgeZ), 45, 6);
            // Each rafter pair also gets a horizontal tie at 45% of the rise, spanning the middle
            // 56% of the width.
            var purlinZ = baseZ + rise * 0.45;
            for (var along = alongStart + 100.0; along <= alongEnd - 100.0; along += 700.0)
            {
                AddRib(ribs, At(along, crossStart, baseZ), At(along, crossMid, ridgeZ), 36, 6);
                AddRib(ribs, At(along, crossEnd, baseZ), At(along, crossMid, ridgeZ), 36, 6);
                AddRib(ribs, At(along, crossStart + width * 0.22, purlinZ), At(along, crossEnd - width * 0.22, purlinZ), 28, 6);
            }
            Quad(At(alongStart, crossStart, baseZ), At(alongEnd, crossStart, baseZ), At(alongEnd, crossMid, ridgeZ), At(alongStart, crossMid, ridgeZ));
            Quad(At(alongEnd, crossEnd, baseZ), At(alongStart, crossEnd, baseZ), At(alongStart, crossMid, ridgeZ), At(alongEnd, crossMid, ridgeZ));

            // Gable triangles stand on the wall line without eaves, rising to the ridge, and only
            // on ends that have an eave.
            var gableStart = isVertical ? top : left;
            var gableEnd = isVertical ? bottom : right;
            var gableCrossStart = isVertical ? left : top;
            var gableCrossEnd = isVertical ? right : bottom;
            if (startEave > 1.0)
            {
                Triangle(At(gableStart, gableCrossStart, baseZ), At(gableStart, crossMid, ridgeZ), At(gableStart, gableCrossEnd, baseZ));
            }
            if (endEave > 1.0)
            {
                Triangle(At(gableEnd, gableCrossEnd, baseZ), At(gableEnd, crossMid, ridgeZ), At(gableEnd, gableCrossStart, baseZ));
            }
        }

        /// <summary>
        /// Cleans a polygon and triangulates it by ear clipping, returning the cleaned points and
        /// index triples into them. A null polygon gives empty lists; fewer than three cleaned
        /// points give the points and no triangles.
        /// </summary>
        private static (List<Pt> Points, List<(int, int, int)> Triangles) TriangulatePolygon(IReadOnlyList<Pt> polygon)
        {
            var points = new List<Pt>();
            if (polygon == null)
            {
                return (points, new List<(int, int, int)>());
            }

            // A point within 2 units of the last kept point is dropped, so (0,0), (1,0), (100,0)
            // keeps (0,0) and (100,0).
            foreach (var p in polygon)
            {
                if (points.Count != 0 && !((p - points[points.Count - 1]).Length > 2.0))
                {
                    continue;
                }
                points.Add(p);
            }
            if (points.Count >= 2 && (points[0] - points[points.Count - 1]).Length <= 2.0)
            {
                points.RemoveAt(points.Count - 1);
            }
            if (points.Count < 3)
            {
                return (points, new List<(int, int, int)>());
            }

            // The shoelace sum gives twice the signed area. A negative result reverses the points,
            // giving every caller one orientation, which the ear test, OffsetPolygon and
            // IsRidgeInsideOutline depend on.
            var area = 0.0;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            if (area < 0.0)
            {
                points.Reverse();
            }

            var remaining = Enumerable.Range(0, points.Count).ToList();
            var triangles = new List<(int, int, int)>(points.Count - 2);
            var guard = 0;
            // The guard caps the loop at n² + 20 passes.
            var maxIterations = points.Count * points.Count + 20;
            while (remaining.Count > 3 && guard++ < maxIterations)
            {
                var clipped = false;
                var n = remaining.Count;
                for (var i = 0; i < n; i++)
                {
                    var prev = remaining[(i - 1 + n) % n];
                    var current = remaining[i];
                    var next = remaining[(i + 1) % n];
                    var a = points[prev];
                    var b = points[current];
                    var c = points[next];
                    // Vertices whose Cross value is at most 0.01 cannot be ears.
                    if (Cross(a, b, c) <= 0.01)
                    {
                        continue;
                    }

                    var containsOther = false;
                    for (var j = 0; j < n; j++)
                    {
                        var other = remaining[j];
                        if (other == prev || other == current || other == next)
                        {
                            continue;
                        }
                        var p = points[other];
                        // A candidate ear is rejected if any other remaining vertex lies inside
                        // its triangle; the small negative tolerance counts points on an edge as
                        // inside.
                        if (Cross(a, b, p) >= -0.001 && Cross(b, c, p) >= -0.001 && Cross(c, a, p) >= -0.001)
                        {
                            containsOther = true;
                            break;
                        }
                    }

                    if (!containsOther)
                    {
                        triangles.Add((prev, current, next));
                        remaining.RemoveAt(i);
                        clipped = true;
                        break;
                    }
                }

                // With no ear found, the first three remaining vertices are emitted anyway and the
                // middle one removed, so every pass shrinks the list and the loop ends.
                if (!clipped)
                {
                    triangles.Add((remaining[0], remaining[1], remaining[2]));
                    remaining.RemoveAt(1);
                }
            }
            // A three-point polygon skips the loop and lands here as one triangle; otherwise the
            // last three remaining vertices become the final triangle, normally giving n - 2 in
            // all.
            if (remaining.Count == 3)
            {
                triangles.Add((remaining[0], remaining[1], remaining[2]));
            }
            return (points, triangles);
        }

        /// <summary>
        /// Moves each vertex along the bisector of its two edges' right-hand normals (y, -x),
        /// outward for positive orientation. Dividing by the bisector's dot with the incoming
        /// normal shifts both edges by the full distance, so a right-angle corner moves √2 ×
        /// distance. The 0.38 floor limits sharp corners to about 2.6 × distance. An edge that
        /// doubles back gives a zero bisector and uses the incoming normal.
        /// </summary>
        private static Pt[] OffsetPolygon(IReadOnlyList<Pt> polygon, double distance)
        {
            var count = polygon.Count;
            var result = new Pt[count];
            for (var i = 0; i < count; i++)
            {
                var prev = polygon[(i - 1 + count) % count];
                var current = polygon[i];
                var next = polygon[(i + 1) % count];
                var incoming = current - prev;
                var outgoing = next - current;
                if (incoming.LengthSquared > 0.0001)
                {
                    incoming.Normalize();
                }
                if (outgoing.LengthSquared > 0.0001)
                {
                    outgoing.Normalize();
                }
                var normalIn = new Vector(incoming.Y, -incoming.X);
                var normalOut = new Vector(outgoing.Y, -outgoing.X);
                var bisector = normalIn + normalOut;
                if (bisector.LengthSquared < 0.0001)
                {
                    bisector = normalIn;
                }
                bisector.Normalize();
                result[i] = current + bisector * (distance / Math.Max(0.38, bisector.X * normalIn.X + bisector.Y * normalIn.Y));
            }
            return result;
        }

        /// <summary>
        /// Accepts the ridge only if, for every edge, the ridge points nearest both endpoints lie
        /// to the edge's left, inside a positively oriented outline. The test value is edge length
        /// times perpendicular distance, so for a 1000-unit edge the 10 threshold means 0.01 units.
        /// Edges shorter than one unit are ignored.
        /// </summary>
        private static bool IsRidgeInsideOutline(Pt[] outline, Pt ridgeStart, Pt ridgeEnd)
        {
            var count = outline.Length;
            for (var i = 0; i < count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % count];
                var edge = b - a;
                if (edge.LengthSquared < 1.0)
                {
                    continue;
                }

                var ridgeA = ClosestPointOnSegment(a, ridgeStart, ridgeEnd);
                var ridgeB = ClosestPointOnSegment(b, ridgeStart, ridgeEnd);
                if (edge.X * (ridgeA.Y - a.Y) - edge.Y * (ridgeA.X - a.X) <= 10.0
                    || edge.X * (ridgeB.Y - a.Y) - edge.Y * (ridgeB.X - a.X) <= 10.0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Projects the point onto the segment, clamping the parameter to [0, 1]. (5, 3) on
        /// (0,0)–(10,0) gives (5, 0), and (15, 3) gives (10, 0). A near-zero-length segment returns
        /// start.
        /// </summary>
        private static Pt ClosestPointOnSegment(Pt point, Pt start, Pt end)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < 1e-06)
            {
                return start;
            }
            var t = Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0.0, 1.0);
            return new Pt(start.X + t * dx, start.Y + t * dy);
        }

        /// <summary>
        /// Returns the axis-aligned bounding box; the list must hold at least one point, since the
        /// first is read unconditionally.
        /// </summary>
        private static Rect GetBounds(IReadOnlyList<Pt> points)
        {
            var minX = points[0].X;
            var maxX = points[0].X;
            var minY = points[0].Y;
            var maxY = points[0].Y;
            for (var i = 1; i < points.Count; i++)
            {
                if (points[i].X < minX)
                {
                    minX = points[i].X;
                }
                if (points[i].X > maxX)
                {
                    maxX = points[i].X;
                }
                if (points[i].Y < minY)
                {
                    minY = points[i].Y;
                }
                if (points[i].Y > maxY)
                {
                    maxY = points[i].Y;
                }
            }
            return new Rect(new Pt(minX, minY), new Pt(maxX, maxY));
        }

        /// <summary>
        /// Intersects the polygon with y = line (horizontal) or x = line and returns the inside
        /// intervals. The half-open comparison counts a vertex on the line once; sorted hits pair
        /// up as entry and exit. Spans of 40 units or less are dropped. An L-shape crossed through
        /// both legs gives four hits and two spans.
        /// </summary>
        private static List<(double Start, double End)> GetScanlineSpans(IReadOnlyList<Pt> polygon, double line, bool horizontal)
        {
            var hits = new List<double>();
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var vi = horizontal ? polygon[i].Y : polygon[i].X;
                var vj = horizontal ? polygon[j].Y : polygon[j].X;
                if (vi > line != vj > line)
                {
                    var ui = horizontal ? polygon[i].X : polygon[i].Y;
                    var uj = horizontal ? polygon[j].X : polygon[j].Y;
                    hits.Add(ui + (line - vi) * (uj - ui) / (vj - vi));
                }
            }
            hits.Sort();

            var spans = new List<(double Start, double End)>();
            for (var k = 0; k + 1 < hits.Count; k += 2)
            {
                if (hits[k + 1] - hits[k] > 40.0)
                {
                    spans.Add((hits[k], hits[k + 1]));
                }
            }
            return spans;
        }

        /// <summary>
        /// Clears the stored ruler start, guide, edge and face-normal values, empties the snap and
        /// guide-line point lists, and detaches the hover and start highlight geometries.
        /// </summary>
        public void ResetRuler3DState()
        {
            _rulerPointStart = null;
            _rulerGuideStart = null;
            _rulerGuideEnd = null;
            _rulerEdgeStart = null;
            _rulerEdgeEnd = null;
            _rulerFaceNormal = null;
            _rulerSnapPoint.Points.Clear();
            _rulerGuideLine.Points.Clear();
            _hoverFaceOrEdgeModel.Geometry = null;
            _startFaceOrEdgeModel.Geometry = null;
        }
    }
}
