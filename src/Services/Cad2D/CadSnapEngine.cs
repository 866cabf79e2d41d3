/*
 * Turns a raw cursor position in world coordinates into a snapped point. It tries a fixed sequence
 * of snap kinds and returns the first that hits: nodes, line midpoints, angle and grid tracking
 * from an active line start, wall openings, dimension lines, and finally free positions along
 * lines. The capture radius is a pixel count divided by zoom, so it stays the same size on screen.
 * Lines from the project's line list and from its contours are merged and de-duplicated once, and
 * that list is reused by the midpoint, opening and line passes. Straight lines and arcs take
 * separate branches, and positions along a line are rounded to the grid step measured from its
 * start node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaZo.Core.Models;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Services.Cad2D
{
    /// <summary>
    /// Implements CAD-style Object Snapping (Osnap) logic.
    /// Calculates the closest magnetic snap points to a raw mouse cursor position.
    /// </summary>
    public class CadSnapEngine
    {
        // Snap threshold in pixels (will be scaled by zoom level inside the method)
        private const double SnapTolerancePixels = 12.0;

        /// <summary>
        /// SNAP TO NODE / GEOMETRY / ANGLE / GRID
        /// </summary>
        public SnapResult ProcessSnap(Point rawWorldPos, double zoom, ProjectDocument project,
                                      NodeModel ignoreNode = null, NodeModel activeLineStartNode = null)
        {
            // Starts as the unsnapped cursor with type None, so every early return that does not
            // overwrite it, and the final fallback, hands back the raw position.
            var result = new SnapResult
            {
                WorldPoint = rawWorldPos,
                Type = SnapType.None,
                SnappedItem = null
            };

            // With no project there is nothing to snap to, so the raw position comes back
            // unchanged.
            if (project == null) return result;

            // Tolerance scaled to zoom. 
            // E.g., zoom=1.0 -> 12px tolerance. zoom=5.0 -> 2.4px tolerance.
            double effectiveZoom = Math.Max(zoom, 0.01);
            // Converts the screen tolerance to world units, e.g. zoom 2 gives 6 units; the 0.01
            // floor keeps zero or negative zoom from dividing by zero, giving 1200 units at most.
            double tolerance = SnapTolerancePixels / effectiveZoom;
            // A non-positive grid constant would make the later divisions by gridStep meaningless,
            // so 50 is used instead.
            double gridStep = ProjectConstants.GridStep > 0 ? ProjectConstants.GridStep : 50.0;

            // ==========================================
            // 1. SNAP TO NODE (Vertex)
            // ==========================================
            if (project.Nodes != null)
            {
                NodeModel bestNode = null;
                double minDistNode = double.MaxValue;

                // Picks the closest node within tolerance, skipping ignoreNode so the caller can
                // exclude one node from capture; strict less-than keeps the first of equally
                // distant nodes.
                foreach (var node in project.Nodes)
                {
                    if (node == ignoreNode) continue; 
                    double dist = Distance(new Point(node.X, node.Y), rawWorldPos);
                    if (dist <= tolerance && dist < minDistNode)
                    {
                        minDistNode = dist;
                        bestNode = node;
                    }
                }

                // Returning here gives node snapping priority over every later kind.
                if (bestNode != null)
                {
                    result.WorldPoint = new Point(bestNode.X, bestNode.Y);
                    result.SnappedItem = bestNode;
                    result.Type = SnapType.Node;
                    return result;
                }
            }

            // ==========================================
            // 2. SNAP TO MIDPOINT (Line segment center)
            // ==========================================
            var lines = GetAllLines(project);
            // The merged line list is built once above and reused by passes 2, 4 and 6.
            if (lines.Count > 0)
            {
                Point? bestMidpoint = null;
                LineModel bestMidLine = null;
                double minDistMid = double.MaxValue;

                foreach (var ln in lines)
                {
                    if (ln.StartNode == null || ln.EndNode == null) continue;

                    Point mid;
                    // Arcs use their apex as the midpoint, with no grid rounding.
                    if (ln.TryGetArcMetrics(out var metrics))
                    {
                        mid = metrics.Apex;
                    }
                    else
                    {
                        double dx = ln.EndNode.X - ln.StartNode.X;
                        double dy = ln.EndNode.Y - ln.StartNode.Y;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        if (len <= 0.01) continue;

                        // Half the length is rounded to whole grid steps from StartNode, so this
                        // is not the exact centre: length 230 and step 50 give 115/50 = 2.3,
                        // rounded to 2, so the point is 100 from the start; length 40 gives 0.4,
                        // rounded to 0, which is the start node itself. Math.Round rounds halves
                        // to even by default, so length 250 also lands at 100.
                        double targetMidDist = Math.Round((len / 2.0) / gridStep) * gridStep;
                        mid = new Point(ln.StartNode.X + (targetMidDist / len) * dx,
                                        ln.StartNode.Y + (targetMidDist / len) * dy);
                    }
                    double dist = Distance(mid, rawWorldPos);
                    if (dist <= tolerance && dist < minDistMid)
                    {
                        minDistMid = dist;
                        bestMidpoint = mid;
                        bestMidLine = ln;
                    }
                }

                // Only the closest midpoint within tolerance across all lines is used.
                if (bestMidpoint.HasValue && bestMidLine != null)
                {
                    result.WorldPoint = bestMidpoint.Value;
                    result.SnappedItem = bestMidLine;
                    result.Type = SnapType.Midpoint;
                    return result;
                }
            }

            // ==========================================
            // 3. SNAP TO ANGLE & GRID (Tracking lines)
            // Orthogonal 45-deg tracking and grid positioning
            // ==========================================
            if (activeLineStartNode != null)
            {
                // Align to 45 degree axes
                var angleSnap = TryAngleSnap(rawWorldPos, new Point(activeLineStartNode.X, activeLineStartNode.Y), gridStep);
                // Angle tracking only runs while a line is being drawn from activeLineStartNode,
                // and it outranks the node-axis alignment below; both report type Line with no
                // SnappedItem.
                if (angleSnap.HasValue)
                {
                    result.WorldPoint = angleSnap.Value;
                    result.Type = SnapType.Line;
                    return result;
                }

                // Align to grid node coordinate sets (nodes along X or Y axes of nodes)
                var gridSnap = TryGridAndNodeAlignSnap(rawWorldPos, project.Nodes, tolerance);
                if (gridSnap.HasValue)
                {
                    result.WorldPoint = gridSnap.Value;
                    result.Type = SnapType.Line;
                    return result;
                }
            }

            // ==========================================
            // 4. SNAP TO OPENING (Wall Openings/Windows/Doors)
            // ==========================================
            foreach (var ln in lines)
            {
                // Unlike the node and midpoint passes, this one returns the first matching opening
                // in line and opening order, not the closest.
                if (ln.StartNode == null || ln.EndNode == null || ln.Openings == null || ln.Openings.Count == 0)
                    continue;

                // cz is the signed normal offset of the wall body's centre from the line. With
                // Exterior alignment, sign +1 and thickness 200, cz is 100, so the check below
                // accepts normal offsets from -2×tolerance to 200+2×tolerance.
                double cz = GetWallOffset(ln);
                if (ln.TryGetArcMetrics(out var arcMetrics))
                {
                    // TryProjectOntoArc supplies the cursor's distance along the arc and its
                    // normal distance, which are tested against the same band as the straight-wall
                    // branch.
                    if (ArcGeometryHelper.TryProjectOntoArc(arcMetrics, rawWorldPos, tolerance, out var arcDistanceAlong, out var arcNormalDist, out _) &&
                        Math.Abs(arcNormalDist - cz) <= ln.Thickness / 2.0 + tolerance * 2.0)
                    {
                        foreach (var op in ln.Openings)
                        {
                            double distStart = op.DistanceFromStart;
                            double distEnd = op.DistanceFromStart + op.Width;

                            // Both edges are tested before the span, so near an edge the point
                            // jumps onto the edge instead of following the cursor.
                            if (Math.Abs(arcDistanceAlong - distStart) <= tolerance)
                            {
                                result.WorldPoint = arcMetrics.GetPointAtDistance(distStart, 0);
                                result.SnappedItem = op;
                                result.Type = SnapType.Opening;
                                return result;
                            }

                            if (Math.Abs(arcDistanceAlong - distEnd) <= tolerance)
                            {
                                result.WorldPoint = arcMetrics.GetPointAtDistance(distEnd, 0);
                                result.SnappedItem = op;
                                result.Type = SnapType.Opening;
                                return result;
                            }

                            if (arcDistanceAlong >= distStart && arcDistanceAlong <= distEnd)
                            {
                                result.WorldPoint = arcMetrics.GetPointAtDistance(arcDistanceAlong, 0);
                                result.SnappedItem = op;
                                result.Type = SnapType.Opening;
                                return result;
                            }
                        }
                    }
                    // Arc walls never reach the straight-segment math below, whether or not they
                    // matched.
                    continue;
                }

                // Wall segment vector
                double dxLine = ln.EndNode.X - ln.StartNode.X;
                double dyLine = ln.EndNode.Y - ln.StartNode.Y;
                double lineLenLine = Math.Sqrt(dxLine * dxLine + dyLine * dyLine);
                // Walls shorter than 0.1 units are skipped so the unit vector below does not
                // divide by zero.
                if (lineLenLine < 0.1) continue;

                double uxLine = dxLine / lineLenLine;
                double uyLine = dyLine / lineLenLine;
                // The normal is the unit direction turned a quarter turn, so projNormalMouse is a
                // signed distance whose sign convention has to match GetWallOffset's cz.
                double normxLine = uyLine;
                double normyLine = -uxLine; 

                // Wall surface mouse projection
                double relxMouse = rawWorldPos.X - ln.StartNode.X;
                double relyMouse = rawWorldPos.Y - ln.StartNode.Y;

                // wall projection along
                double projAlongMouse = relxMouse * uxLine + relyMouse * uyLine;
                // wall projection normal offset
                double projNormalMouse = relxMouse * normxLine + relyMouse * normyLine;

                // pixel threshold normal bounds
                if (Math.Abs(projNormalMouse - cz) <= ln.Thickness / 2.0 + tolerance * 2.0)
                {
                    // projAlongMouse is not clamped, so an opening can only match within tolerance
                    // before its start or after its end, or anywhere between them.
                    foreach (var op in ln.Openings)
                    {
                        double distStart = op.DistanceFromStart;
                        double distEnd = op.DistanceFromStart + op.Width;

                        if (Math.Abs(projAlongMouse - distStart) <= tolerance)
                        {
                            // The snapped point lies on the line between the nodes, not on the
                            // wall face, even though the band test allows the cursor to be offset
                            // from it.
                            result.WorldPoint = new Point(ln.StartNode.X + distStart * uxLine,
                                                          ln.StartNode.Y + distStart * uyLine);
                            result.SnappedItem = op;
                            result.Type = SnapType.Opening;
                            return result;
                        }
                        if (Math.Abs(projAlongMouse - distEnd) <= tolerance)
                        {
                            result.WorldPoint = new Point(ln.StartNode.X + distEnd * uxLine,
                                                          ln.StartNode.Y + distEnd * uyLine);
                            result.SnappedItem = op;
                            result.Type = SnapType.Opening;
                            return result;
                        }
                        // Inside the span the cursor keeps its position along the wall but loses
                        // its normal offset.
                        if (projAlongMouse >= distStart && projAlongMouse <= distEnd)
                        {
                            // Inside span
                            result.WorldPoint = new Point(ln.StartNode.X + projAlongMouse * uxLine,
                                                          ln.StartNode.Y + projAlongMouse * uyLine);
                            result.SnappedItem = op;
                            result.Type = SnapType.Opening;
                            return result;
                        }
                    }
                }
            }

            // ==========================================
            // 5. SNAP TO DIMENSION (Anchor points and dimension lines)
            // ==========================================
            if (project.Dimensions != null)
            {
                // Each dimension is tested against the line shifted by Offset along (-uy, ux),
                // which is the opposite turn from the wall normal above; the first dimension hit
                // returns.
                foreach (var dim in project.Dimensions)
                {
                    double dx = dim.EndX - dim.StartX;
                    double dy = dim.EndY - dim.StartY;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // Dimensions shorter than 0.1 units are skipped to avoid dividing by a
                    // near-zero length.
                    if (len < 0.1) continue;

                    double ux = dx / len;
                    double uy = dy / len;
                    double normx = -uy;
                    double normy = ux;

                    Point offsetStart = new Point(dim.StartX + normx * dim.Offset, dim.StartY + normy * dim.Offset);
                    
                    double relx = rawWorldPos.X - offsetStart.X;
                    double rely = rawWorldPos.Y - offsetStart.Y;
                    double projAlong = relx * ux + rely * uy;
                    double projNormal = Math.Abs(relx * normx + rely * normy);

                    // Dimension height detection + along overlap
                    if (projAlong >= -tolerance && projAlong <= len + tolerance && projNormal <= tolerance)
                    {
                        result.WorldPoint = new Point(offsetStart.X + projAlong * ux, offsetStart.Y + projAlong * uy);
                        result.SnappedItem = dim;
                        result.Type = SnapType.Dimension;
                        return result;
                    }
                }
            }

            // ==========================================
            // 6. SNAP TO LINE SEGMENT (Free position along lines)
            // ==========================================
            if (lines.Count > 0)
            {
                // The final pass keeps the closest hit across all lines, whether they are arcs or
                // straight segments.
                Point? bestPointOnLine = null;
                LineModel bestPointLine = null;
                double minDistLine = double.MaxValue;

                foreach (var ln in lines)
                {
                    if (ln.StartNode == null || ln.EndNode == null) continue;
                    if (ln.TryGetArcMetrics(out var metrics))
                    {
                        // For arcs, the hit test uses the distance from the unrounded projection.
                        // The returned point is then moved to the nearest grid step along the arc,
                        // clamped to [0, ArcLength], so it can lie farther than tolerance from the
                        // cursor.
                        if (!ArcGeometryHelper.TryProjectOntoArc(metrics, rawWorldPos, tolerance, out var distanceAlong, out _, out var arcProjected))
                            continue;

                        var arcDist = Distance(arcProjected, rawWorldPos);
                        if (arcDist <= tolerance && arcDist < minDistLine)
                        {
                            var arcDistanceSnap = Math.Clamp(Math.Round(distanceAlong / gridStep) * gridStep, 0, metrics.ArcLength);
                            minDistLine = arcDist;
                            bestPointOnLine = metrics.GetPointAtDistance(arcDistanceSnap, 0.0);
                            bestPointLine = ln;
                        }
                        continue;
                    }

                    // projection onto segment
                    var pStart = new Point(ln.StartNode.X, ln.StartNode.Y);
                    var pEnd = new Point(ln.EndNode.X, ln.EndNode.Y);

                    // segment projection
                    var proj = ProjectPointOnSegment(rawWorldPos, pStart, pEnd);
                    double distAlongSegment = Distance(proj, pStart);
                    // For straight lines the rounding happens before the distance test. On (0,0)
                    // to (300,0) with step 50, the cursor (130,3) projects to 130, which rounds to
                    // 150. The point (150,0) is about 20 away, so at zoom 1 (tolerance 12) there
                    // is no hit, and only cursors near grid points along the line snap.
                    double distAlongSegmentSnap = Math.Round(distAlongSegment / gridStep) * gridStep;
                    double segmentLength = Distance(pEnd, pStart);
                    // A zero-length segment keeps the projection at its start node.
                    if (segmentLength > 0)
                    {
                        distAlongSegmentSnap = Math.Max(0, Math.Min(segmentLength, distAlongSegmentSnap));
                        proj = new Point(pStart.X + (distAlongSegmentSnap / segmentLength) * (pEnd.X - pStart.X),
                                         pStart.Y + (distAlongSegmentSnap / segmentLength) * (pEnd.Y - pStart.Y));
                    }

                    double dist = Distance(proj, rawWorldPos);
                    if (dist <= tolerance && dist < minDistLine)
                    {
                        minDistLine = dist;
                        bestPointOnLine = proj;
                        bestPointLine = ln;
                    }
                }

                if (bestPointOnLine.HasValue && bestPointLine != null)
                {
                    result.WorldPoint = bestPointOnLine.Value;
                    result.SnappedItem = bestPointLine;
                    result.Type = SnapType.Line;
                    return result;
                }
            }

            // No snap kind hit, so the result is still the raw cursor with type None.
            return result;
        }

        // ==========================================
        // HELPERS
        // ==========================================

        /// <summary>Collect unique lines (by Id) from the project's lines and contours.</summary>
        private static List<LineModel> GetAllLines(ProjectDocument project)
        {
            // Project lines come first and then contour lines; a line whose Id is already seen is
            // dropped, keeping the first occurrence, and null entries are skipped.
            var list = new List<LineModel>();
            var seenIds = new HashSet<Guid>();

            if (project.Lines != null)
            {
                foreach (var ln in project.Lines)
                {
                    if (ln != null && seenIds.Add(ln.Id))
                        list.Add(ln);
                }
            }
            if (project.Contours != null)
            {
                foreach (var con in project.Contours)
                {
                    if (con?.Lines != null)
                    {
                        foreach (var ln in con.Lines)
                        {
                            if (ln != null && seenIds.Add(ln.Id))
                                list.Add(ln);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>Wall line normal axis offset direction from inward sign alignment.</summary>
        private static double GetWallOffset(LineModel ln)
        {
            // A CachedInwardSign of zero counts as positive. Exterior shifts by half the thickness
            // along the sign and Interior shifts the other way. Any other alignment gives 0, which
            // centres the band on the line.
            int sign = ln.CachedInwardSign >= 0 ? 1 : -1;
            return ln.Alignment switch
            {
                BlockAlignment.Exterior => sign * (ln.Thickness * 0.5),
                BlockAlignment.Interior => -sign * (ln.Thickness * 0.5),
                _ => 0.0
            };
        }

        /// <summary>Project point onto 2D segment.</summary>
        private static Point ProjectPointOnSegment(Point p, Point lineStart, Point lineEnd)
        {
            // t is the cursor's position along the segment as a fraction of its length, clamped to
            // [0,1] so the result stays between the ends; a zero-length segment returns its start.
            var lenSq = Math.Pow(lineEnd.X - lineStart.X, 2) + Math.Pow(lineEnd.Y - lineStart.Y, 2);
            if (lenSq == 0) return lineStart;
            var t = ((p.X - lineStart.X) * (lineEnd.X - lineStart.X) + (p.Y - lineStart.Y) * (lineEnd.Y - lineStart.Y)) / lenSq;
            t = Math.Max(0, Math.Min(1, t));
            return new Point(lineStart.X + t * (lineEnd.X - lineStart.X), lineStart.Y + t * (lineEnd.Y - lineStart.Y));
        }

        /// <summary>Angle spin precision tracking to 45 deg lines.</summary>
        private static Point? TryAngleSnap(Point mouse, Point anchor, double gridStep)
        {
            double dx = mouse.X - anchor.X;
            double dy = mouse.Y - anchor.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Within 5 world units of the anchor (not scaled by zoom) the angle is too unstable to
            // lock, so no snap is made.
            if (dist < 5) return null;

            double angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            // The angle is normalised to [0,360); values near 360 round to 360, which gives the
            // same direction as 0.
            if (angleDeg < 0) angleDeg += 360.0;

            double snappedAngle = Math.Round(angleDeg / 45.0) * 45.0;
            double diff = Math.Abs(angleDeg - snappedAngle);
            // The cursor only locks when within 4 degrees of a 45-degree step: 43° snaps to 45,
            // but 40° does not.
            if (diff <= 4.0) // locked to 45 degree steps
            {
                double rad = snappedAngle * Math.PI / 180.0;
                // The length is rounded to whole grid steps: 130 with step 50 becomes 150, and
                // anything under 25 becomes 0, which returns the anchor itself.
                double snappedDist = Math.Round(dist / gridStep) * gridStep;
                return new Point(anchor.X + snappedDist * Math.Cos(rad), anchor.Y + snappedDist * Math.Sin(rad));
            }

            return null;
        }

        /// <summary>Align to vertical or horizontal grid axes of adjacent points.</summary>
        private static Point? TryGridAndNodeAlignSnap(Point mouse, IEnumerable<NodeModel> nodes, double tolerance)
        {
            if (nodes == null) return null;

            // X and Y are matched independently, each to the node coordinate nearest the cursor
            // within tolerance. Because the comparison is less-than-or-equal, a later node at the
            // same distance replaces an earlier one.
            double threshX = tolerance;
            double threshY = tolerance;
            double snappedX = mouse.X;
            double snappedY = mouse.Y;
            bool alignX = false;
            bool alignY = false;

            foreach (var n in nodes)
            {
                double dx = Math.Abs(mouse.X - n.X);
                if (dx <= threshX)
                {
                    threshX = dx;
                    snappedX = n.X;
                    alignX = true;
                }

                double dy = Math.Abs(mouse.Y - n.Y);
                if (dy <= threshY)
                {
                    threshY = dy;
                    snappedY = n.Y;
                    alignY = true;
                }
            }

            // The result keeps the cursor's own value on any axis that found no aligned node.
            if (alignX || alignY)
            {
                return new Point(snappedX, snappedY);
            }

            return null;
        }

        /// <summary>
        /// Plain Euclidean distance in world units, used for every tolerance comparison above.
        /// </summary>
        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
