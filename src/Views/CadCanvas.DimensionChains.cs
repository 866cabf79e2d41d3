/*
 * Resizes dimension chains in response to an edited dimension value, either by sliding openings
 * along a single wall or by translating a whole group of plan nodes. Both paths build undirected
 * graphs whose vertices are element ids and whose edges come from dimensions and, for node moves,
 * from walls. They flood these graphs breadth-first to split the elements into a side that stays
 * and a side that moves. After the move, opening distances, auto dimensions, follower elements and
 * dimension endpoints are brought back in line. A helper at the end removes a line from the
 * project, clears constraint references to it and optionally patches closed contours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaltaZo.Models;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        #region ==================== DIMENSION CHAIN LOGIC ====================

        /// <summary>
        /// Slides the openings of one wall so the edited dimension reaches editedDim.Value; wall
        /// nodes are never moved here. Both StartElementId and EndElementId of editedDim must have
        /// values, because Nullable.Value throws on an empty one.
        /// </summary>
        private void ResizeChainBasedOnEditedDim(DimensionModel editedDim, ProjectDocument project, OpeningModel draggedOpening, LineModel draggedLine, OpeningModel cascadedDraggedOpening, LineModel cascadedDraggedLine, double sp, double ep, double normSign)
        {
            // When a cascaded line is given it takes precedence over the directly dragged line.
            var wallLine = cascadedDraggedLine ?? draggedLine;
            if (wallLine?.StartNode == null || wallLine.EndNode == null || wallLine.Openings == null) return;

            // Arc walls measure positions by arc length and straight walls by chord length, so
            // axisSpan is the range that DistanceFromStart + Width must stay within.
            bool isArcWall = wallLine.TryGetArcMetrics(out var arcMetrics);
            double axisSpan = isArcWall ? arcMetrics.ArcLength : wallLine.ChordLength;
            
            if (axisSpan < 0.1) return;

            Guid startId = editedDim.StartElementId.Value;
            Guid endId = editedDim.EndElementId.Value;
            // Only dimensions whose two ends are both in this set (the wall's two nodes plus every
            // opening on it) take part in the chain.
            var wallIds = new HashSet<Guid> { wallLine.StartNodeId, wallLine.EndNodeId };
            var chainOpenings = new Dictionary<Guid, OpeningModel>();
            foreach (var o in wallLine.Openings)
            {
                wallIds.Add(o.Id);
                chainOpenings[o.Id] = o;
            }

            // chainGraph gets an undirected edge for every qualifying dimension, and lockedGraph
            // gets the same edge only when that dimension is locked.
            var lockedGraph = new Dictionary<Guid, HashSet<Guid>>();
            var chainGraph = new Dictionary<Guid, HashSet<Guid>>();
            foreach (Guid id in wallIds) { lockedGraph[id] = new(); chainGraph[id] = new(); }

            if (project.Dimensions != null)
            {
                foreach (var otherDim in project.Dimensions)
                {
                    // The edited dimension itself is skipped by reference and by id, and so is any
                    // dimension with a missing end.
                    if (otherDim == editedDim || otherDim.Id == editedDim.Id || !otherDim.StartElementId.HasValue || !otherDim.EndElementId.HasValue) continue;
                    
                    Guid startNode = otherDim.StartElementId.Value;
                    Guid endNode = otherDim.EndElementId.Value;

                    // Dimensions from an element to itself add no edge.
                    if (wallIds.Contains(startNode) && wallIds.Contains(endNode) && startNode != endNode)
                    {
                        chainGraph[startNode].Add(endNode);
                        chainGraph[endNode].Add(startNode);
                        
                        if (otherDim.IsLocked)
                        {
                            lockedGraph[startNode].Add(endNode);
                            lockedGraph[endNode].Add(startNode);
                        }
                    }
                }
            }

            var startLock = GetConnectedComponent(startId, lockedGraph);
            var endLock = GetConnectedComponent(endId, lockedGraph);
            var startChain = GetConnectedComponent(startId, chainGraph);
            var endChain = GetConnectedComponent(endId, chainGraph);

            // Scores rank how firmly each end is anchored: 400 if it is a wall node, 300 if locked
            // dimensions link it to a wall node, 200 if any dimensions do, and 100 otherwise. The
            // higher-scoring end stays fixed, and a tie keeps the start.
            int startScore = ScoreChainEnd(startId, startChain, startLock);
            int endScore = ScoreChainEnd(endId, endChain, endLock);

            // If the two ends are not already linked through other dimensions, the moving side is
            // searched in the full chain graph. Otherwise only locked links are followed, so the
            // search does not simply wrap around to the fixed end.
            var tempGraph = !startChain.Contains(endId) ? chainGraph : lockedGraph;
            bool useStartAsFixed = startScore >= endScore;
            if (startScore == 300 && endScore == 400) useStartAsFixed = false;

            Guid fixedNode = useStartAsFixed ? startId : endId;
            Guid movingNode = useStartAsFixed ? endId : startId;
            // Fixed and moving points are taken from the dimension's stored coordinates, matching
            // the roles chosen above.
            Point movingPt = useStartAsFixed ? new Point(editedDim.EndX, editedDim.EndY) : new Point(editedDim.StartX, editedDim.StartY);
            Point fixPt = useStartAsFixed ? new Point(editedDim.StartX, editedDim.StartY) : new Point(editedDim.EndX, editedDim.EndY);

            // delta is the signed shift along the wall axis that the moving end needs for the
            // dimension to measure editedDim.Value.
            double delta;
            if (isArcWall)
            {
                delta = GetArcResizeDelta(arcMetrics, fixPt, movingPt, editedDim.Value, sp, ep, normSign, useStartAsFixed);
            }
            else
            {
                double del_X = wallLine.EndNode.X - wallLine.StartNode.X;
                double del_Y = wallLine.EndNode.Y - wallLine.StartNode.Y;
                // The wall's unit direction is passed as (ux, uy), so the projections inside
                // GetResizeDelta are distances along the wall.
                delta = GetResizeDelta(fixPt, movingPt, editedDim.Value, del_X / axisSpan, del_Y / axisSpan, sp, ep, normSign, useStartAsFixed);
            }

            // Shifts under 0.1 are treated as no change.
            if (Math.Abs(delta) < 0.1) return;

            // Flooding from the moving node without crossing the fixed node gives every element
            // dragged along with it.
            var fixTree = GetConnectedComponent(movingNode, tempGraph, fixedNode);
            // A set that reaches a wall node would require moving the wall end, which this method
            // does not do. In that case locked links alone are tried, and if they also reach a
            // wall node only the moving node itself is pulled.
            if(fixTree.Contains(wallLine.StartNodeId) || fixTree.Contains(wallLine.EndNodeId))
            {
                var alt0 = GetConnectedComponent(movingNode, lockedGraph, fixedNode);
                if (!alt0.Contains(wallLine.StartNodeId) && !alt0.Contains(wallLine.EndNodeId)) fixTree = alt0;
                else fixTree = new HashSet<Guid> { movingNode };
            }

            // Only ids that are openings of this wall map to models; wall node ids in the set are
            // dropped here.
            var openingsToPull = fixTree.Where(chainOpenings.ContainsKey).Select(id => chainOpenings[id]).ToList();
            if (openingsToPull.Count == 0) return;

            double minDelta = double.MinValue;
            double maxDelta = double.MaxValue;

            // The allowed shift is the intersection of each opening's room: for axisSpan 500 and
            // an opening at 100 with width 80, delta must lie in [-100, 320].
            foreach (var o in openingsToPull)
            {
                minDelta = Math.Max(minDelta, -o.DistanceFromStart);
                maxDelta = Math.Min(maxDelta, axisSpan - o.Width - o.DistanceFromStart);
            }

            // One shared clamped delta, rounded to 0.1, moves every pulled opening by the same
            // amount, so their spacing to each other is kept.
            double clampedDelta = Math.Round(Math.Clamp(delta, minDelta, maxDelta), 1);
            if (Math.Abs(clampedDelta) < 0.1) return;

            foreach (var o in openingsToPull)
            {
                double oldDist = o.DistanceFromStart;
                double nextDist = oldDist + clampedDelta;
                // Each opening is clamped once more after rounding, and the change actually
                // applied is what gets passed on to followers.
                double limitedDist = Math.Max(0, Math.Min(axisSpan - o.Width, Math.Round(nextDist, 1)));
                o.DistanceFromStart = limitedDist;
                SyncAutoDimensionsForElement(o, project);
                this.ProcessFollowerDrag(o.Id, wallLine, limitedDist - oldDist, project);
            }

            // Local function that reads wallLine from the enclosing method; its result is only
            // compared between the two ends.
            int ScoreChainEnd(Guid nodeId, HashSet<Guid> chain, HashSet<Guid> locked)
            {
                if (nodeId == wallLine.StartNodeId || nodeId == wallLine.EndNodeId) return 400;
                if (locked.Contains(wallLine.StartNodeId) || locked.Contains(wallLine.EndNodeId)) return 300;
                if (chain.Contains(wallLine.StartNodeId) || chain.Contains(wallLine.EndNodeId)) return 200;
                return 100;
            }
        }

        /// <summary>
        /// Gets the along-axis change of the moving point p, relative to fixed point p0, that makes
        /// |p - p0| equal targetLen while keeping the perpendicular offset. tDot is the along-axis
        /// separation and dHypSq is the squared perpendicular offset. Example: p0 (0,0), p (30,40),
        /// axis (1,0), target 85 gives tDot 30 and dHypSq 1600. rootT is then sqrt(7225 - 1600) =
        /// 75, so the result is 45.
        /// </summary>
        private static double GetResizeDelta(Point p0, Point p, double targetLen, double ux, double uy, double sp, double ep, double normSign, bool useStartAsFixed)
        {
            double dx = p.X - p0.X;
            double dy = p.Y - p0.Y;
            double tDot = dx * ux + dy * uy;
            double dHypSq = Math.Max(0, dx * dx + dy * dy - tDot * tDot);
            
            // The target can only be reached when it exceeds the perpendicular offset; the +1
            // margin keeps rootT away from zero.
            if (targetLen * targetLen > dHypSq + 1.0) 
            {
                double rootT = Math.Sqrt(targetLen * targetLen - dHypSq);
                // The current side of the separation is kept. When the two points line up across
                // the axis, the sign comes from projecting (sp, ep) on the axis, flipped when the
                // end point is fixed.
                double primerJugada = Math.Abs(tDot) > 0.001 ? Math.Sign(tDot) : (useStartAsFixed ? Math.Sign(sp * ux + ep * uy) : -Math.Sign(sp * ux + ep * uy));
                // A zero projection falls back to the positive direction.
                if (primerJugada == 0) primerJugada = 1;
                return primerJugada * rootT - tDot;
            }
            
            // When the length cannot be reached, the result is (sp, ep) scaled by normSign and
            // projected on the axis, negated when the end point is fixed.
            double decomp = (sp * normSign) * ux + (ep * normSign) * uy;
            return useStartAsFixed ? decomp : -decomp;
        }

        /// <summary>
        /// Arc counterpart of GetResizeDelta. The caller passes the fixed point as startPoint and
        /// the moving point as p, so distFixToCenter actually measures the moving point.
        /// </summary>
        private static double GetArcResizeDelta(ArcCircleMetrics arcMetrics, Point startPoint, Point p, double targetLen, double sp, double ep, double normSign, bool useStartAsFixed)
        {
            double distFixToCenter = Math.Sqrt(Math.Pow(p.X - arcMetrics.Center.X, 2) + Math.Pow(p.Y - arcMetrics.Center.Y, 2));
            double distStartToCenter = Math.Sqrt(Math.Pow(startPoint.X - arcMetrics.Center.X, 2) + Math.Pow(startPoint.Y - arcMetrics.Center.Y, 2));

            // Both points must lie more than 10 units from the center, which keeps the cosine
            // denominator away from zero.
            if (distFixToCenter > 10 &&
                distStartToCenter > 10)
            {
                // The law of cosines gives the cosine of the central angle whose chord between the
                // two radii equals targetLen. Example: both radii 100 and target 100 give 0.5, an
                // angle of pi/3. Outside [-1, 1] no such angle exists and the tangent fallback
                // runs.
                double cosTwoAlpha = (distFixToCenter * distFixToCenter + distStartToCenter * distStartToCenter - targetLen * targetLen) / (2 * distFixToCenter * distStartToCenter);
                if (cosTwoAlpha >= -1 && cosTwoAlpha <= 1)
                {
                    double startAngle = Math.Atan2(startPoint.Y - arcMetrics.Center.Y, startPoint.X - arcMetrics.Center.X);
                    double fixAngle = Math.Atan2(p.Y - arcMetrics.Center.Y, p.X - arcMetrics.Center.X);
                    double halfAlpha = Math.Acos(Math.Clamp(cosTwoAlpha, -1, 1));

                    // The target lies at that angle on either side of the fixed point. The
                    // candidate nearer the moving point's current angle is chosen, so the smallest
                    // rotation is used.
                    double targetAFirst = startAngle + halfAlpha;
                    double targetBFirst = startAngle - halfAlpha;

                    double differenceA = Math.Abs(NormalizeAngle(targetAFirst - fixAngle));
                    double differenceB = Math.Abs(NormalizeAngle(targetBFirst - fixAngle));
                    double targetAngle = differenceA <= differenceB ? targetAFirst : targetBFirst;
                    double deltaAngle = NormalizeAngle(targetAngle - fixAngle);
                    // Angle times radius is an arc distance; SagittaSign turns the rotation
                    // direction into a direction along the wall.
                    return arcMetrics.SagittaSign * deltaAngle * arcMetrics.Radius;
                }
            }

            // Fallback: the moving point is projected onto the arc, and the tangent there replaces
            // the straight axis in the same (sp, ep) projection used by GetResizeDelta.
            if (ArcGeometryHelper.TryProjectOntoArc(arcMetrics, p, 500, out var arcDistance, out _, out _))
            {
                var (tx, ty) = arcMetrics.GetTangentAtDistance(arcDistance);
                double decomp = (sp * normSign) * tx + (ep * normSign) * ty;
                return useStartAsFixed ? decomp : -decomp;
            }

            // Returning 0 makes the caller stop, because it ignores deltas under 0.1.
            return 0;
        }

        /// <summary>
        /// Wraps an angle into [-pi, pi). C# % keeps the dividend's sign, hence the correction.
        /// Example: 3pi/2 gives (5pi/2) % 2pi = pi/2, which becomes -pi/2.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            double result = (angle + Math.PI) % (2 * Math.PI);
            if (result < 0) result += 2 * Math.PI;
            return result - Math.PI;
        }

        /// <summary>
        /// Moves plan nodes rather than openings: one side of the edited element's chain is
        /// translated by (dx, dy) times sign or its opposite. Walls with one moving end stretch,
        /// and their openings are then repositioned.
        /// </summary>
        private void ResizeChainBasedOnEditedElement(DimensionModel editedDim, ProjectDocument project, List<LineModel> allLines, double dx, double dy, double sign)
        {
            if (project.Nodes == null) return;
            
            // The dimension's own plane is used when set; otherwise the active plane decides which
            // lines, nodes and dimensions are involved.
            Guid? dragPlaneId = editedDim.PlaneId != Guid.Empty ? editedDim.PlaneId : GetActivePlaneId(project);
            List<LineModel> activeLines = allLines.Where(l => IsPlaneMatch(l.PlaneId, dragPlaneId, project)).ToList();
            var nodesById = project.Nodes
                .Where(node => IsPlaneMatch(node.PlaneId, dragPlaneId, project))
                .ToDictionary(node => node.Id, node => node);
            if (nodesById.Count == 0) return;

            HashSet<Guid> nodesStartSet = FindChainNodes(project, activeLines, true);
            HashSet<Guid> nodesEndSet = FindChainNodes(project, activeLines, false);
            // Without seed nodes on both sides there is nothing to separate, so nothing moves.
            if (nodesStartSet.Count == 0 || nodesEndSet.Count == 0) return;

            // chainGraph links both ends of each straight wall whose unit direction projects onto
            // (dx, dy) below 0.85. Such walls are carried rigidly with their nodes, while walls
            // running along the move stay unlinked so they can stretch. Arcs are never linked.
            var chainGraph = nodesById.Keys.ToDictionary(id => id, _ => new HashSet<Guid>());
            foreach (var line in activeLines)
            {
                if (line.IsArc || !nodesById.TryGetValue(line.StartNodeId, out var startNode) || !nodesById.TryGetValue(line.EndNodeId, out var endNode)) continue;

                double lineLength = Math.Sqrt(Math.Pow(endNode.X - startNode.X, 2) + Math.Pow(endNode.Y - startNode.Y, 2));
                if (lineLength < 0.1) continue;

                double ux = (endNode.X - startNode.X) / lineLength;
                double uy = (endNode.Y - startNode.Y) / lineLength;

                if (Math.Abs(ux * dx + uy * dy) < 0.85)
                {
                    chainGraph[startNode.Id].Add(endNode.Id);
                    chainGraph[endNode.Id].Add(startNode.Id);
                }
            }

            var nodesStart = GetConnectedComponent(nodesStartSet, chainGraph);
            var nodesEnd = GetConnectedComponent(nodesEndSet, chainGraph);

            // If rigid walls join the two sides, the components are useless for choosing a side,
            // so the raw seed sets are used instead.
            if (nodesStart.Overlaps(nodesEnd))
            {
                nodesStart = new HashSet<Guid>(nodesStartSet);
                nodesEnd = new HashSet<Guid>(nodesEndSet);
            }

            // Both graphs start as copies of the wall graph: lockedGraph then gains locked
            // dimensions only, and allDimChainGraph gains every dimension. The count maps record,
            // per node, how many locked and unlocked dimensions end there.
            var lockedGraph = chainGraph.ToDictionary(pair => pair.Key, pair => new HashSet<Guid>(pair.Value));
            var allDimChainGraph = chainGraph.ToDictionary(pair => pair.Key, pair => new HashSet<Guid>(pair.Value));
            var allDimLockCounts = new Dictionary<Guid, int>();
            var allDimChainCounts = new Dictionary<Guid, int>();

            if (project.Dimensions != null)
            {
                foreach (var otherDim in project.Dimensions)
                {
                    if (otherDim == editedDim || otherDim.Id == editedDim.Id || !IsPlaneMatch(otherDim.PlaneId, dragPlaneId, project) || !otherDim.StartElementId.HasValue || !otherDim.EndElementId.HasValue || !nodesById.ContainsKey(otherDim.StartElementId.Value) || !nodesById.ContainsKey(otherDim.EndElementId.Value)) continue;

                    double otherDx = otherDim.EndX - otherDim.StartX;
                    double otherDy = otherDim.EndY - otherDim.StartY;
                    double length = Math.Sqrt(otherDx * otherDx + otherDy * otherDy);
                    // Only dimensions whose own direction projects onto (dx, dy) at 0.85 or more
                    // are counted, that is, dimensions measuring along the edit.
                    if (length < 0.1 || Math.Abs(otherDx / length * dx + otherDy / length * dy) < 0.85) continue;

                    Guid start = otherDim.StartElementId.Value;
                    Guid end = otherDim.EndElementId.Value;

                    if (otherDim.IsLocked)
                    {
                        allDimLockCounts[start] = allDimLockCounts.GetValueOrDefault(start) + 1;
                        allDimLockCounts[end] = allDimLockCounts.GetValueOrDefault(end) + 1;
                        lockedGraph[start].Add(end);
                        lockedGraph[end].Add(start);
                    }
                    else
                    {
                        allDimChainCounts[start] = allDimChainCounts.GetValueOrDefault(start) + 1;
                        allDimChainCounts[end] = allDimChainCounts.GetValueOrDefault(end) + 1;
                    }

                    allDimChainGraph[start].Add(end);
                    allDimChainGraph[end].Add(start);
                }
            }

            // Each side's candidate set is flooded without entering the other side's nodes.
            var startLockedCandidate = GetConnectedComponent(nodesStart, allDimChainGraph, nodesEnd);
            var endLockedCandidate = GetConnectedComponent(nodesEnd, allDimChainGraph, nodesStart);

            HashSet<Guid> finalNodesStart, finalNodesEnd;
            // Three tiers: if walls plus all dimensions keep the sides apart, the full components
            // are used. Otherwise, if walls plus locked dimensions keep them apart, the locked
            // components are used. Failing both, only the wall-connected sets remain.
            if (!GetConnectedComponent(nodesStart, allDimChainGraph, null).Overlaps(nodesEnd))
            {
                finalNodesStart = startLockedCandidate;
                finalNodesEnd = endLockedCandidate;
            }
            else if (!GetConnectedComponent(nodesStart, lockedGraph, null).Overlaps(nodesEnd))
            {
                finalNodesStart = GetConnectedComponent(nodesStart, lockedGraph, nodesEnd);
                finalNodesEnd = GetConnectedComponent(nodesEnd, lockedGraph, nodesStart);
            }
            else
            {
                finalNodesStart = nodesStart;
                finalNodesEnd = nodesEnd;
            }

            // The side that scores at least as high in GetConnectedNodesCount stays put, with ties
            // keeping the start side; the other side moves.
            bool keepStart = GetConnectedNodesCount(finalNodesStart, allDimLockCounts, allDimChainCounts) >= GetConnectedNodesCount(finalNodesEnd, allDimLockCounts, allDimChainCounts);
            var movingNodes = keepStart ? finalNodesEnd : finalNodesStart;
            // When the start side moves, the sign is inverted so the edited dimension still
            // changes in the requested direction.
            double moveSignForChain = keepStart ? sign : -sign;
            double moveDxForChain = dx * moveSignForChain;
            double moveDyForChain = dy * moveSignForChain;

            // Spans are captured before any node moves. Only walls with exactly one moving end
            // change length, so ProcessWallResizeResult needs the old span to compute the change.
            var resizedWalls = new List<(LineModel Line, double PreviousSpan, bool StartMoved, bool EndMoved)>();
            foreach (var line in activeLines)
            {
                if (line.StartNode == null || line.EndNode == null) continue;
                
                bool startNodeMoves = movingNodes.Contains(line.StartNodeId);
                bool endNodeMoves = movingNodes.Contains(line.EndNodeId);
                if (startNodeMoves != endNodeMoves) resizedWalls.Add((line, line.WallSpanLength, startNodeMoves, endNodeMoves));
            }

            foreach (var id in movingNodes)
            {
                if (nodesById.TryGetValue(id, out var node))
                {
                    // Moved node coordinates are rounded to 0.1.
                    node.X = Math.Round(node.X + moveDxForChain, 1);
                    node.Y = Math.Round(node.Y + moveDyForChain, 1);
                }
            }

            foreach (var line in activeLines)
            {
                // An arc whose end moved has a new chord, so its sagitta and derived arc data must
                // be recomputed.
                if (line.IsArc && (movingNodes.Contains(line.StartNodeId) || movingNodes.Contains(line.EndNodeId)))
                {
                    // Ensure sagitta stays legal and sync calculated arc properties.
                    line.ArcSagitta = ArcGeometryHelper.ClampSagittaToMaxSweep(line.ChordLength, line.ArcSagitta, 300.0);
                    line.RefreshArcCalculatedProperties();
                }
            }

            // Openings on walls whose ends both moved travel rigidly and only need their dimension
            // endpoints shifted; stretched walls are handled next with the spans recorded earlier.
            TransposeAttachedOpenings(project, movingNodes, moveDxForChain, moveDyForChain, activeLines);
            ProcessWallResizeResult(project, resizedWalls, chainGraph);
            // The cache is emptied once nodes and openings have changed.
            _chainResizeCache.Clear();
        }

        /// <summary>
        /// For each stretched wall, decides per opening whether it keeps its world position or
        /// follows the moved end. The choice depends on which end's rigid group its dimensions
        /// connect to.
        /// </summary>
        private void ProcessWallResizeResult(ProjectDocument p, List<(LineModel Line, double PreviousSpan, bool StartMoved, bool EndMoved)> resizedWalls, Dictionary<Guid, HashSet<Guid>> chainGraph)
        {
            if (resizedWalls.Count == 0) return;

            foreach (var (line, previousSpan, startMoved, endMoved) in resizedWalls)
            {
                if (line.StartNode == null || line.EndNode == null || line.Openings == null || line.Openings.Count == 0) continue;

                double newSpan = line.WallSpanLength;
                double wallDelta = newSpan - previousSpan;
                // Walls shorter than 1 unit or whose span changed by less than 0.1 are left alone.
                if (newSpan < 1 || Math.Abs(wallDelta) < 0.1) continue;

                double lineDx = line.EndNode.X - line.StartNode.X;
                double lineDy = line.EndNode.Y - line.StartNode.Y;
                // The length is floored at 1 so the unit direction never divides by a near-zero
                // value.
                double spanLength = Math.Max(1, Math.Sqrt(lineDx * lineDx + lineDy * lineDy));
                double spanUx = lineDx / spanLength;
                double spanUy = lineDy / spanLength;

                // Despite the names, these are components of the wall-rigidity graph passed in
                // from ResizeChainBasedOnEditedElement, not of locked dimensions.
                var startLock = GetConnectedComponent(line.StartNodeId, chainGraph);
                var endLock = GetConnectedComponent(line.EndNodeId, chainGraph);

                foreach (var op in line.Openings)
                {
                    double oldDist = op.DistanceFromStart;
                    // preservedDist is the distance that keeps the opening fixed in the world.
                    // When the start moved outward by wallDelta, the distance must grow by the
                    // same amount; when the end moved, it stays unchanged.
                    double preservedDist = startMoved ? oldDist + wallDelta : oldDist;
                    bool autoDimAtStart = false;
                    bool autoDimAtEnd = false;

                    if (p.Dimensions != null)
                    {
                        foreach (var d in p.Dimensions)
                        {
                            // For each dimension touching the opening, otherId is the element at
                            // its other end.
                            Guid? otherId = d.StartElementId == op.Id ? d.EndElementId : d.EndElementId == op.Id ? d.StartElementId : null;
                            if (otherId.HasValue)
                            {
                                if (startLock.Contains(otherId.Value)) autoDimAtStart = true;
                                if (endLock.Contains(otherId.Value)) autoDimAtEnd = true;
                            }
                        }
                    }

                    // Start moved: the opening stays fixed in the world unless it is dimensioned
                    // only to the start side, in which case it rides with the start. End moved: it
                    // rides with the end only when it is dimensioned to the end side and not the
                    // start side. Example: a wall grows from 400 to 450 at its start, and an
                    // undimensioned opening at 100 becomes 150.
                    double adjustedDist = oldDist;
                    if (startMoved && !endMoved)
                    {
                        if (!autoDimAtStart || autoDimAtEnd) adjustedDist = oldDist + wallDelta;
                    }
                    else if (endMoved && !startMoved)
                    {
                        if (autoDimAtEnd && !autoDimAtStart) adjustedDist = oldDist + wallDelta;
                    }

                    // The opening is clamped to fit inside the new span, and an opening wider than
                    // the wall is held at 0.
                    double allowedMax = Math.Max(0, newSpan - op.Width);
                    double finalDist = Math.Round(Math.Clamp(adjustedDist, 0, allowedMax), 1);
                    op.DistanceFromStart = finalDist;
                    SyncAutoDimensionsForElement(op, p);

                    // Arc walls pass the distance change to followers and skip the straight-line
                    // shift of dimension endpoints below.
                    if (line.IsArc)
                    {
                        ProcessFollowerDrag(op.Id, line, finalDist - oldDist, p);
                        continue;
                    }

                    // actualOpeningDx is how far the opening moved along the wall relative to
                    // staying put in the world. Dimension endpoints attached to it are shifted by
                    // that vector along the wall direction.
                    double actualOpeningDx = finalDist - preservedDist;

                    if (Math.Abs(actualOpeningDx) > 0.1 && p.Dimensions != null)
                    {
                        double op_dUx = spanUx * actualOpeningDx;
                        double op_dUy = spanUy * actualOpeningDx;
                        
                        foreach (var d in p.Dimensions)
                        {
                            if (d.StartElementId == op.Id) 
                            { 
                                d.StartX += op_dUx; 
                                d.StartY += op_dUy; 
                            }
                            if (d.EndElementId == op.Id) 
                            { 
                                d.EndX += op_dUx; 
                                d.EndY += op_dUy; 
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first search from one node. The start is always in the result, even when it is
        /// missing from the graph or equal to forbidden. The forbidden node is never added as a
        /// neighbor, so the search cannot pass through it.
        /// </summary>
        private static HashSet<Guid> GetConnectedComponent(Guid startId, Dictionary<Guid, HashSet<Guid>> graph, Guid? forbidden = null)
        {
            var res = new HashSet<Guid> { startId };
            if (!graph.ContainsKey(startId)) return res;
            
            Queue<Guid> queue = new Queue<Guid>();
            queue.Enqueue(startId);
            
            while(queue.Count > 0)
            {
                Guid curr = queue.Dequeue();
                if (graph.TryGetValue(curr, out var neighbors))
                {
                    foreach (var n in neighbors)
                    {
                        if (forbidden.HasValue && n == forbidden.Value) continue;
                        if (res.Add(n)) queue.Enqueue(n);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Multi-source breadth-first search. Unlike the single-node version, seeds that are in
        /// forbidden are left out of the result, and an empty start set gives an empty result.
        /// </summary>
        private static HashSet<Guid> GetConnectedComponent(HashSet<Guid> startSet, Dictionary<Guid, HashSet<Guid>> graph, HashSet<Guid>? forbidden = null)
        {
            var res = new HashSet<Guid>();
            var queue = new Queue<Guid>();
            
            foreach(var s in startSet)
            {
                if (forbidden != null && forbidden.Contains(s)) continue;
                if (res.Add(s)) queue.Enqueue(s);
            }
            
            while(queue.Count > 0)
            {
                Guid curr = queue.Dequeue();
                if (graph.TryGetValue(curr, out var neighbors))
                {
                    foreach (var n in neighbors)
                    {
                        if (forbidden != null && forbidden.Contains(n)) continue;
                        if (res.Add(n)) queue.Enqueue(n);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Openings on walls whose two ends both move are translated with the wall, and their
        /// distance from start is unchanged. Only the dimension endpoints attached to them are
        /// shifted by (dx, dy).
        /// </summary>
        private static void TransposeAttachedOpenings(ProjectDocument p, HashSet<Guid> movingNodes, double dx, double dy, List<LineModel> allLines)
        {
            if (p.Dimensions == null || movingNodes.Count == 0) return;
            
            HashSet<Guid> attachedOpenings = new HashSet<Guid>();
            
            foreach (var line in allLines)
            {
                if (line.Openings == null) continue;
                // Walls with just one moving end are skipped here; their openings are handled by
                // ProcessWallResizeResult.
                if (movingNodes.Contains(line.StartNodeId) && movingNodes.Contains(line.EndNodeId))
                {
                    foreach (var op in line.Openings)
                    {
                        attachedOpenings.Add(op.Id);
                    }
                }
            }

            if (attachedOpenings.Count == 0) return;

            foreach (var d in p.Dimensions)
            {
                if (d.StartElementId.HasValue && attachedOpenings.Contains(d.StartElementId.Value))
                {
                    d.StartX += dx;
                    d.StartY += dy;
                }
                if (d.EndElementId.HasValue && attachedOpenings.Contains(d.EndElementId.Value))
                {
                    d.EndX += dx;
                    d.EndY += dy;
                }
            }
        }

        #endregion

        #region ==================== AUXILIARY LOGIC ====================

        /// <summary>
        /// Removes a line and clears any parallel, perpendicular or equal-length references to it
        /// from the remaining lines. _isLoading is held raised while the collections are edited.
        /// </summary>
        private void RemoveLineFromContent(ProjectDocument project, LineModel lineToRemove, bool updateClosedContours = false, LineModel replacementInContours = null)
        {
            if (project == null || lineToRemove == null) return;

            _isLoading = true;

            project.Lines.Remove(lineToRemove);
            
            foreach (var l in project.Lines)
            {
                if (l.ParallelToLineId == lineToRemove.Id) l.ParallelToLineId = null;
                if (l.PerpendicularToLineId == lineToRemove.Id) l.PerpendicularToLineId = null;
                if (l.EqualLengthToLineId == lineToRemove.Id) l.EqualLengthToLineId = null;
            }
            
            // Contours are only touched when the caller asks for it.
            if (updateClosedContours && project.Contours != null)
            {
                foreach (var contour in project.Contours)
                {
                    if (contour.Lines != null)
                    {
                        bool changed = false;
                        // The index runs backwards so RemoveAt does not shift entries that have
                        // not been visited yet.
                        for (int i = contour.Lines.Count - 1; i >= 0; i--)
                        {
                            if (contour.Lines[i].Id == lineToRemove.Id)
                            {
                                if (replacementInContours != null)
                                {
                                    // The replacement takes the removed line's place only if the
                                    // contour does not already hold it; otherwise the entry is
                                    // just removed, so no line appears twice.
                                    bool replacementExists = contour.Lines.Any(l => l.Id == replacementInContours.Id);
                                    if (!replacementExists)
                                    {
                                        contour.Lines[i] = replacementInContours;
                                    }
                                    else
                                    {
                                        contour.Lines.RemoveAt(i);
                                    }
                                }
                                else
                                {
                                    contour.Lines.RemoveAt(i);
                                }
                                changed = true;
                            }
                        }
                        // Closure is re-validated only for contours that actually lost or swapped
                        // a line.
                        if (changed)
                        {
                            contour.ValidateClosure();
                        }
                    }
                }
            }

            _isLoading = false;
        }

        #endregion
    }
}
