/*
 * Classifies each node of a project by how many visible masonry walls meet at it, and fixes the
 * order in which contours are later processed. The constructor sorts the contours and then fills
 * NodeTopologies, with one entry per node that touches at least one qualifying line. Two sets of
 * processed line ids and node ids are shared by every caller of the same instance. They only grow
 * through MarkAsProcessed, so callers can skip work already done elsewhere in the building. A null
 * project gives an empty contour list and no topologies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaZo.Models;

namespace DaltaZo.Services.MasonryGeneration
{
    public class NodeTopologyInfo
    {
        public NodeModel Node { get; set; } = default!;
        public JunctionType Type { get; set; }
        public List<LineModel> ConnectedLines { get; set; } = new();
    }

    /// <summary>
    /// Строит карту топологии здания, упорядочивая контуры.
    /// Контуры с балконными ограждениями идут последними.
    /// </summary>
    public class BuildingTopologyMap
    {
        private readonly HashSet<Guid> _globalProcessedNodes = new();
        private readonly HashSet<Guid> _globalProcessedLines = new();
        
        /// <summary>
        /// Keyed by node id. Nodes with no qualifying connected line are left out, so lookups must
        /// allow for a missing key.
        /// </summary>
        public Dictionary<Guid, NodeTopologyInfo> NodeTopologies { get; private set; } = new();
        private readonly List<ContourModel> _sortedContours;
        
        /// <summary>
        /// Сортирует контуры: ограждения последними, затем по типу и порядку внутри типа.
        /// </summary>
        public BuildingTopologyMap(ProjectDocument project)
        {
            if (project == null)
            {
                _sortedContours = new List<ContourModel>();
                return;
            }
            
            // Contours that hold any balcony railing line go after all the others. Within each
            // group the order is by ContourType, then OrderInType. A null Contours list gives an
            // empty list.
            _sortedContours = project.Contours?
                .OrderBy(c => c.Lines != null && c.Lines.Any(l => l != null && l.IsBalconyRailing) ? 1 : 0) // Railings last
                .ThenBy(c => c.ContourType)
                .ThenBy(c => c.OrderInType)
                .ToList() ?? new List<ContourModel>();

            BuildNodeTopologies(project);
        }

        private void BuildNodeTopologies(ProjectDocument? p)
        {
            if (p?.Nodes == null) return;

            // Lines from the project list are taken first, then lines reachable only through
            // contours. The id set keeps the first object seen for each id, so a shared line is
            // counted once per node.
            var visibleConstructiveLines = new List<LineModel>();
            var seenLineIds = new HashSet<Guid>();

            if (p.Lines != null)
            {
                foreach (var l in p.Lines)
                {
                    if (l == null || !l.IsVisible || l.IsAuxiliary || !l.IsMasonryWall)
                        continue;
                    if (seenLineIds.Add(l.Id))
                        visibleConstructiveLines.Add(l);
                }
            }

            if (p.Contours != null)
            {
                foreach (var c in p.Contours)
                {
                    if (c?.Lines == null) continue;
                    foreach (var l in c.Lines)
                    {
                        if (l == null || !l.IsVisible || l.IsAuxiliary || !l.IsMasonryWall)
                            continue;
                        if (seenLineIds.Add(l.Id))
                            visibleConstructiveLines.Add(l);
                    }
                }
            }

            foreach (var node in p.Nodes)
            {
                // A line touches the node if either of its end ids matches. Plane ids must agree
                // unless either side has an empty plane id, which then matches any plane.
                var connectedLines = visibleConstructiveLines.Where(l =>
                        (l.StartNodeId == node.Id || l.EndNodeId == node.Id) &&
                        (
                            node.PlaneId == System.Guid.Empty ||
                            l.PlaneId == System.Guid.Empty ||
                            l.PlaneId == node.PlaneId
                        ))
                    .ToList();

                if (connectedLines.Count == 0) continue;

                // Мегаблоки и обычные кирпичи не должны стыковаться напрямую в угле (смешанный угол недопустим)
                if (connectedLines.Any(l => l.BlockSystem == WallBlockSystem.MegaBlock) &&
                    connectedLines.Any(l => l.BlockSystem != WallBlockSystem.MegaBlock))
                {
                    // When mega block walls and walls of another system meet at one node, only the
                    // mega block walls are kept, and the node is classified as if the others were
                    // absent. For example, two mega walls plus one brick wall give a two-wall
                    // node, not a tee.
                    connectedLines = connectedLines.Where(l => l.BlockSystem == WallBlockSystem.MegaBlock).ToList();
                }

                var info = new NodeTopologyInfo { Node = node, ConnectedLines = connectedLines };
                
                if (connectedLines.Count == 1)
                {
                    info.Type = JunctionType.Straight; // Endpoint
                }
                else if (connectedLines.Count == 2)
                {
                    var l1 = connectedLines[0];
                    var l2 = connectedLines[1];

                    // Any arc at a two-wall node makes it a corner without checking the angle.
                    if (l1.IsArc || l2.IsArc)
                    {
                        info.Type = JunctionType.CornerL; // Curvilinear
                    }
                    else
                    {
                        var v1 = GetDirection(l1, node);
                        var v2 = GetDirection(l2, node);
                        
                        // A near-zero direction is left unnormalized, so the dot product comes out
                        // near zero and the node is classified as a corner.
                        if (v1.LengthSquared > 1e-9) v1.Normalize();
                        if (v2.LengthSquared > 1e-9) v2.Normalize();

                        // Скалярное произведение двух направлений, выходящих из узла
                        double dot = v1.X * v2.X + v1.Y * v2.Y;

                        // dot = -1 означает, что это одна сплошная прямая (стены
                        // направлены в противоположные стороны). Это Straight, а не угол!
                        if (Math.Abs(dot + 1.0) < 0.05) // Угол близок к 180 градусам
                        {
                            // The tolerance accepts a dot below -0.95, that is, walls within about
                            // 18 degrees of a straight continuation. Two perpendicular walls give
                            // a dot of 0 and become CornerL.
                            info.Type = JunctionType.Straight;
                        }
                        else
                        {
                            info.Type = JunctionType.CornerL;
                        }
                    }
                }
                else if (connectedLines.Count == 3)
                {
                    info.Type = JunctionType.TeeJunction;
                }
                else if (connectedLines.Count >= 4)
                {
                    // Four or more walls all count as a cross, whatever their angles.
                    info.Type = JunctionType.CrossX;
                }

                NodeTopologies[node.Id] = info;
            }
        }

        /// <summary>
        /// The ray runs from the node into each wall, so both vectors point away from the node.
        /// That is why a straight run gives a dot near -1.
        /// </summary>
        private static Vector GetDirection(LineModel line, NodeModel node) =>
            ArcCornerResolver.GetRayFromNodeIntoWall(line, node);

        /// <summary>
        /// Returns the internal list itself, so changes made by a caller affect later calls.
        /// </summary>
        public List<ContourModel> GetSortedContours() => _sortedContours;

        public bool IsLineProcessed(Guid lineId) => _globalProcessedLines.Contains(lineId);

        public bool IsNodeProcessed(Guid nodeId) => _globalProcessedNodes.Contains(nodeId);

        /// <summary>
        /// Отмечает линию и узел как обработанные.
        /// </summary>
        public void MarkAsProcessed(Guid lineId, Guid nodeId)
        {
            // The two ids are recorded independently. The sets are never cleared, so a marked line
            // or node stays processed for the life of this map.
            _globalProcessedLines.Add(lineId);
            _globalProcessedNodes.Add(nodeId);
        }
    }
}
