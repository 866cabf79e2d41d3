/*
 * Splits, joins and deletes wall lines in the project graph shown on the canvas, and routes clicks
 * for the constraint and contour tools. A new line is laid down by ProjectWallPenetrationsOnLine
 * in three steps: its endpoints are cut into any wall they land on, every crossing with other
 * lines and arcs on the same plane becomes a shared node, and the line is stored as a chain of
 * segments between those nodes. Deletion goes through the object-taking OnDragDeleteWall, which
 * either merges collinear walls at a removed vertex or removes the touching segments, then
 * recomputes elevations and contour areas and simplifies redundant nodes. ExecuteLassoDelete calls
 * it once per item and takes one undo snapshot and does one rebuild for the whole batch. The tool
 * handler keeps its two-click state in _snapNodeA and _dimLines between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Text.Json;
using System.Windows.Controls;
using DaltaZo.Helpers;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;
using DaltaZo.Models;
using DaltaZo.Core.Models;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Если точка лежит на стене, врезает её в стену, разбивая стену в этой точке
        /// </summary>
        private void TryApplyDoorInsertionOnWall(NodeModel node, ProjectDocument doc)
        {
            if (node == null || doc == null) return;
            // Only walls whose plane matches the document's active plane are tested; with no
            // active plane, Guid.Empty is passed to IsPlaneMatch.
            var walls = FindConnectedWalls(doc).Where(l => IsPlaneMatch(l.PlaneId, doc.ActivePlane?.Id ?? Guid.Empty, doc))
                                 .ToList();

            // The loop runs over a copy because SplitWall changes the document's lines, so walls
            // created by a split are not revisited in this pass; there is no break, so one node
            // can split several walls if it lies on more than one.
            foreach (var w in walls.ToList())
            {
                if (w.StartNode == null || w.EndNode == null) continue;

                // Пропускаем стены, вершиной которых точка уже является
                if (w.StartNodeId == node.Id || w.EndNodeId == node.Id) continue;

                // An arc is tested only by projecting the node onto it and is never checked with
                // the straight-segment math below, whether or not the projection succeeds.
                if (w.TryGetArcMetrics(out var metrics))
                {
                    if (ArcGeometryHelper.TryProjectOntoArc(in metrics, new Point(node.X, node.Y), 0, out double sAlong, out double sDist, out Point wPt))
                    {
                        // Проверяем попадание точки непосредственно на дугу.
                        if (sAlong > 2.0 && sAlong < metrics.ArcLength - 2.0 && Math.Abs(sDist) <= 3.5)
                        {
                            // A locked axis keeps its value, so a locked node can still split the
                            // wall while sitting slightly off it; unlocked coordinates are snapped
                            // and rounded to 0.1.
                            if (!node.IsLockedX) node.X = Math.Round(wPt.X, 1);
                            if (!node.IsLockedY) node.Y = Math.Round(wPt.Y, 1);

                            SplitWall(w, node, doc);
                        }
                    }
                    continue;
                }

                // Математическое попадание точки на линию (Point-on-Segment Math)
                double dx = w.EndNode.X - w.StartNode.X;
                double dy = w.EndNode.Y - w.StartNode.Y;
                double wLen = Math.Sqrt(dx * dx + dy * dy);
                // Walls of 4 units or less are skipped: with the 2-unit margin required at each
                // end below, such a wall has no interior where a node could hit, and dividing by a
                // near-zero length is avoided.
                if (wLen <= 4.0) continue;

                double ux = dx / wLen;
                double uy = dy / wLen;
                // dotX is the distance along the wall from its start to the node's projection, and
                // crossX is the perpendicular distance. Example: wall (0,0)-(100,0) and node
                // (40,2) give dotX 40 and crossX 2, which is within 3.5, so the node snaps to
                // (40,0) and splits the wall; a node at (1,0) has dotX 1, inside the end margin,
                // and is left alone.
                double dotX = (node.X - w.StartNode.X) * ux + (node.Y - w.StartNode.Y) * uy;
                double crossX = Math.Abs((node.X - w.StartNode.X) * (-uy) + (node.Y - w.StartNode.Y) * ux);

                // Проверяем попадание точки на отрезок стены.
                if (dotX > 2.0 && dotX < wLen - 2.0 && crossX <= 3.5)
                {
                    // The snapped point is the foot of the perpendicular: the wall start plus the
                    // unit direction times dotX, rounded to 0.1.
                    if (!node.IsLockedX) node.X = Math.Round(w.StartNode.X + ux * dotX, 1);
                    if (!node.IsLockedY) node.Y = Math.Round(w.StartNode.Y + uy * dotX, 1);

                    SplitWall(w, node, doc);
                }
            }

            // The structure is simplified by ProjectWallPenetrationsOnLine once the new line ends at
            // the node: simplified here, a node joining only the two halves of the wall it was cut
            // into would be merged away again before that line exists.
        }

        /// <summary>
        /// Reuses any project node within 35% of MagneticRadiusMm of the normalized point. The
        /// search covers nodes on every plane, while a newly created node is tied to the given
        /// plane. Returns null when there is no current project.
        /// </summary>
        private NodeModel? FindOrCreateNode(double x, double y, PlaneModel plane)
        {
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null) return null;

            double nx = Normalize(x);
            double ny = Normalize(y);

            var existing = vm.CurrentProject.Nodes.FirstOrDefault(n => Distance(new Point(n.X, n.Y), new Point(nx, ny)) <= MagneticRadiusMm * 0.35);
            if (existing != null) return existing;

            var newNode = new NodeModel
            {
                X = nx,
                Y = ny,
                PlaneId = plane.Id,
                Plane = plane
            };
            // Only creating a node marks the project modified; returning an existing node does
            // not.
            vm.CurrentProject.Nodes.Add(newNode);
            vm.MarkAsModified();
            return newNode;
        }

        /// <summary>
        /// Adds the line a-b to the project and splits it at every crossing, so walls meet at
        /// shared nodes; templateLine, when given, supplies properties for each resulting segment.
        /// Nothing is added when a or b is null, a equals b, there is no project, or no plane comes
        /// from a or the view model.
        /// </summary>
        private void ProjectWallPenetrationsOnLine(NodeModel a, NodeModel b, LineModel? templateLine = null)
        {
            if (a == null || b == null || a == b) return;
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null) return;

            var project = vm.CurrentProject;
            var currPlane = a.Plane ?? vm.ActivePlane;
            if (currPlane == null) return;

            // Врезаем конечные точки в стены, если они на них попали
            TryApplyDoorInsertionOnWall(a, project);
            TryApplyDoorInsertionOnWall(b, project);

            Point pA = new Point(a.X, a.Y);
            Point pB = new Point(b.X, b.Y);

            List<Point> allIntersections = new List<Point>();

            // Собираем пересечения с ДУГАМИ на текущей плоскости
            foreach (var l in project.Lines.ToList())
            {
                // Lines on other planes never produce crossings.
                if (!IsPlaneMatch(l.PlaneId, currPlane.Id, project)) continue;
                if (l.StartNode == null || l.EndNode == null) continue;

                // An arc is skipped only when it joins exactly a and b. Unlike a straight line, an
                // arc that shares just one endpoint with the new line is still intersected; hits
                // near its ends are dropped by the margins in ArcCircleIntersections.
                if (l.TryGetArcMetrics(out var metrics))
                {
                    // Не режем саму себя, если сегмент идет по той же дуге
                    bool isSelf = (l.StartNodeId == a.Id && l.EndNodeId == b.Id) ||
                                  (l.StartNodeId == b.Id && l.EndNodeId == a.Id);
                    if (!isSelf)
                    {
                        var exact = ArcCircleIntersections(pA, pB, metrics);
                        foreach (var pt in exact)
                        {
                            allIntersections.Add(pt);
                        }
                    }
                    continue;
                }

                // Защита: не разбиваем ЛЮБЫМ внешним элементом концевые точки самого нового участка
                if (l.StartNodeId == a.Id || l.EndNodeId == a.Id || l.StartNodeId == b.Id || l.EndNodeId == b.Id)
                    continue;

                // Вычисляем точное пересечение отрезков по геометрии линий (без магнита)
                Point? exactIntersection = ExactSegmentIntersection(pA, pB, new Point(l.StartNode.X, l.StartNode.Y), new Point(l.EndNode.X, l.EndNode.Y));
                if (exactIntersection != null)
                {
                    allIntersections.Add(exactIntersection.Value);
                }
            }

            if (allIntersections.Count > 0)
            {
                // Crossings are visited in order of squared distance from a, so the segment chain
                // runs from a toward b without doubling back; the square root is not needed for
                // ordering.
                var sortedPoints = allIntersections.OrderBy(p => Math.Pow(p.X - pA.X, 2) + Math.Pow(p.Y - pA.Y, 2)).ToList();
                // prevNode is the start of the next segment to be emitted.
                NodeModel prevNode = a;

                foreach (var pt in sortedPoints)
                {
                    // 1. Ищем элементы, лежащие ТОЧНО на точке пересечения
                    var interceptedLines = FindInterceptedLines(project, currPlane.Id, pt);
                    NodeModel? intersectNode = null;

                    // Lines passing through the crossing, found with the tighter 2.5 tolerance,
                    // get a node inserted on them. A wall is preferred as the line that creates
                    // the node, and every other line through the point is split by that same node,
                    // so all of them share one vertex.
                    if (interceptedLines.Count > 0)
                    {
                        // Создаем узел в точке пересечения на ОДНОМ из них
                        var primaryLine = interceptedLines.FirstOrDefault(l => l.IsWall) ?? interceptedLines[0];
                        intersectNode = FindOrCreateNodeOnLine(primaryLine, pt, currPlane);

                        if (intersectNode != null)
                        {
                            // Остальные элементы в этой точке разбиваем тем же узлом
                            foreach (var otherLine in interceptedLines)
                            {
                                // The Contains check skips lines that earlier splits have already
                                // removed from the project.
                                if (otherLine.Id != primaryLine.Id && project.Lines.Contains(otherLine))
                                {
                                    SplitWall(otherLine, intersectNode, project);
                                }
                            }
                        }
                    }

                    // 2. Если на точке нет элементов — ищем или создаём свободный узел
                    if (intersectNode == null)
                    {
                        // When no line is found at the point, for example because the hit lay
                        // inside an end margin, a free node is found or created there.
                        intersectNode = GetOrCreateNode(pt.X, pt.Y, currPlane);
                    }

                    // Two crossings that resolve to the same node produce one segment, because a
                    // segment from a node to itself is never emitted.
                    if (intersectNode != null && prevNode != null && prevNode != intersectNode)
                    {
                        var nl = new LineModel
                        {
                            StartNodeId = prevNode.Id,
                            EndNodeId = intersectNode.Id,
                            StartNode = prevNode,
                            EndNode = intersectNode,
                            PlaneId = currPlane.Id,
                            Plane = currPlane
                        };
                        nl.AttachedNodes.Add(prevNode);
                        nl.AttachedNodes.Add(intersectNode);

                        // Копируем свойства исходной линии на каждый сегмент
                        if (templateLine != null)
                        {
                            // Only base properties are copied to split segments; the parallel,
                            // perpendicular, equal-length and fixed-length settings are copied
                            // only in the no-crossing branch below.
                            CopyBasePropertiesFromTemplate(templateLine, nl);
                        }

                        project.Lines.Add(nl);
                        prevNode = intersectNode;
                    }
                }

                // Самый последний сегмент до конечной точки
                if (prevNode != null && prevNode != b)
                {
                    // The last segment runs from the final crossing to b, and is skipped when the
                    // last crossing resolved to b itself.
                    var nl = new LineModel
                    {
                        StartNodeId = prevNode.Id,
                        EndNodeId = b.Id,
                        StartNode = prevNode,
                        EndNode = b,
                        PlaneId = currPlane.Id,
                        Plane = currPlane
                    };
                    nl.AttachedNodes.Add(prevNode);
                    nl.AttachedNodes.Add(b);

                    if (templateLine != null)
                    {
                        CopyBasePropertiesFromTemplate(templateLine, nl);
                    }

                    project.Lines.Add(nl);
                }
            }
            else
            {
                // Пересечений нет: формируем чистый сегмент стены
                var l = new LineModel
                {
                    StartNodeId = a.Id,
                    EndNodeId = b.Id,
                    StartNode = a,
                    EndNode = b,
                    PlaneId = currPlane.Id,
                    Plane = currPlane
                };
                l.AttachedNodes.Add(a);
                l.AttachedNodes.Add(b);

                if (templateLine != null)
                {
                    CopyBasePropertiesFromTemplate(templateLine, l);
                    l.ParallelToLineId = templateLine.ParallelToLineId;
                    l.PerpendicularToLineId = templateLine.PerpendicularToLineId;
                    l.EqualLengthToLineId = templateLine.EqualLengthToLineId;
                    l.IsFixedLength = templateLine.IsFixedLength;
                }
                else if (double.TryParse(_manualLengthBuffer, out double valFixed))
                {
                    // Without a template, text in _manualLengthBuffer that parses as a double
                    // fixes the line's length to its normalized value; this applies only when the
                    // line has no crossings.
                    l.IsFixedLength = true;
                    l.FixedLengthValue = Normalize(valFixed);
                }

                project.Lines.Add(l);
            }

            // Elevations are recomputed first, and simplification runs last, once the whole chain
            // is in the project.
            project.RecalculatePlaneElevationsAndLeveling();

            // Сплавляем склеенные вершины узлов на дугах и сегментах
            SimplifyInternalStructure(project);
            vm.MarkAsModified();
        }

        /// <summary>
        /// Returns the lines on the plane that pass within 2.5 units of pt, excluding points within
        /// 2 units of either end (measured along the arc for arcs), in the order of doc.Lines.
        /// Straight lines of 4 units or less are never returned.
        /// </summary>
        private List<LineModel> FindInterceptedLines(ProjectDocument doc, Guid planeId, Point pt)
        {
            List<LineModel> intercepted = new List<LineModel>();
            foreach (var l in doc.Lines.ToList())
            {
                if (!IsPlaneMatch(l.PlaneId, planeId, doc)) continue;
                if (l.StartNode == null || l.EndNode == null) continue;

                if (l.TryGetArcMetrics(out var metrics))
                {
                    if (ArcGeometryHelper.TryProjectOntoArc(in metrics, pt, 0, out double s, out double dist, out _))
                    {
                        if (s > 2.0 && s < metrics.ArcLength - 2.0 && Math.Abs(dist) <= 2.5)
                        {
                            intercepted.Add(l);
                        }
                    }
                    continue;
                }

                double dx = l.EndNode.X - l.StartNode.X;
                double dy = l.EndNode.Y - l.StartNode.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 4.0) continue; // Игнорируем ультра-короткие технические мостики

                double ux = dx / len;
                double uy = dy / len;
                double dot = (pt.X - l.StartNode.X) * ux + (pt.Y - l.StartNode.Y) * uy;
                double cross = Math.Abs((pt.X - l.StartNode.X) * (-uy) + (pt.Y - l.StartNode.Y) * ux);

                if (dot > 2.0 && dot < len - 2.0 && cross <= 2.5)
                {
                    intercepted.Add(l);
                }
            }
            return intercepted;
        }

        /// <summary>
        /// Intersects the segment with the arc's full circle and keeps only hits that fall on the
        /// arc. With u the unit direction and f the vector from the centre to the start, the
        /// distance t along the segment solves t² + 2(f·u)t + |f|² − r² = 0, so t = −(f·u) ± √disc.
        /// Example: segment (0,0)-(10,0), centre (5,0), radius 3 give f·u −5, cEq 16, disc 9 and
        /// roots 2 and 8, which are the points (2,0) and (8,0) before the arc check.
        /// </summary>
        private static List<Point> ArcCircleIntersections(Point segStart, Point segEnd, Helpers.ArcCircleMetrics metrics)
        {
            var results = new List<Point>(2);
            double dx = segEnd.X - segStart.X;
            double dy = segEnd.Y - segStart.Y;
            double segLen = Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than 1 unit return no hits.
            if (segLen < 1.0)
                return results;

            double ux = dx / segLen;
            double uy = dy / segLen;
            double fx = segStart.X - metrics.Center.X;
            double fy = segStart.Y - metrics.Center.Y;
            double dotProd = fx * ux + fy * uy;
            double cEq = fx * fx + fy * fy - metrics.Radius * metrics.Radius;
            double disc = dotProd * dotProd - cEq;
            if (disc < 0)
                return results;

            double sqrtDelta = Math.Sqrt(disc);
            // A near-zero root spread counts as tangency and yields one point instead of two
            // almost equal ones.
            bool isTangent = sqrtDelta <= 0.0001;
            double[] tRoots = isTangent
                ? new[] { -dotProd }
                : new[] { -dotProd - sqrtDelta, -dotProd + sqrtDelta };

            foreach (double tR in tRoots)
            {
                // Hits within 1.5 units of either segment end are dropped, so the new line's own
                // endpoints never become crossings.
                if (tR <= 1.5 || tR >= segLen - 1.5)
                    continue;

                var ptHit = new Point(segStart.X + tR * ux, segStart.Y + tR * uy);
                // The hit must also project onto the arc itself, at least 2 units from its ends
                // and within 1 unit of it; points on the rest of the circle are discarded.
                if (Helpers.ArcGeometryHelper.TryProjectOntoArc(in metrics, ptHit, 0d, out var arcS, out var arcDist, out var _)
                    && arcS > 2.0 && arcS < metrics.ArcLength - 2.0
                    && Math.Abs(arcDist) <= 1.0)
                {
                    results.Add(ptHit);
                }
            }

            return results;
        }

        private static double DistanceBetweenPoints(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Moves a whole line with the mouse. A call with isStart true records the line, the mouse
        /// position and both node positions. Later calls for the same line set both nodes to their
        /// recorded positions plus the total mouse offset, so offsets never accumulate between
        /// calls. Calls for any other line do nothing.
        /// </summary>
        private void OnDragDeleteWall(LineModel? line, Point mousePos, bool isStart)
        {
            if (line == null || line.StartNode == null || line.EndNode == null) return;

            if (isStart)
            {
                _draggingLine = line;
                _dragStartMouse = mousePos;
                _dragStartNode1 = new Point(line.StartNode.X, line.StartNode.Y);
                _dragStartNode2 = new Point(line.EndNode.X, line.EndNode.Y);
            }
            else
            {
                // Если двигаем ту же самую стену
                if (_draggingLine == line)
                {
                    double dx = mousePos.X - _dragStartMouse.X;
                    double dy = mousePos.Y - _dragStartMouse.Y;
                    
                    // Example: nodes recorded at (0,0) and (100,0), with the mouse moved from
                    // (10,10) to (15,30), both shift by (5,20), to (5,20) and (105,20).
                    line.StartNode.X = _dragStartNode1.X + dx;
                    line.StartNode.Y = _dragStartNode1.Y + dy;
                    line.EndNode.X = _dragStartNode2.X + dx;
                    line.EndNode.Y = _dragStartNode2.Y + dy;
                }
            }
        }

        /// <summary>
        /// Deletes every item gathered in _lassoNodes as one undoable action. A single undo
        /// snapshot is taken before anything changes, and each item is deleted with isSingleAction
        /// false, so there is no per-item snapshot, rebuild or redraw.
        /// </summary>
        private void ExecuteLassoDelete(MainViewModel vm)
        {
            if (vm.CurrentProject == null || _lassoNodes.Count == 0) return;
            vm.SaveStateForUndo();

            // The stable sort handles items that are neither nodes nor lines first (key 0), then
            // lines, then nodes. Openings and dimensions are therefore removed while the walls
            // holding them still exist, and nodes are handled after the selected lines are gone.
            var orderedItems = _lassoNodes.OrderBy(x => x is NodeModel ? 2 : x is LineModel ? 1 : 0).ToList();
            foreach (var item in orderedItems)
            {
                OnDragDeleteWall(vm, item, false);
            }
            _lassoNodes.Clear();

            // Пересчитываем высотные и этажные отметки стен после любого массового удаления
            vm.CurrentProject.RecalculatePlaneElevationsAndLeveling();

            // Авто-пересчет внутренней структуры контуров
            DaltaZo.Services.Cad2D.ClosedContourAreaService.AnalyzeAndCache(vm.CurrentProject);

            SimplifyInternalStructure(vm.CurrentProject);

            // The layout is rebuilt once when auto-rebuild is on, whether or not any item actually
            // changed.
            if (vm.IsAutoRebuild)
            {
                vm.RebuildLayout();
            }

            vm.MarkAsModified();
            InvalidateVisual();
        }

        /// <summary>
        /// Deletes one element whose type is decided at run time: a node, a line, an opening or a
        /// dimension; any other object changes nothing but still triggers the recomputation at the
        /// end. With isSingleAction true, this method takes the undo snapshot, rebuilds the layout,
        /// sets the modified flag and redraws; a caller batching deletions passes false and does
        /// these itself.
        /// </summary>
        private void OnDragDeleteWall(MainViewModel vm, object node, bool isSingleAction = true)
        {
            if (vm.CurrentProject == null) return;

            // Сохраняем состояние для Undo (отключается при массовой обработке)
            if (isSingleAction) vm.SaveStateForUndo();
            var d = vm.CurrentProject;
            bool changes = false;

            if (node is NodeModel nd)
            {
                // A node no longer in the project is ignored, and the method returns before any
                // recomputation.
                if (!d.Nodes.Contains(nd)) return;
                // connections are the walls that end at this node; a wall the node merely lies on
                // is not counted.
                var connections = FindConnectedWalls(d).Where(l => l.StartNodeId == nd.Id || l.EndNodeId == nd.Id).ToList();

                // A vertex between exactly two walls: merge the walls into one where possible.
                if (connections.Count == 2 && TryMergeCollinearWallsAtNode(nd, d, true))
                {
                    changes = true;
                }
                else if (connections.Count >= 3)
                {
                    // With three or more walls, pairs are scanned in list order and the first pair
                    // found collinear through the node is kept.
                    LineModel? foundWall1 = null;
                    LineModel? foundWall2 = null;

                    for (int i = 0; i < connections.Count; i++)
                    {
                        for (int j = i + 1; j < connections.Count; j++)
                        {
                            if (CheckCollinearSegments(connections[i], connections[j], nd, d))
                            {
                                foundWall1 = connections[i];
                                foundWall2 = connections[j];
                                break;
                            }
                        }
                        if (foundWall1 != null) break;
                    }

                    if (foundWall1 != null && foundWall2 != null)
                    {
                        // Every other wall at the node is deleted, the kept pair is merged into
                        // one wall through the node, and the far ends of the deleted walls are
                        // offered for simplification.
                        var remainingSegments = connections.Where(l => l.Id != foundWall1.Id && l.Id != foundWall2.Id).ToList();
                        var neighbors = new List<NodeModel>();

                        foreach (var seg in remainingSegments)
                        {
                            // The far end is read before the segment is deleted.
                            var nbr = seg.StartNodeId == nd.Id ? seg.EndNode : seg.StartNode;
                            if (nbr != null) neighbors.Add(nbr);
                            OnDragDeleteWall(d, seg, true, null);
                        }

                        TryMergeCollinearWallsAtNode(nd, d, true);

                        foreach (var nbr in neighbors)
                        {
                            TrySimplifyNode(nbr, d);
                        }

                        changes = true;
                    }
                }

                // This branch also runs when two walls could not be merged, or when no collinear
                // pair exists among three or more walls; every wall at the node is removed with
                // it.
                if (!changes)
                {
                    // Far ends are collected without duplicates, since two walls can share the
                    // same far node.
                    var discardedEndpointNodes = new List<NodeModel>();

                    foreach (var conn in connections)
                    {
                        var otherNode = conn.StartNodeId == nd.Id ? conn.EndNode : conn.StartNode;
                        if (otherNode != null && !discardedEndpointNodes.Contains(otherNode))
                            discardedEndpointNodes.Add(otherNode);

                        OnDragDeleteWall(d, conn, true, null);
                    }

                    // The node is removed only after its walls are gone, and the far ends are
                    // simplified last; a node that had no walls counts as no change.
                    RemoveNodeIfUnused(nd, d);
                    foreach (var otherNode in discardedEndpointNodes)
                    {
                        TrySimplifyNode(otherNode, d);
                    }
                    changes = connections.Count > 0;
                }
            }
            else if (node is LineModel line)
            {
                // A line that is not among the connected walls is ignored, and the method returns
                // before any recomputation.
                var connections = FindConnectedWalls(d).ToList();
                if (!connections.Any(l => l.Id == line.Id)) return;

                // Собираем конечные вершины удаляемого сегмента
                var startNode = line.StartNode ?? d.Nodes.FirstOrDefault(n => n.Id == line.StartNodeId);
                // Both endpoints are resolved before deletion, from the line's references or by id
                // from the project nodes, because they are simplified after the line is gone.
                var endNode = line.EndNode ?? d.Nodes.FirstOrDefault(n => n.Id == line.EndNodeId);

                var neighbourLines = FindConnectedWalls(d).Where(l => l.Id != line.Id &&
                    (l.StartNodeId == line.StartNodeId || l.StartNodeId == line.EndNodeId ||
                     l.EndNodeId == line.StartNodeId || l.EndNodeId == line.EndNodeId)).ToList();
                // singleNeighbour is the only other wall touching either end of the line, or null
                // when there are none or several; it is passed to the deleting overload along with
                // the line.
                var singleNeighbour = neighbourLines.Count == 1 ? neighbourLines[0] : null;

                changes = true;

                // 1. Удаляем сам сегмент
                OnDragDeleteWall(d, line, true, singleNeighbour);

                // 2. Запускаем схлопывание для освобожденных вершин
                if (startNode != null) TrySimplifyNode(startNode, d);
                if (endNode != null) TrySimplifyNode(endNode, d);
            }
            else if (node is OpeningModel opening)
            {
                // An opening is removed from every wall that lists it. For openings and
                // dimensions, changes stays false, so no layout rebuild follows.
                foreach (var l in FindConnectedWalls(d))
                {
                    if (l.Openings != null && l.Openings.Contains(opening))
                    {
                        l.Openings.Remove(opening);
                    }
                }
            }
            else if (node is DimensionModel dim)
            {
                d.Dimensions.Remove(dim);
            }

            // The selection is cleared only when it is the deleted element itself.
            if (vm.SelectedItem == node) vm.SelectedItem = null;
            
            // Автоматический пересчет координат Z всех стен по правилам этажей
            d.RecalculatePlaneElevationsAndLeveling();
            
            // Авто-пересчет внутренней структуры контуров
            DaltaZo.Services.Cad2D.ClosedContourAreaService.AnalyzeAndCache(d);
            
            // Умное упрощение: сливаем бессмысленные узлы-разъемы на прямых отрезках и сегментах дуг
            SimplifyInternalStructure(d);

            // The layout is rebuilt only when a node or line deletion changed the graph and
            // auto-rebuild is on; the modified flag and redraw follow every single action.
            if (isSingleAction)
            {
                if (changes && vm.IsAutoRebuild)
                {
                    vm.RebuildLayout();
                }

                vm.MarkAsModified();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Solves p1 + t·r = q1 + u·s with r = p2 − p1 and s = q2 − q1, and returns the crossing
        /// when both parameters lie in [0,1] within a 1e-5 tolerance, so touching endpoints count.
        /// Parallel and collinear segments return null even when they overlap. Example:
        /// (0,0)-(10,0) against (5,−5)-(5,5) gives denom 100, u 0.5 and t 0.5, so the crossing is
        /// (5,0).
        /// </summary>
        private Point? ExactSegmentIntersection(Point p1, Point p2, Point q1, Point q2)
        {
            double rx = p2.X - p1.X;
            double ry = p2.Y - p1.Y;
            double sx = q2.X - q1.X;
            double sy = q2.Y - q1.Y;
            double denom = -sx * ry + rx * sy;
            if (Math.Abs(denom) < 1e-6) return null; // Параллельные отрезки

            double u = (-ry * (p1.X - q1.X) + rx * (p1.Y - q1.Y)) / denom;
            double t = (sx * (p1.Y - q1.Y) - sy * (p1.X - q1.X)) / denom;

            if (u >= -1e-5 && u <= 1.00001 && t >= -1e-5 && t <= 1.00001)
            {
                return new Point(p1.X + t * rx, p1.Y + t * ry);
            }
            return null;
        }

        /// <summary>
        /// Returns a node at currentNode's position on the given plane. That is currentNode itself
        /// if it already belongs to the plane; otherwise a plane node closer than 0.1 units;
        /// otherwise the result of GetOrCreateNode, with the out flag set. Without a current
        /// project, currentNode is returned and the flag stays false.
        /// </summary>
        private NodeModel? GetActiveBuildingPoint(NodeModel currentNode, PlaneModel plane, out bool isNewCoordWasCreated)
        {
            isNewCoordWasCreated = false;
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null) return currentNode;

            if (IsPlaneMatch(currentNode.PlaneId, plane.Id, vm.CurrentProject)) return currentNode;

            var match = vm.CurrentProject.Nodes.FirstOrDefault(n => Distance(new Point(n.X, n.Y), new Point(currentNode.X, currentNode.Y)) < 0.1 && IsPlaneMatch(n.PlaneId, plane.Id, vm.CurrentProject));
            if (match != null) return match;

            // The flag is set whenever this fallback runs, whatever GetOrCreateNode returns.
            isNewCoordWasCreated = true;
            return GetOrCreateNode(currentNode.X, currentNode.Y, plane);
        }

        /// <summary>
        /// Handles a click for whichever tool mode is active. Returns true when a mode took the
        /// click, and false when none is active so the caller can treat it as ordinary input. Modes
        /// are checked in a fixed order, so constraint-on-line wins when several flags are set.
        /// </summary>
        private bool TryApplyConstraintOrTool(MainViewModel vm, Point pos)
        {
            if (vm.IsConstraintOnLineActive)
            {
                var snapEdge = GetSnapResult(pos, _previewPoint, vm.CurrentProject);

                // Constraint-on-line takes two clicks. The first must snap to a node, which is
                // stored in _snapNodeA; clicks that snap to anything else are ignored until then.
                if (_snapNodeA == null)
                {
                    if (snapEdge.Type == SnapType.Node)
                    {
                        var pin = snapEdge.SnappedItem as NodeModel;
                        if (pin != null)
                        {
                            _snapNodeA = pin;
                            vm.SelectedItem = pin;
                            InvalidateVisual();
                        }
                    }
                }
                else
                {
                    if (snapEdge.Type == SnapType.Line || snapEdge.Type == SnapType.Midpoint)
                    {
                        var targetLine = snapEdge.SnappedItem as LineModel;
                        if (targetLine != null)
                        {
                            // Если крутим ту же самую стену — игнорируем
                            if (targetLine.StartNodeId == _snapNodeA.Id || targetLine.EndNodeId == _snapNodeA.Id)
                            {
                                // Choosing a line that ends at the chosen node cancels the action
                                // and clears the selection.
                                _snapNodeA = null;
                                vm.SelectedItem = null;
                                InvalidateVisual();
                                return true;
                            }

                            // The undo snapshot is taken before any node moves.
                            vm.SaveStateForUndo();

                            // Привязываем узел прямо к точке на стене.
                            // Для дуги координаты только округляются, без нормализации.
                            double targetX, targetY;
                            if (targetLine.IsArc)
                            {
                                targetX = Math.Round(snapEdge.WorldPoint.X, 1);
                                targetY = Math.Round(snapEdge.WorldPoint.Y, 1);
                            }
                            else
                            {
                                targetX = Normalize(snapEdge.WorldPoint.X);
                                targetY = Normalize(snapEdge.WorldPoint.Y);
                            }

                            // Куда надо совместить якорь, если тянуть аттач
                            double offsetX = targetX - _snapNodeA.X;
                            // The offset is taken from the node's position before it moves.
                            // Example: a node at (100,50) snapped to (100,80) gives an offset of
                            // (0,30), so a captured node at (200,50) moves to (200,80) after
                            // Normalize.
                            double offsetY = targetY - _snapNodeA.Y;

                            // This runs before the node moves. The loop below adds the offset to
                            // the positions it reads from _dragNodeOriginalPositions and skips the
                            // chosen node's own entry, since that node is placed directly.
                            CaptureDragNodeOriginalPositions(_snapNodeA, vm.CurrentProject);

                            // connectedIds collects every moved node, so constraint propagation
                            // covers the walls touching them.
                            var connectedIds = new HashSet<Guid> { _snapNodeA.Id };
                            _snapNodeA.X = targetX;
                            _snapNodeA.Y = targetY;
                     
                            // Кого тянуть?
                            foreach (var kvp in _dragNodeOriginalPositions)
                            {
                                if (kvp.Key == _snapNodeA.Id) continue;
                                var attachNode = vm.CurrentProject.Nodes.FirstOrDefault(x => x.Id == kvp.Key);
                                if (attachNode != null)
                                {
                                    attachNode.X = Normalize(kvp.Value.X + offsetX);
                                    attachNode.Y = Normalize(kvp.Value.Y + offsetY);
                                    connectedIds.Add(attachNode.Id);
                                }
                            }

                            PropagateConstraintsForDirtyWalls(vm.CurrentProject, connectedIds);
                            // Openings are synced for the target line and the moved node after
                            // constraints have been propagated.
                            SyncProjectedOpeningsForManipulationSet(targetLine, _snapNodeA, vm);
                            vm.MarkAsModified();

                            // The state is reset so the next click starts a new pair.
                            _snapNodeA = null;
                            vm.SelectedItem = null;
                            InvalidateVisual();
                        }
                    }
                }
                return true;
            }
            else if (vm.IsContourBuildModeActive)
            {
                var snapEdge = GetSnapResult(pos, _previewPoint, vm.CurrentProject);
                // Contour mode uses the snapped line or, failing that, the last hovered line; a
                // click on neither shows a message.
                var ln = snapEdge.SnappedItem as LineModel ?? _lastHover as LineModel;
                if (ln != null)
                {
                    vm.TryAddLineToContour(ln);
                }
                else
                {
                    MessageBox.Show("Наведите курсор точно на линию стены, чтобы присоединить её к контуру.");
                }
                InvalidateVisual();
                return true;
            }
            else if (vm.IsConstraintParallelActive || vm.IsConstraintPerpendActive || vm.IsConstraintEqualActive)
            {
                var snapEdge = GetSnapResult(pos, _previewPoint, vm.CurrentProject);
                if (snapEdge.Type == SnapType.Line || snapEdge.Type == SnapType.Midpoint)
                {
                    var ln = snapEdge.SnappedItem as LineModel;
                    if (ln != null)
                    {
                        // Для дуг запрещаем только ограничения ПАРАЛЛЕЛЬ и ПЕРПЕНДИКУЛЯР
                        if (ln.IsArc && (vm.IsConstraintParallelActive || vm.IsConstraintPerpendActive))
                        {
                            MessageBox.Show("Геометрические ограничения (ПАРАЛЛЕЛЬ / ПЕРПЕНДИКУЛЯР) запрещены в отношении стен со закруглением.",
                                "Ограничение недопустимо", MessageBoxButton.OK, MessageBoxImage.Information);
                            return true;
                        }

                        // The first picked line is stored in _dimLines, and a second, different
                        // line becomes its reference: the constraint is set on the first line and
                        // points to the second. Clicking the first line again does nothing.
                        if (_dimLines == null)
                        {
                            _dimLines = ln;
                            vm.SelectedItem = ln;
                            InvalidateVisual();
                        }
                        else if (_dimLines != ln)
                        {
                            vm.SaveStateForUndo();
                            if (vm.IsConstraintParallelActive)
                            {
                                // Parallel and perpendicular replace each other and clear any
                                // horizontal or vertical setting; equal length turns off the fixed
                                // length.
                                _dimLines.AngularType = AngularConstraint.None;
                                _dimLines.PerpendicularToLineId = null;
                                _dimLines.ParallelToLineId = ln.Id;
                            }
                            else if (vm.IsConstraintPerpendActive)
                            {
                                _dimLines.AngularType = AngularConstraint.None;
                                _dimLines.ParallelToLineId = null;
                                _dimLines.PerpendicularToLineId = ln.Id;
                            }
                            else if (vm.IsConstraintEqualActive)
                            {
                                _dimLines.IsFixedLength = false;
                                _dimLines.EqualLengthToLineId = ln.Id;
                            }
                            PropagateConstraintsForDirtyWalls(vm.CurrentProject, null);
                            vm.MarkAsModified();
                            _dimLines = null;
                            vm.SelectedItem = null;
                            InvalidateVisual();
                        }
                    }
                }
                return true;
            }
            else if (vm.IsConstraintHorizontalActive || vm.IsConstraintVerticalActive)
            {
                var snapEdge = GetSnapResult(pos, _previewPoint, vm.CurrentProject);
                if (snapEdge.Type == SnapType.Line || snapEdge.Type == SnapType.Midpoint)
                {
                    var ln = snapEdge.SnappedItem as LineModel;
                    if (ln != null)
                    {
                        // Дугам запрещаем ограничения "Горизонталь" и "Вертикаль",
                        // так как дуга не лежит строго на одной оси координат.
                        if (ln.IsArc)
                        {
                            MessageBox.Show("Ограничения ВЕРТИКАЛЬ и ГОРИЗОНТАЛЬ запрещены в отношении стен со закруглением.",
                                "Ограничение недопустимо", MessageBoxButton.OK, MessageBoxImage.Information);
                            return true;
                        }

                        // Horizontal and vertical apply in one click to the snapped line and clear
                        // its parallel and perpendicular links, leaving equal-length settings in
                        // place.
                        vm.SaveStateForUndo();
                        ln.AngularType = vm.IsConstraintHorizontalActive ?
                            AngularConstraint.Horizontal : AngularConstraint.Vertical;
                        ln.ParallelToLineId = null;
                        ln.PerpendicularToLineId = null;
                        PropagateConstraintsForDirtyWalls(vm.CurrentProject, null);
                        vm.MarkAsModified();
                        InvalidateVisual();
                    }
                }
                return true;
            }
            else if (vm.IsRemoveConstraintActive)
            {
                // Removing constraints is handed off, and the click is always consumed.
                IsRemoveConstraintActiveAction(vm, pos);
                return true;
            }

            // No tool mode is active, so the click is left to the caller.
            return false;
        }
    }
}
