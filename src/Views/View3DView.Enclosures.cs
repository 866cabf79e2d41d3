/*
 * Finds closed regions bounded by plan lines for fill and railing use, and handles interactive
 * placement of new wall or corner blocks in the 3D view. FindFillEnclosures turns the lines into a
 * graph, walks its faces and keeps large faces that have at least one wall. For each kept face it
 * records whether it counts as roofed and a point inside it. For blocks, UpdateNewBlockPreview
 * snaps a phantom model under the mouse and stores the snapped position. TryPlaceNewBlock reads
 * that stored position and rotation, so the preview must have run before a click places a block.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using DaltaZo.ViewModels;
using DaltaZo.Models;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DaltaZo.Services;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.MasonryGeneration;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl
    {
        /// <summary>
        /// Returns an empty list when there is no project, fewer than two lines, or no line with
        /// both nodes. Otherwise it returns one RailingEnclosure per face that survives the area,
        /// wall and polygon checks.
        /// </summary>
        private static List<RailingEnclosure> FindFillEnclosures(ProjectDocument project, List<LineModel> lines, ProjectContourAnalysisResult contourAnalysis)
        {
            var result = new List<RailingEnclosure>();

            if (project == null || lines.Count < 2 || !lines.Any(line => line.StartNode != null && line.EndNode != null))
            {
                return result;
            }

            var points = new List<Point>();

            // Merges endpoints that lie within 1e-6 on both axes into one node index, so lines
            // that meet share a graph node. The search is linear over all nodes so far.
            int AddNode(double x, double y)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (Math.Abs(points[i].X - x) < 1e-6 && Math.Abs(points[i].Y - y) < 1e-6)
                    {
                        return i;
                    }
                }

                points.Add(new Point(x, y));
                return points.Count - 1;
            }

            // Each segment keeps the ray from ArcCornerResolver at both ends. The face walk sorts
            // candidate edges by these rays, so an arc is ordered by how it leaves the node rather
            // than by its chord. Area is the arc's signed segment area, or zero for a straight
            // line.
            var segments = new List<(LineModel Line, int From, int To, Vector StartRay, Vector EndRay, double Area)>();
            foreach (var line in lines)
            {
                if (line.StartNode == null || line.EndNode == null) continue;
                int fromIndex = AddNode(line.StartNode.X, line.StartNode.Y);
                int toIndex = AddNode(line.EndNode.X, line.EndNode.Y);
                // A line whose ends merge into one node would form a self-loop, so it is left out
                // of the graph.
                if (fromIndex == toIndex) continue;

                Vector startRay = ArcCornerResolver.GetRayFromNodeIntoWall(line, line.StartNode);
                Vector endRay = ArcCornerResolver.GetRayFromNodeIntoWall(line, line.EndNode);
                double segmentArea = line.TryGetArcMetrics(out var arcMetrics)
                    ? arcMetrics.SignedSegmentAreaMm2
                    : 0.0;

                segments.Add((line, fromIndex, toIndex, startRay, endRay, segmentArea));
            }

            // Repeatedly drops segments with an endpoint of degree below 2, because a dangling end
            // cannot bound a face. Removing one stub can leave its neighbour dangling. The loop
            // therefore runs until a pass removes nothing.
            bool removedAny = true;
            while (removedAny && segments.Count >= 2)
            {
                removedAny = false;
                var degree = new Dictionary<int, int>();
                foreach (var segment in segments)
                {
                    degree[segment.From] = degree.GetValueOrDefault(segment.From) + 1;
                    degree[segment.To] = degree.GetValueOrDefault(segment.To) + 1;
                }

                int countBefore = segments.Count;
                segments = segments.Where(segment => degree[segment.From] >= 2 && degree[segment.To] >= 2).ToList();
                removedAny = segments.Count < countBefore;
            }

            if (segments.Count < 2)
            {
                return result;
            }

            // Each segment becomes two opposite half-edges with ids 2i and 2i+1, each the other's
            // twin. Because they are appended in id order, halfEdges[id] is the edge with that id,
            // which the area loop relies on. The reversed copy swaps the rays and negates the arc
            // area.
            var halfEdges = new List<(int Id, int Twin, LineModel Line, int From, int To, bool Forward, Vector OutRay, Vector InRay, double Area)>();

            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                halfEdges.Add((2 * i, 2 * i + 1, segment.Line, segment.From, segment.To, true, segment.StartRay, segment.EndRay, segment.Area));
                halfEdges.Add((2 * i + 1, 2 * i, segment.Line, segment.To, segment.From, false, segment.EndRay, segment.StartRay, -segment.Area));
            }

            var outgoingByNode = halfEdges.GroupBy(edge => edge.From).ToDictionary(group => group.Key, group => group.ToList());
            var visited = new HashSet<int>();

            // Each half-edge is walked at most once, so each face cycle is found once, from its
            // first unvisited edge.
            foreach (var start in halfEdges)
            {
                if (visited.Contains(start.Id)) continue;

                var cycle = new List<int>();
                var current = start;
                bool closed = true;

                // The walk stops on reaching any visited edge. It counts as a cycle only if that
                // edge is the one it started from.
                while (!visited.Contains(current.Id))
                {
                    visited.Add(current.Id);
                    cycle.Add(current.Id);

                    double arrivalAngle = Math.Atan2(current.InRay.Y, current.InRay.X);

                    if (!outgoingByNode.TryGetValue(current.To, out var outgoing))
                    {
                        closed = false;
                        break;
                    }

                    // Excluding the twin stops the walk from turning straight back along the same
                    // line.
                    var candidates = outgoing.Where(edge => edge.Id != current.Twin).ToList();
                    if (candidates.Count == 0)
                    {
                        closed = false;
                        break;
                    }

                    // Picks the outgoing edge reached first when turning counterclockwise from the
                    // arrival ray, with angles wrapped into [0, 2π). For example, with arrival at
                    // π/2, an edge at 0 scores 3π/2 and an edge at π scores π/2, so the edge at π
                    // wins.
                    current = candidates.OrderBy(edge => (Math.Atan2(edge.OutRay.Y, edge.OutRay.X) - arrivalAngle + 2.0 * Math.PI) % (2.0 * Math.PI)).First();
                }

                // Walks that dead-end, or run into an edge from an earlier cycle, give no face.
                if (!closed || current.Id != start.Id)
                {
                    continue;
                }

                // Sums the shoelace cross products, which total twice the polygon area, and adds
                // twice each arc's signed segment area so curved sides count. Reversed half-edges
                // carry the negated arc area, so the sign follows the walking direction.
                double doubledArea = 0.0;
                foreach (int edgeId in cycle)
                {
                    var edge = halfEdges[edgeId];
                    var fromPoint = points[edge.From];
                    var toPoint = points[edge.To];
                    doubledArea += fromPoint.X * toPoint.Y - toPoint.X * fromPoint.Y + 2.0 * edge.Area;
                }

                // Cycles with negative orientation and small faces are both dropped here. A 500 ×
                // 500 square gives exactly 500000 and is skipped.
                if (doubledArea <= 500000.0)
                {
                    continue;
                }

                var cycleEdges = cycle.Select(edgeId => halfEdges[edgeId]).ToList();

                // Only faces with at least one wall line become enclosures, and only those walls
                // go into RailingLineIds.
                var wallEdges = cycleEdges.Where(edge => edge.Line.LineType == LineType.Wall).ToList();
                if (wallEdges.Count == 0)
                {
                    continue;
                }

                List<Point> outerPolygon;
                bool coveredByRoof;
                double baseElevation;
                Point samplePoint;

                outerPolygon = BuildEnclosurePolygon(cycleEdges, points, contourAnalysis);

                // A polygon with fewer than three points has no area to fill.
                if (outerPolygon.Count < 3)
                {
                    continue;
                }

                coveredByRoof = IsEnclosureCoveredByRoofLike(cycleEdges.Select(edge => edge.Line).ToList());

                // The enclosure sits at the lowest base elevation among its walls.
                baseElevation = wallEdges.Min(edge => edge.Line.BaseElevationZ);
                samplePoint = TryGetRepresentativeInteriorPoint(outerPolygon);

                result.Add(new RailingEnclosure
                {
                    RailingLineIds = wallEdges.Select(edge => edge.Line.Id).ToHashSet(),
                    OuterPolygon = outerPolygon,
                    InnerSamplePoint = samplePoint,
                    BaseElevationZ = baseElevation,
                    IsCoveredByRoofAndUpperSlab = coveredByRoof
                });
            }

            return result;
        }

        /// <summary>
        /// Classifies a face's boundary lines as roofed or not. Any roof line means yes, and any
        /// slab line means no. With neither, it compares how many distinct shapes the construction
        /// lines and the other lines form. A face made only of construction lines counts as
        /// covered.
        /// </summary>
        private static bool IsEnclosureCoveredByRoofLike(List<LineModel> lines)
        {
            var structuralLines = lines.Where(line => line.LineType != LineType.Construction).ToList();
            if (structuralLines.Count == 0)
            {
                return true;
            }

            if (structuralLines.Any(line => line.LineType == LineType.Roof))
            {
                return true;
            }

            if (structuralLines.Any(line => line.LineType == LineType.Slab))
            {
                return false;
            }

            // Without construction lines there is nothing to weigh against the other lines, so the
            // face is not covered.
            var constructionLines = lines.Where(line => line.LineType == LineType.Construction).ToList();
            if (constructionLines.Count == 0)
            {
                return false;
            }

            int constructionTypologies = CountCurveTypologies(constructionLines);
            int structuralTypologies = CountCurveTypologies(structuralLines);

            if (constructionTypologies >= 3)
            {
                return true;
            }

            // Exactly two construction shapes against a single shape among the other lines counts
            // as covered.
            if (constructionTypologies == 2 && structuralTypologies == 1)
            {
                return true;
            }

            if (constructionTypologies <= 1)
            {
                return false;
            }

            // Remaining case: two construction shapes, while the other lines have zero or at least
            // two. Construction length must exceed the other length by more than 15%. Against 2000
            // of other lines, 2300 is not enough but 2400 is.
            double constructionLength = constructionLines.Sum(line => line.Length);
            double structuralLength = structuralLines.Sum(line => line.Length);
            return constructionLength > structuralLength * 1.15;
        }

        /// <summary>
        /// Counts shape kinds in a set of lines. Each arc adds 2 or 1 by its absolute sweep, and
        /// arcs are never merged with each other. Straight lines add 1 per new direction. Lines
        /// without both nodes, or shorter than 1 unit, add nothing.
        /// </summary>
        private static int CountCurveTypologies(List<LineModel> lines)
        {
            int count = 0;
            var directions = new List<Vector>();

            foreach (var line in lines)
            {
                if (line.TryGetArcMetrics(out var arcMetrics))
                {
                    count += Math.Abs(arcMetrics.SweepAngleRad) >= 2.0420352248333655 ? 2 : 1;
                    continue;
                }

                if (line.StartNode == null || line.EndNode == null)
                {
                    continue;
                }

                var direction = new Vector(line.EndNode.X - line.StartNode.X, line.EndNode.Y - line.StartNode.Y);
                if (direction.LengthSquared < 1.0)
                {
                    continue;
                }

                direction.Normalize();
                // Directions whose unit vectors have an absolute dot product above 0.99 count as
                // one. Opposite directions also match, so a rectangle's four sides give 2.
                bool isKnownDirection = directions.Any(known => Math.Abs(Vector.Multiply(known, direction)) > 0.99);
                if (!isKnownDirection)
                {
                    directions.Add(direction);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the area centroid when it falls inside the polygon, which is the usual case for
        /// convex shapes. An empty or null polygon gives default, the origin.
        /// </summary>
        private static Point TryGetRepresentativeInteriorPoint(IReadOnlyList<Point> polygon)
        {
            if (polygon == null || polygon.Count == 0)
            {
                return default;
            }

            double doubledArea = 0.0;
            double sumX = 0.0;
            double sumY = 0.0;

            for (int i = 0; i < polygon.Count; i++)
            {
                Point current = polygon[i];
                Point next = polygon[(i + 1) % polygon.Count];
                double cross = current.X * next.Y - next.X * current.Y;
                doubledArea += cross;
                sumX += (current.X + next.X) * cross;
                sumY += (current.Y + next.Y) * cross;
            }

            // The centroid formula divides by the doubled area. When its magnitude is 1 or less,
            // the plain average of the vertices is used instead.
            Point centroid = Math.Abs(doubledArea) > 1.0
                ? new Point(sumX / (3.0 * doubledArea), sumY / (3.0 * doubledArea))
                : new Point(
                    polygon.Average(point => point.X),
                    polygon.Average(point => point.Y));

            // The cast-free call with a point list picks the list overload, not the FootprintGrid
            // one below.
            if (IsPointInsidePolygon(centroid, polygon))
            {
                return centroid;
            }

            // For shapes such as an L, where the centroid can fall outside, the middle triangle of
            // a triangulation supplies its own centroid. That point lies inside the triangle. When
            // triangulation yields nothing, the outside centroid is returned anyway.
            var (trianglePoints, triangles) = TriangulatePolygon(polygon);
            if (triangles.Count > 0)
            {
                var triangle = triangles[triangles.Count / 2];
                int first = triangle.Item1;
                int second = triangle.Item2;
                int third = triangle.Item3;

                return new Point(
                    (trianglePoints[first].X + trianglePoints[second].X + trianglePoints[third].X) / 3.0,
                    (trianglePoints[first].Y + trianglePoints[second].Y + trianglePoints[third].Y) / 3.0);
            }

            return centroid;
        }

        /// <summary>
        /// Tests the smooth outer polygons first, then the merged rectangles. Any single match
        /// returns true, and a null region returns false.
        /// </summary>
        private static bool IsPointInsidePolygon(Point point, FootprintGrid region)
        {
            if (region == null)
            {
                return false;
            }

            if (region.SmoothOuterPolygons.Count > 0)
            {
                foreach (var smoothPolygon in region.SmoothOuterPolygons)
                {
                    if (IsPointInsidePolygon(point, (IReadOnlyList<Point>)smoothPolygon))
                    {
                        return true;
                    }
                }
            }

            foreach (var rect in region.MergedRects)
            {
                // Each rectangle is widened by 25 on every side. A point at x = 1020 therefore
                // counts as inside a rectangle spanning 0 to 1000.
                if (point.X >= rect.Left - 25 && point.X <= rect.Right + 25 &&
                    point.Y >= rect.Top - 25 && point.Y <= rect.Bottom + 25)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when no block-insert tool is active or no phantom exists, so the caller
        /// can handle the click some other way. Otherwise it returns true, whether a block was
        /// placed or a collision stopped it. It uses the position and rotation last snapped by
        /// UpdateNewBlockPreview.
        /// </summary>
        private bool TryPlaceNewBlock(MainViewModel viewModel)
        {
            if (!viewModel.IsNewBlockWallActive && !viewModel.IsNewBlockCornerActive || _phantomBlockModel == null)
            {
                return false;
            }

            BlockCatalogItem catalogItem = GetBlockRenderParameters(viewModel, out string markPrefix, out BlockRole role, out BlockShapeType shape, out _, out bool isReinforced, out bool isRalmebex);
            // A catalog height of zero or less falls back to the course height of the block
            // system.
            double height = catalogItem != null && catalogItem.Height > 0
                ? catalogItem.Height
                : isRalmebex ? ProjectConstants.RalmebexCourseHeight : ProjectConstants.CourseHeight;
            double length = GetInsertBlockLength(viewModel, catalogItem);

            // The check uses the same length and height rules as the preview, so a green preview
            // matches a placement that passes.
            if (HasBlockCollision(_snappedBlockPosition, _snappedBlockRotation, length, viewModel.InsertBlockWidth, height, null, viewModel.InsertIsCorner))
            {
                MessageBox.Show("", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }

            // The undo snapshot is taken after the collision check and before any project change,
            // so a rejected click leaves no undo entry.
            viewModel.SaveStateForUndo();

            BlockModel block;
            if (viewModel.InsertIsCorner)
            {
                block = CornerCutService.CreateInsertedCornerBlock(
                    viewModel.CurrentProject,
                    catalogItem,
                    markPrefix,
                    role,
                    shape,
                    viewModel.InsertBlockWidth,
                    height,
                    viewModel.InsertCornerCutLength,
                    viewModel.InsertIsCornerCut,
                    viewModel.InsertBlockComment,
                    _snappedBlockPosition,
                    _snappedBlockRotation);
            }
            else
            {
                // Course index is the snapped Z divided by the block height, rounded and clamped
                // at zero. Z = 600 with height 200 gives course 3.
                int courseIndex = height > 0 ? Math.Max(0, (int)Math.Round(_snappedBlockPosition.Z / height)) : 0;
                // Without a catalog item, Ralmebex blocks get flat cuts on both ends and other
                // blocks get a tenon on the left and a groove on the right.
                EdgeTopology leftEdge = catalogItem?.LeftEdge ?? (isRalmebex ? EdgeTopology.FlatCut : EdgeTopology.Tenon);
                EdgeTopology rightEdge = catalogItem?.RightEdge ?? (isRalmebex ? EdgeTopology.FlatCut : EdgeTopology.Groove);
                double factoryLength = catalogItem != null
                    ? catalogItem.GetOrderableFactoryLength(length)
                    : isRalmebex ? ProjectConstants.RalmebexBlockLength : length;
                // A non-Ralmebex block shorter than its factory length by 1 mm or more has been
                // cut. Its left tenon is then flattened. A factory length of 500 with a length of
                // 380 counts as cut off.
                bool isTenonCutOff = !isRalmebex && factoryLength - length >= 1;
                if (isTenonCutOff && leftEdge == EdgeTopology.Tenon)
                {
                    leftEdge = EdgeTopology.FlatCut;
                }

                string note = CornerCutService.BuildCornerNote(factoryLength, length, viewModel.InsertBlockComment);
                block = new BlockModel
                {
                    CatalogItemId = catalogItem?.Id,
                    CustomMarkPrefix = markPrefix,
                    Position = _snappedBlockPosition,
                    BlockSystem = catalogItem?.BlockSystem ?? (isRalmebex ? WallBlockSystem.Ralmebex : WallBlockSystem.MegaBlock),
                    Width = viewModel.InsertBlockWidth,
                    Length = length,
                    Height = height,
                    FactoryLength = factoryLength,
                    CourseIndex = courseIndex,
                    Role = role,
                    IsReinforced = isReinforced,
                    Shape = shape,
                    LeftEdge = leftEdge,
                    RightEdge = rightEdge,
                    RotationZ = _snappedBlockRotation,
                    IsTenonCutOff = isTenonCutOff,
                    IsLocked = true,
                    Note = note
                };
                // Only straight blocks are attached here. Corner blocks come fully built from
                // CreateInsertedCornerBlock.
                CornerCutService.AttachBlockToNearestWallAndPlane(block, viewModel.CurrentProject);
            }

            viewModel.CurrentProject.Blocks.Add(block);
            // The block goes into Blocks and, once only, into CustomBlocks.
            if (!viewModel.CurrentProject.CustomBlocks.Contains(block))
            {
                viewModel.CurrentProject.CustomBlocks.Add(block);
            }

            _hasExplicitFocusRequest = true;
            viewModel.MarkAsModified();
            viewModel.Refresh3DScene();
            // After the scene refresh, warehouse offcuts are resynced, since a cut block can
            // change them. The view then switches to the select tool with the new block selected.
            CornerCutService.SyncWarehouseOffcutsNow(viewModel.CurrentProject, viewModel.WarehouseVM);
            ((ICommand)viewModel.SelectToolCommand).Execute(null);
            viewModel.SelectedItem = block;
            return true;
        }

        /// <summary>
        /// Returns false when no insert tool is active or no phantom exists. Otherwise it returns
        /// true, even if no point could be found under the mouse.
        /// </summary>
        private bool UpdateNewBlockPreview(MainViewModel viewModel, Point mousePosition)
        {
            if (!viewModel.IsNewBlockWallActive && !viewModel.IsNewBlockCornerActive || _phantomBlockModel == null)
            {
                return false;
            }

            Point3D? hitPoint = null;
            // Takes the first mesh hit that is not the phantom itself, so the preview does not
            // snap onto its own geometry.
            VisualTreeHelper.HitTest(
                MainViewport,
                null,
                hitResult =>
                {
                    if (hitResult is RayMeshGeometry3DHitTestResult meshHit && meshHit.ModelHit != _phantomBlockModel)
                    {
                        hitPoint = meshHit.PointHit;
                        return HitTestResultBehavior.Stop;
                    }

                    return HitTestResultBehavior.Continue;
                },
                new PointHitTestParameters(mousePosition));

            if (!hitPoint.HasValue)
            {
                // With nothing under the mouse, the ray is intersected with the ground plane Z =
                // 0.
                hitPoint = Viewport3DHelper.UnProject(MainViewport.Viewport, mousePosition, new Point3D(0, 0, 0), new Vector3D(0, 0, 1));
            }

            if (hitPoint.HasValue)
            {
                BlockCatalogItem catalogItem = GetBlockRenderParameters(viewModel, out _, out _, out _, out _, out _, out bool isRalmebex);
                double height = catalogItem != null && catalogItem.Height > 0
                    ? catalogItem.Height
                    : isRalmebex ? ProjectConstants.RalmebexCourseHeight : ProjectConstants.CourseHeight;
                // X and Y snap to the nearest grid step. Z snaps to a whole course height and is
                // never below zero.
                double x = Math.Round(hitPoint.Value.X / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                double y = Math.Round(hitPoint.Value.Y / ProjectConstants.GridStep) * ProjectConstants.GridStep;
                double z = Math.Max(0, Math.Round(hitPoint.Value.Z / height) * height);
                _snappedBlockPosition = new Point3D(x, y, z);

                // Rotation is applied first, about the model origin, and the translation second.
                // In the other order, the block would swing around the world origin.
                var transform = new Transform3DGroup();
                transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), _snappedBlockRotation)));
                transform.Children.Add(new TranslateTransform3D(x, y, z));
                _phantomBlockModel.Transform = transform;

                double length = GetInsertBlockLength(viewModel, catalogItem);
                bool hasCollision = HasBlockCollision(_snappedBlockPosition, _snappedBlockRotation, length, viewModel.InsertBlockWidth, height, null, viewModel.InsertIsCorner);
                // A colliding position shows the collision material. A free one shows a
                // translucent green.
                _phantomBlockModel.Material = hasCollision
                    ? _collisionMaterial
                    : new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(160, 50, 255, 50)));
            }

            return true;
        }

        /// <summary>
        /// Both the preview and placement use this length, so their collision checks agree.
        /// Straight blocks use the entered length. Uncut corners use the factory length from the
        /// corner parameters.
        /// </summary>
        private static double GetInsertBlockLength(MainViewModel viewModel, BlockCatalogItem catalogItem)
        {
            if (!viewModel.InsertIsCorner)
            {
                return viewModel.InsertBlockLength;
            }

            CornerCutParameters parameters = CornerCutService.CalculateParameters(viewModel.InsertBlockWidth, catalogItem);
            if (!viewModel.InsertIsCornerCut)
            {
                return parameters.FactoryLength;
            }

            // Cut corners use the entered cut length snapped within the minimum and maximum that
            // CalculateParameters gives for this width.
            return CornerCutService.SnapCutLength(viewModel.InsertCornerCutLength, parameters.MinCutLength, parameters.MaxCutLength);
        }
    }
}
