/*
 * Turns a set of wall lines into closed outline polygons and manages the 3D move and rotate
 * handles drawn around a selected block. BuildWallUnionContours merges nearby wall endpoints,
 * prunes dangling walls and walks directed wall halves into closed loops. Each loop whose signed
 * area passes a threshold goes to BuildPolygonForClosedLoop, which offsets every wall by its
 * thickness and alignment, joins neighbours through IntersectOffsetEdges and samples arcs in
 * between. QuickView3D builds handle meshes through CreateMoveHelpers or CreateRotateHelpers only
 * while none exist, and moves them with the block through UpdateHelperTransform. AddHelper
 * registers each handle in _helperModels, _constraintAxes and _helperHitDetails, and leaving the
 * mode clears all three together.
 */
using HelixToolkit.Wpf;
using DaltaZo.Controls;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.MasonryGeneration;
using DaltaZo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Returns the closed outline polygons, or an empty list when fewer than two walls survive
        /// pruning. The corner list filled by the local AddOriginalCorner is shared by index: every
        /// step's StartId and EndId point into it, and BuildPolygonForClosedLoop reads it back.
        /// </summary>
        private static List<List<Point>> BuildWallUnionContours(List<LineModel> wallLines, ProjectContourAnalysisResult result)
        {
            var polygons = new List<List<Point>>();

            var originalCorners = new List<Point>();
            // One entry per usable wall. It holds corner indices instead of nodes, so walls
            // meeting at points within 0.1 of each other share an id. It also holds the rays into
            // the wall at each end and the arc bulge area, which is 0 for straight walls.
            var validWalls = new List<(LineModel Wall, int StartNodeId, int EndNodeId, Vector RayAtStart, Vector RayAtEnd, double SignedAreaMm2)>();
            foreach (var wall in wallLines)
            {
                if (wall.StartNode is not NodeModel start || wall.EndNode is not NodeModel end) continue;

                int startId = AddOriginalCorner(start);
                int endId = AddOriginalCorner(end);
                // A wall whose two ends merge into one corner would be a zero-length self-loop in
                // the graph, so it is dropped.
                if (startId == endId) continue;

                Vector rayAtStart = ArcCornerResolver.GetRayFromNodeIntoWall(wall, start);
                Vector rayAtEnd = ArcCornerResolver.GetRayFromNodeIntoWall(wall, end);

                double signedAreaMm2 = wall.TryGetArcMetrics(out var metrics) ? metrics.SignedSegmentAreaMm2 : 0.0;
                validWalls.Add((wall, startId, endId, rayAtStart, rayAtEnd, signedAreaMm2));
            }

            // Repeatedly removes walls that have an end touching no other wall. Removing one can
            // leave its neighbour dangling, so passes continue until nothing changes; two walls
            // hanging off the frame in a row disappear over two passes.
            bool pruned = true;
            while (pruned && validWalls.Count >= 2)
            {
                pruned = false;
                var degree = new Dictionary<int, int>();
                foreach (var w in validWalls)
                {
                    degree[w.StartNodeId] = degree.GetValueOrDefault(w.StartNodeId) + 1;
                    degree[w.EndNodeId] = degree.GetValueOrDefault(w.EndNodeId) + 1;
                }

                int countBefore = validWalls.Count;
                // Degree counts the walls at each corner; a wall survives only if both of its
                // corners are shared with another wall.
                validWalls = validWalls.Where(w => degree.GetValueOrDefault(w.StartNodeId) > 1 && degree.GetValueOrDefault(w.EndNodeId) > 1).ToList();
                pruned = validWalls.Count < countBefore;
            }

            if (validWalls.Count < 2)
            {
                return polygons;
            }

            // Each wall becomes two directed steps: 2i walks start to end and 2i+1 walks end to
            // start, and each holds its twin's index in InIndex. The reverse step swaps the end
            // rays and negates the bulge area, because walking an arc the other way flips the side
            // it bulges to.
            var steps = new List<(int OutIndex, int InIndex, LineModel Wall, int StartId, int EndId, bool WalkStartToEnd, Vector RayAtStart, (Vector RayAtEnd, double SignedAreaMm2) EdgeInfo)>();
            for (int i = 0; i < validWalls.Count; i++)
            {
                var w = validWalls[i];
                steps.Add((2 * i, 2 * i + 1, w.Wall, w.StartNodeId, w.EndNodeId, true, w.RayAtStart, (w.RayAtEnd, w.SignedAreaMm2)));
                steps.Add((2 * i + 1, 2 * i, w.Wall, w.EndNodeId, w.StartNodeId, false, w.RayAtEnd, (w.RayAtStart, -w.SignedAreaMm2)));
            }

            var groupByStartNodeId = steps.GroupBy(s => s.StartId).ToDictionary(g => g.Key, g => g.ToList());
            var visited = new HashSet<int>();

            // Traces loops by following, from each unused step, the next outgoing step at every
            // corner until a step repeats. Steps are marked visited as they are walked, so each
            // directed step ends up in at most one traced chain.
            foreach (var startStep in steps)
            {
                if (visited.Contains(startStep.OutIndex)) continue;

                var chainIndices = new List<int>();
                var current = startStep;
                bool closed = true;

                while (!visited.Contains(current.OutIndex))
                {
                    visited.Add(current.OutIndex);
                    chainIndices.Add(current.OutIndex);

                    // Angle of the ray from the end corner back into the wall just walked; the
                    // next step is chosen relative to it.
                    double currentAngle = Math.Atan2(current.EdgeInfo.RayAtEnd.Y, current.EdgeInfo.RayAtEnd.X);

                    if (!groupByStartNodeId.TryGetValue(current.EndId, out var outOptions))
                    {
                        closed = false;
                        break;
                    }

                    // Excluding the twin of the current step keeps the walk from turning straight
                    // back along the same wall.
                    var availableOptions = outOptions.Where(o => o.InIndex != current.OutIndex).ToList();
                    if (availableOptions.Count == 0)
                    {
                        closed = false;
                        break;
                    }

                    // Takes the step whose start ray gives the smallest PositiveAngleDiff from the
                    // incoming ray, so the walk turns the same way at every corner.
                    current = availableOptions.OrderBy(o => PositiveAngleDiff(currentAngle, Math.Atan2(o.RayAtStart.Y, o.RayAtStart.X))).First();
                }

                // A chain counts only if it returns to its own first step. A walk that runs into a
                // step used by an earlier chain is discarded, and its steps stay marked visited.
                if (!closed || current.OutIndex != startStep.OutIndex)
                {
                    continue;
                }

                // Shoelace sum: each cross term is twice the signed triangle area with the origin,
                // so the arc bulge area is doubled to match. A 1000 by 1000 square walked the
                // negative way totals -2,000,000.
                double signedChainAreaMm2 = 0.0;
                foreach (int index in chainIndices)
                {
                    var chainWall = steps[index];
                    var pS = originalCorners[chainWall.StartId];
                    var pE = originalCorners[chainWall.EndId];
                    signedChainAreaMm2 += pS.X * pE.Y - pE.X * pS.Y;
                    signedChainAreaMm2 += 2.0 * chainWall.EdgeInfo.SignedAreaMm2;
                }

                // Keeps only chains whose doubled area is below -2000, meaning a signed area below
                // -1000 mm². This drops loops of the opposite orientation and near-degenerate
                // ones.
                if (signedChainAreaMm2 < -2000.0)
                {
                    // The chain is passed in reverse walk order. Each step is replaced by its twin,
                    // so consecutive steps share their nodes.
                    var polygon = BuildPolygonForClosedLoop(chainIndices.AsEnumerable().Reverse().Select(i => steps[steps[i].InIndex]).ToList(), originalCorners, result);
                    if (polygon.Count >= 3)
                    {
                        polygons.Add(polygon);
                    }
                }
            }

            return polygons;

            // Returns the index of an existing corner within 0.1 of the node (squared distance
            // under 0.01), otherwise appends the node. The linear scan makes each lookup cost grow
            // with the number of corners.
            int AddOriginalCorner(NodeModel node)
            {
                var point = new Point(node.X, node.Y);
                for (int cornerIndex = 0; cornerIndex < originalCorners.Count; cornerIndex++)
                {
                    if ((originalCorners[cornerIndex] - point).LengthSquared < 0.01)
                    {
                        return cornerIndex;
                    }
                }

                originalCorners.Add(point);
                return originalCorners.Count - 1;
            }
        }

        /// <summary>
        /// Builds the outline of one loop whose consecutive steps share corners. It first gives
        /// each step an offset edge, either a line or a circle. It then intersects each step with
        /// the previous one to place the corners, and finally emits each corner followed by sampled
        /// points along arc steps.
        /// </summary>
        private static List<Point> BuildPolygonForClosedLoop(
            List<(int OutIndex, int InIndex, LineModel Wall, int StartId, int EndId, bool WalkStartToEnd, Vector RayAtStart, (Vector RayAtEnd, double SignedAreaMm2) EdgeInfo)> steps,
            List<Point> originalCorners,
            ProjectContourAnalysisResult result)
        {
            int n = steps.Count;
            var stepInfos = new (bool IsArc, ArcCircleMetrics Metrics, int Sign, double Radius, Point EndPoint, Vector EndTangent, Point CornerA, Point CornerB)[n];

            for (int i = 0; i < n; i++)
            {
                var step = steps[i];
                var wall = step.Wall;
                int inwardSign = result.GetWallInwardSign(wall.Id);
                // The offset is at least 25 even for thin walls; a wall 300 thick gives 150.
                double halfPerim = Math.Max(25.0, wall.Thickness * 0.5);
                // Alignment shifts the reference line by half the thickness toward or away from
                // the inward side reported by the contour analysis; any other alignment leaves it
                // on the wall line.
                double signedOffsetSegment = wall.Alignment switch
                {
                    BlockAlignment.Exterior => inwardSign * halfPerim,
                    BlockAlignment.Interior => -inwardSign * halfPerim,
                    _ => 0.0
                };

                if (wall.TryGetArcMetrics(out var metrics))
                {
                    double rBase = metrics.GetOffsetRadius(signedOffsetSegment);
                    // SagittaSign is relative to the wall's own direction, so it is flipped when
                    // the step walks end to start.
                    int sign = step.WalkStartToEnd ? metrics.SagittaSign : -metrics.SagittaSign;
                    // Offset radius plus half the thickness on the bulge side, floored at 10 so a
                    // tight arc never gets a zero or negative radius.
                    double ro = Math.Max(10.0, rBase + (sign * halfPerim));

                    // Start and end angles are swapped for reverse steps so that CornerA always
                    // lies at the step's start.
                    double a1 = step.WalkStartToEnd ? metrics.StartAngleRad : metrics.EndAngleRad;
                    double a2 = step.WalkStartToEnd ? metrics.EndAngleRad : metrics.StartAngleRad;

                    var center = metrics.Center;
                    var cornerA = new Point(center.X + ro * Math.Cos(a1), center.Y + ro * Math.Sin(a1));
                    var cornerB = new Point(center.X + ro * Math.Cos(a2), center.Y + ro * Math.Sin(a2));

                    stepInfos[i] = (true, metrics, sign, ro, default, default, cornerA, cornerB);
                }
                else
                {
                    var pFrom = originalCorners[step.StartId];
                    var pTo = originalCorners[step.EndId];

                    var dir = pTo - pFrom;
                    // Skips normalising a zero-length direction. Such a step keeps a zero tangent,
                    // which makes a line-line intersection fall back.
                    if (dir.LengthSquared > 0.000001) dir.Normalize();

                    // dir flips for a reverse step and this normal flips with it, so inwardNormal
                    // points to the same side of the wall whichever way the wall is walked.
                    var inwardNormal = step.WalkStartToEnd ?
                        new Vector(dir.Y, -dir.X) :
                        new Vector(-dir.Y, dir.X);

                    // perpNormal turns with the walking direction and always points to its right,
                    // so the half-thickness offset lands on the same side of travel for every step
                    // of the loop.
                    var perpNormal = new Vector(dir.Y, -dir.X);
                    var totalOffset = (inwardNormal * signedOffsetSegment) + (perpNormal * halfPerim);

                    // Straight steps store their offset start as both EndPoint and CornerA and
                    // their unit direction as EndTangent; IntersectOffsetEdges uses these as the
                    // line's point and direction.
                    stepInfos[i] = (false, default, 1, 0.0, pFrom + totalOffset, dir, pFrom + totalOffset, pTo + totalOffset);
                }
            }

            var cornersOut = new Point[n];
            for (int i = 0; i < n; i++)
            {
                var prev = stepInfos[(i - 1 + n) % n];
                var curr = stepInfos[i];

                // Rejects intersections farther from the original corner than four times the
                // thicker wall; walls 240 and 300 thick allow 1200.
                double maxRadius = Math.Max(steps[(i - 1 + n) % n].Wall.Thickness, steps[i].Wall.Thickness) * 4.0;
                // Corner i joins the previous step's edge to step i at their shared corner,
                // falling back to step i's own offset start.
                cornersOut[i] = IntersectOffsetEdges(prev, curr, originalCorners[steps[i].StartId], maxRadius, curr.CornerA);
            }

            var polygon = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                var current = stepInfos[i];
                var cornerStart = cornersOut[i];
                var cornerEnd = cornersOut[(i + 1) % n];

                polygon.Add(cornerStart);

                if (current.IsArc)
                {
                    double startAngle = Math.Atan2(cornerStart.Y - current.Metrics.Center.Y, cornerStart.X - current.Metrics.Center.X);
                    double endAngle = Math.Atan2(cornerEnd.Y - current.Metrics.Center.Y, cornerEnd.X - current.Metrics.Center.X);
                    // Normalises the sweep into [0, 2π) for a positive Sign, or into (-2π, 0]
                    // otherwise. C# % keeps the sign of the dividend, which is why 2π is added
                    // before the second %.
                    double sweep = current.Sign > 0
                        ? ((endAngle - startAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI)
                        : -(((startAngle - endAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI));

                    // A sweep above 96% of a full turn (about 345.6°) is replaced by the arc's own
                    // sweep with the step's sign, so nearly coincident corners do not yield an
                    // almost full circle.
                    if (Math.Abs(sweep) > 2 * Math.PI * 0.96)
                    {
                        sweep = current.Sign * Math.Abs(current.Metrics.SweepAngleRad);
                    }

                    // One segment per 4.5 degrees, at least four, so a 90 degree sweep gives 20
                    // segments. Only interior points are added, because the end point is the next
                    // corner, added on the next iteration.
                    int steps2 = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 40.0)));
                    for (int stepIndex = 1; stepIndex < steps2; stepIndex++)
                    {
                        double angle = startAngle + sweep * (stepIndex / (double)steps2);
                        polygon.Add(new Point(
                            current.Metrics.Center.X + current.Radius * Math.Cos(angle),
                            current.Metrics.Center.Y + current.Radius * Math.Sin(angle)));
                    }
                }
            }

            return polygon;
        }

        /// <summary>
        /// Intersects the offset edges of two consecutive steps near their shared original corner
        /// cut. arc is the earlier step and cat the later one, each treated as a line through
        /// CornerA along EndTangent or as a circle of Radius around the arc centre. Returns
        /// fallback when the lines are parallel or a hit lies more than maxRadius from cut.
        /// </summary>
        private static Point IntersectOffsetEdges(
            (bool IsArc, ArcCircleMetrics Metrics, int Sign, double Radius, Point EndPoint, Vector EndTangent, Point CornerA, Point CornerB) arc,
            (bool IsArc, ArcCircleMetrics Metrics, int Sign, double Radius, Point EndPoint, Vector EndTangent, Point CornerA, Point CornerB) cat,
            Point cut,
            double maxRadius,
            Point fallback)
        {
            if (!arc.IsArc && !cat.IsArc)
            {
                // 2D cross product of the two directions; a value near zero means parallel lines
                // with no usable intersection.
                double den = (arc.EndTangent.X * cat.EndTangent.Y) - (arc.EndTangent.Y * cat.EndTangent.X);
                if (Math.Abs(den) < 0.00001) return fallback;

                double dx = cat.CornerA.X - arc.CornerA.X;
                double dy = cat.CornerA.Y - arc.CornerA.Y;
                // Solves arc.CornerA + u·t1 = cat.CornerA + v·t2 for u by crossing both sides with
                // t2.
                double u = (dx * cat.EndTangent.Y - dy * cat.EndTangent.X) / den;

                var result = arc.CornerA + (arc.EndTangent * u);
                return (result - cut).Length <= maxRadius ? result : fallback;
            }

            // Mixed and arc-arc cases go to the helper with the same cut point and distance limit,
            // and use fallback when it reports no hit.
            if (!arc.IsArc && cat.IsArc)
            {
                return ArcGeometryHelper.TryIntersectLineAndCircle(arc.CornerA, arc.EndTangent.X, arc.EndTangent.Y, cat.Metrics.Center, cat.Radius, cut, maxRadius, out var i2) ? i2 : fallback;
            }

            if (arc.IsArc && !cat.IsArc)
            {
                return ArcGeometryHelper.TryIntersectLineAndCircle(cat.CornerA, cat.EndTangent.X, cat.EndTangent.Y, arc.Metrics.Center, arc.Radius, cut, maxRadius, out var i3) ? i3 : fallback;
            }

            return ArcGeometryHelper.TryIntersectCircles(arc.Metrics.Center, arc.Radius, cat.Metrics.Center, cat.Radius, cut, maxRadius, out var i4) ? i4 : fallback;
        }

        /// <summary>
        /// Shows handles for a selected block while move or rotate mode is on and
        /// _isRalmebexVisible is false. In every other case it removes all handles and resets the
        /// hover state.
        /// </summary>
        private void QuickView3D()
        {
            var mainViewModel = base.DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                if (mainViewModel.IsMove3DActive || mainViewModel.IsRotate3DActive)
                {
                    var selectedBlock = mainViewModel.SelectedItem as BlockModel;
                    if (selectedBlock != null && !_isRalmebexVisible)
                    {
                        // Builds handles only when none exist, so later calls reuse the meshes and
                        // refresh only their transform.
                        if (_helperModels.Children.Count == 0)
                        {
                            var bbox = GetBlockLocalBounds(selectedBlock);
                            if (mainViewModel.IsMove3DActive)
                            {
                                CreateMoveHelpers(selectedBlock, bbox);
                            }
                            else if (mainViewModel.IsRotate3DActive)
                            {
                                CreateRotateHelpers(selectedBlock, bbox);
                            }
                        }
                        UpdateHelperTransform(selectedBlock);
                        return;
                    }
                }
            }
            // Visuals and both maps keyed by them are cleared together, so no lookup entry
            // outlives its handle.
            _helperModels.Children.Clear();
            _constraintAxes.Clear();
            _helperHitDetails.Clear();
            _hoveredVisual = null;
        }

        /// <summary>
        /// Handles are built in the block's local bounds. They are rotated about Z by RotationZ
        /// degrees first and moved to the block position second; the reverse order would swing them
        /// around the world origin.
        /// </summary>
        private void UpdateHelperTransform(BlockModel block)
        {
            Transform3DGroup transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0.0, 0.0, 1.0), block.RotationZ)));
            transform.Children.Add(new TranslateTransform3D(block.Position.X, block.Position.Y, block.Position.Z));
            _helperModels.Transform = transform;
        }

        private void CreateMoveHelpers(BlockModel block, Rect3D bbox)
        {
            // When the block has no width, the smaller horizontal side of the bounds is used
            // instead.
            double blockWidth = ((block.Width > 0.0) ? block.Width : Math.Min(bbox.SizeX, bbox.SizeY));
            double centerX = bbox.X + bbox.SizeX * 0.5;
            double centerY = bbox.Y + bbox.SizeY * 0.5;
            double z = bbox.Z + bbox.SizeZ * 0.5;
            // Sizes scale with the block within bounds; a block 300 wide gives arrows 100 wide,
            // 6.6 thick and 255 long.
            double arrowWidth = Math.Max(45.0, blockWidth / 3.0);
            double arrowThickness = Math.Clamp(blockWidth * 0.022, 6.0, 9.0);
            double arrowLength = Math.Clamp(blockWidth * 0.85, 220.0, 320.0);
            // Y counts as the long axis only when it exceeds X by more than 5%. The Z arrows take
            // this vector and its negation as their second mesh vector.
            Vector3D direction = ((bbox.SizeY > bbox.SizeX * 1.05) ? new Vector3D(0.0, 1.0, 0.0) : new Vector3D(1.0, 0.0, 0.0));
            Color xBaseColor = Color.FromArgb(115, byte.MaxValue, 82, 82);
            Color xHoverColor = Color.FromArgb(185, byte.MaxValue, 138, 128);
            // Each arrow sits 18 beyond its face at mid height and is paired with the unit axis it
            // drags along; base colours are more transparent than hover colours.
            AddHelper(_CreateRulerArrowMesh(new Point3D(bbox.X + bbox.SizeX + 18.0, centerY, z), new Vector3D(1.0, 0.0, 0.0), new Vector3D(0.0, 1.0, 0.0), arrowLength, arrowWidth, arrowThickness), new Vector3D(1.0, 0.0, 0.0), xBaseColor, xHoverColor, UiStrings.HelperMoveXPos);
            AddHelper(_CreateRulerArrowMesh(new Point3D(bbox.X - 18.0, centerY, z), new Vector3D(-1.0, 0.0, 0.0), new Vector3D(0.0, -1.0, 0.0), arrowLength, arrowWidth, arrowThickness), new Vector3D(-1.0, 0.0, 0.0), xBaseColor, xHoverColor, UiStrings.HelperMoveXNeg);
            Color yBaseColor = Color.FromArgb(115, 0, 220, 115);
            Color yHoverColor = Color.FromArgb(185, 105, 245, 160);
            AddHelper(_CreateRulerArrowMesh(new Point3D(centerX, bbox.Y + bbox.SizeY + 18.0, z), new Vector3D(0.0, 1.0, 0.0), new Vector3D(-1.0, 0.0, 0.0), arrowLength, arrowWidth, arrowThickness), new Vector3D(0.0, 1.0, 0.0), yBaseColor, yHoverColor, UiStrings.HelperMoveYPos);
            AddHelper(_CreateRulerArrowMesh(new Point3D(centerX, bbox.Y - 18.0, z), new Vector3D(0.0, -1.0, 0.0), new Vector3D(1.0, 0.0, 0.0), arrowLength, arrowWidth, arrowThickness), new Vector3D(0.0, -1.0, 0.0), yBaseColor, yHoverColor, UiStrings.HelperMoveYNeg);
            Color zBaseColor = Color.FromArgb(115, 0, 176, byte.MaxValue);
            Color zHoverColor = Color.FromArgb(185, 80, 205, byte.MaxValue);
            AddHelper(_CreateRulerArrowMesh(new Point3D(centerX, centerY, bbox.Z + bbox.SizeZ + 18.0), new Vector3D(0.0, 0.0, 1.0), direction, arrowLength * 0.9, arrowWidth, arrowThickness), new Vector3D(0.0, 0.0, 1.0), zBaseColor, zHoverColor, UiStrings.HelperMoveZPos);
            AddHelper(_CreateRulerArrowMesh(new Point3D(centerX, centerY, bbox.Z - 18.0), new Vector3D(0.0, 0.0, -1.0), -direction, arrowLength * 0.9, arrowWidth, arrowThickness), new Vector3D(0.0, 0.0, -1.0), zBaseColor, zHoverColor, UiStrings.HelperMoveZNeg);
        }

        private void CreateRotateHelpers(BlockModel block, Rect3D bbox)
        {
            double blockWidth = ((block.Width > 0.0) ? block.Width : Math.Min(bbox.SizeX, bbox.SizeY));
            double centerX = bbox.X + bbox.SizeX * 0.5;
            double centerY = bbox.Y + bbox.SizeY * 0.5;
            double topZ = bbox.Z + bbox.SizeZ;
            double ringWidth = Math.Max(45.0, blockWidth / 3.0);
            double ringThickness = Math.Clamp(blockWidth * 0.022, 6.0, 9.0);
            // For a block 300 wide, the ring is 100 wide with radius max(165, 165) × 1.5 = 247.5.
            double ringRadius = Math.Max(ringWidth * 1.65, blockWidth * 0.55) * 1.5;
            bool isLongerAlongY = bbox.SizeY > bbox.SizeX * 1.05;
            Vector3D longAxis = (isLongerAlongY ? new Vector3D(0.0, 1.0, 0.0) : new Vector3D(1.0, 0.0, 0.0));
            Vector3D normal = (isLongerAlongY ? new Vector3D(-1.0, 0.0, 0.0) : new Vector3D(0.0, 1.0, 0.0));
            Point3D center = new Point3D(centerX, centerY, topZ + 22.0);
            MeshGeometry3D zRingMesh = new MeshGeometry3D();
            // Draws the Z ring as two arcs of 36 segments each, leaving 2.4 degree gaps at 0 and
            // 180 degrees, 22 above the block top.
            _AppendRingArc(zRingMesh, center, longAxis, normal, ringRadius, ringWidth, ringThickness, 1.2, 178.8, 36);
            _AppendRingArc(zRingMesh, center, longAxis, normal, ringRadius, ringWidth, ringThickness, 181.2, 358.8, 36);
            Color zBaseColor = Color.FromArgb(115, 0, 176, byte.MaxValue);
            Color zHoverColor = Color.FromArgb(180, 64, 196, byte.MaxValue);
            AddHelper(zRingMesh, new Vector3D(0.0, 0.0, 1.0), zBaseColor, zHoverColor, UiStrings.HelperRotateZ);
            // The X-rotation half ring appears only for RALMEBEX blocks of shape S4. It sits 6 mm
            // higher and at 85% of the radius, so it stays separate from the Z ring.
            if ((block.IsRalmebex || block.BlockSystem == WallBlockSystem.Ralmebex) && block.Shape == BlockShape.S4)
            {
                Point3D xRingCenter = new Point3D(centerX, centerY, topZ + 28.0);
                double outerRadius = ringRadius * 0.85;
                MeshGeometry3D xRingMesh = new MeshGeometry3D();
                // A half ring from 5 to 175 degrees in the plane of the horizontal normal and the
                // vertical axis, narrower than the Z ring.
                _AppendRingArc(xRingMesh, xRingCenter, normal, new Vector3D(0.0, 0.0, 1.0), outerRadius, ringWidth * 0.88, ringThickness, 5.0, 175.0, 32);
                Color xBaseColor = Color.FromArgb(115, 0, 220, 115);
                Color xHoverColor = Color.FromArgb(180, 80, 240, 155);
                AddHelper(xRingMesh, new Vector3D(1.0, 0.0, 0.0), xBaseColor, xHoverColor, UiStrings.HelperRotateX);
            }
        }

        /// <summary>
        /// Wraps a handle mesh in a visual and adds it to _helperModels. Keyed by that visual, it
        /// records the axis a drag is constrained to, plus the model, colours and label used for
        /// hover feedback.
        /// </summary>
        private void AddHelper(MeshGeometry3D mesh, Vector3D constraintAxis, Color baseColor, Color hoverColor, string text)
        {
            MaterialGroup material = CreateInteractionHoverMaterial(baseColor);
            // A null BackMaterial leaves the mesh's back faces undrawn.
            GeometryModel3D model = new GeometryModel3D
            {
                Geometry = mesh,
                Material = material,
                BackMaterial = null!
            };
            ModelVisual3D visual = new ModelVisual3D
            {
                Content = model
            };
            _helperModels.Children.Add(visual);
            _constraintAxes[visual] = constraintAxis;
            _helperHitDetails[visual] = (model, baseColor, hoverColor, text);
        }
    }
}
