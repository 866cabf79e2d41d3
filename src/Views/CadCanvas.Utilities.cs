/*
 * Utility members of the CAD canvas. They split a line at a point, snapping onto a nearby node on
 * the same plane. They draw door leaves with their swing arcs, route deletes from the context
 * menu, and manage focus for the inline dimension editor. They also test lines and dimensions
 * against the current drag, hover or moving-opening state. Finally, they format lengths, score
 * walls to rank them, and describe hit regions and wall ends, whose corner points can be read and
 * written through a wall polygon info.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using DaltaZo.Core;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.ViewModels;
using BlockSystem = DaltaZo.Models.WallBlockSystem;

namespace DaltaZo.Views
{
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Returns null if the line has no start or end node, the plane is null, or there is no
        /// current project. For an arc, the split point computed by ComputeSplitArcs is used
        /// instead of the click point. It is rounded to 0.1, and any node on the same plane within
        /// 1.5 on each axis is reused. For example, (100.04, 50.96) becomes (100.0, 51.0) and
        /// reuses a node at (101.2, 51.0). Straight lines go through GetOrCreateNode instead.
        /// </summary>
        private Models.NodeModel SplitLineAt(Models.LineModel line, Point point, Models.PlaneModel plane)
        {
            if (line?.StartNode == null || line?.EndNode == null || plane == null) return null;
            var viewModel = (DataContext as MainViewModel);
            if (viewModel == null || viewModel.CurrentProject == null) return null;

            Models.NodeModel node;
            if (line.TryGetArcMetrics(out var arc) &&
                ArcGeometryHelper.ComputeSplitArcs(in arc, point, out _, out _, out _, out var splitPoint))
            {
                var x = Math.Round(splitPoint.X, 1);
                var y = Math.Round(splitPoint.Y, 1);
                node = viewModel.CurrentProject.Nodes.FirstOrDefault(n => n.PlaneId == plane.Id && Math.Abs(n.X - x) <= 1.5 && Math.Abs(n.Y - y) <= 1.5);
                if (node == null)
                {
                    node = new Models.NodeModel { X = x, Y = y, PlaneId = plane.Id, Plane = plane };
                    viewModel.CurrentProject.Nodes.Add(node);
                    viewModel.MarkAsModified();
                }
            }
            else
            {
                node = GetOrCreateNode(point.X, point.Y, plane);
            }
            // The split happens only when the line's plane matches. The node is still returned
            // either way, so callers may get a node without a split.
            if (node != null && IsPlaneMatch(line.PlaneId, plane.Id, viewModel.CurrentProject))
            {
                SplitLine(line, node, viewModel.CurrentProject);
                ResolveProjectLinks(viewModel.CurrentProject);
            }
            return node;
        }

        /// <summary>
        /// Matches a line attached by either end to either dragged node; both _draggedFirstNode and
        /// _draggedSecondNode must be set.
        /// </summary>
        private bool TouchesDraggedNodes(LineModel line) => line.StartNodeId == _draggedFirstNode.Id || line.EndNodeId == _draggedFirstNode.Id || line.StartNodeId == _draggedSecondNode.Id || line.EndNodeId == _draggedSecondNode.Id;

        /// <summary>
        /// The leaf direction is the closed direction flipped by side, rotated toward the open
        /// direction by openAngle. The tip is hinge + (dir·cos + open·sin)·scale, so scale sets the
        /// leaf length in screen units.
        /// </summary>
        private static void DrawDoorLeaf(Point hinge, double side, double scale, DrawingContext dc, Pen leafPen, Pen swingPen, OpeningModel door, double closedX, double closedY, double openX, double openY)
        {
            const double openAngle = 0.6632251157578452;
            double dirX = closedX * side, dirY = closedY * side;
            Point tip = new Point(hinge.X + (dirX * Math.Cos(openAngle) + openX * Math.Sin(openAngle)) * scale, hinge.Y + (dirY * Math.Cos(openAngle) + openY * Math.Sin(openAngle)) * scale);
            dc.DrawLine(leafPen, hinge, tip);
            // A balcony door gets an extra inner line from 16% to 86% along the leaf, and only
            // when scale exceeds 8.
            if (door.DoorKind == DoorKind.Balcony && scale > 8)
            {
                Point innerStart = new Point(hinge.X + (tip.X - hinge.X) * 0.16, hinge.Y + (tip.Y - hinge.Y) * 0.16);
                Point innerEnd = new Point(hinge.X + (tip.X - hinge.X) * 0.86, hinge.Y + (tip.Y - hinge.Y) * 0.86);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(64, 196, 255)), 1.2), innerStart, innerEnd);
            }
            // Nine points sampled from angle 0 to openAngle trace the swing from the closed
            // position to the leaf tip.
            var arcPoints = new List<Point>(9);
            for (int i = 0; i <= 8; i++)
            {
                double angle = openAngle * ((double)i / 8);
                arcPoints.Add(new Point(hinge.X + (dirX * Math.Cos(angle) + openX * Math.Sin(angle)) * scale, hinge.Y + (dirY * Math.Cos(angle) + openY * Math.Sin(angle)) * scale));
            }
            DrawArcPolyline(dc, swingPen, arcPoints);
        }
        private void OnDeleteMenuClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                // With selectable items present, the view model's selected item is deleted through
                // OnRequestDelete; otherwise DeleteCommand runs with null. Either way the canvas
                // is redrawn.
                if (_selectableItems.Count > 0) OnRequestDelete(viewModel.SelectedItem);
                else viewModel.DeleteCommand(null);
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Commits only while the editor is still visible, so focus loss after it has been hidden
        /// does not commit again.
        /// </summary>
        private void OnDimensionEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e) { if (_editingDimension != null && _inlineDimEditor.Visibility == Visibility.Visible) CommitDimInlineEditor(); }
        private void FocusDimensionEditor() { _inlineDimEditor.Focus(); Keyboard.Focus(_inlineDimEditor); _inlineDimEditor.SelectAll(); }
        private bool IsHitLine(LineModel line) => line.Id == _hoveredConstraintHandle.LineId;
        private bool IsHitTargetLine(LineModel line) => line.Id == _hoveredConstraintHandle.TargetLineId.Value;
        private bool IsLockedToOpening(DimensionModel dimension) => dimension.IsLocked && (dimension.StartElementId == _movingOpening.Id || dimension.EndElementId == _movingOpening.Id);
        /// <summary>
        /// The threshold uses the absolute value, so -1500 also takes the divided branch. Lengths
        /// below 1000 are rounded to whole numbers, so 850.4 shows as 850.
        /// </summary>
        internal static string FormatLength(double length) => Math.Abs(length) >= 1000 ? (length / 1000).ToString(d.uc.hgi()) + d.uc.ids() : Math.Round(length).ToString();

        /// <summary>
        /// Weights are layered so that masonry (10000) outranks overlap bonuses, and a perimeter
        /// overlap (1000) excludes the arc bonus (400). RC adds 100, while thickness·0.1 and
        /// span·0.001 break ties. For example, a masonry non-RC wall with thickness 200, span 3000
        /// and no overlaps scores 10000 + 20 + 3 = 10023.
        /// </summary>
        internal static double GetWallPriority(LineModel line, NodeModel node, Guid referenceId, List<LineModel> lines)
        {
            double score = line.IsMasonryWall ? 10000 : 0;
            var overlapping = lines.Where(other => GeometryConstants.IsSameLineSpan(other, line, node, referenceId) && !GeometryConstants.HasPerceptibleOverlap(other, line)).ToList();
            if (overlapping.Any(other => other.IsPerimeter)) score += 1000;
            else if (overlapping.Any(other => other.IsArc)) score += 400;
            if (line.BlockSystem == BlockSystem.RC) score += 100;
            return score + line.Thickness * 0.1 + line.WallSpanLength * 0.001;
        }

        /// <summary>
        /// Screen-space rectangle tied to a line and an optional target line; Type starts from a
        /// value supplied by d.uc.
        /// </summary>
        private sealed class HitRegion
        {
            public Rect Bounds { get; set; }
            public Guid LineId { get; set; }
            public Guid? TargetLineId { get; set; }
            public string Type { get; set; } = d.uc.hus();
        }

        /// <summary>
        /// One end of a wall polygon. Side signs flip between the start and end node, because the
        /// wall direction is reversed when seen from its end.
        /// </summary>
        private readonly record struct WallEnd(Wall2DPolygonInfo Wall, bool IsStartNode, double DirX, double DirY, double AngleRad)
        {
            public Point NodePoint => IsStartNode ? Wall.StartAxis : Wall.EndAxis;
            public int CwSideSign => IsStartNode ? 1 : -1;
            public int CcwSideSign => IsStartNode ? -1 : 1;

            public (double, double) GetRightNormal()
            {
                // Straight walls use their constant normal; arcs evaluate the normal at the start
                // or end angle.
                if (!Wall.IsArc) return (Wall.Px, Wall.Py);
                double angle = IsStartNode ? Wall.Arc.StartAngleRad : Wall.Arc.EndAngleRad;
                return Wall.Arc.GetRightNormalAtAngle(angle);
            }

            public Point GetSidePoint(int side)
            {
                // The side offset is applied along the straight normal from the axis point, or
                // radially on the arc at the end's angle.
                double offset = Wall.GetSideOffset(side);
                if (Wall.IsArc)
                {
                    double angle = IsStartNode ? Wall.Arc.StartAngleRad : Wall.Arc.EndAngleRad;
                    return Wall.Arc.GetPointAtAngle(angle, offset);
                }
                Point node = NodePoint;
                return new Point(node.X + Wall.Px * offset, node.Y + Wall.Py * offset);
            }

            public void SetCorner(int side, Point point)
            {
                // Side values above 0 write the Plus corner; 0 and negatives write the Minus
                // corner.
                if (IsStartNode)
                {
                    if (side > 0) Wall.StartPlus = point;
                    else Wall.StartMinus = point;
                    return;
                }
                if (side > 0) Wall.EndPlus = point;
                else Wall.EndMinus = point;
            }
        }
    }
}
