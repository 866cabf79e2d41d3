using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DaltaZo.Constants;
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    /// <summary>
    /// The 2D plan canvas: helpers the partial pieces call and none of them holds.
    /// </summary>
    public partial class CadCanvas : Canvas
    {
        // ---- Numbers and points ----
        /// <summary>Node coordinates are kept to 0.1 mm.</summary>
        private static double Normalize(double value) => Math.Round(value, 1);
        private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        /// <summary>Reach of node magnets: 12 screen pixels in world millimetres.</summary>
        private double MagneticRadiusMm => 12.0 / avd;
        /// <summary>A free point snaps to the project grid.</summary>
        private static double Sn(double value) => SnapDistanceToGrid(value);
        private static double SnapToGrid(double value) => SnapDistanceToGrid(value);
        /// <summary>Typed and dragged lengths are kept to 0.1 mm and whole millimetres.</summary>
        private static double GetSnappedInput(double value) => Math.Round(value, 1);
        private static double axn(double value) => Math.Round(value, 1);
        private static double SnapDimension(double value) => Math.Round(value);
        private Point ScreenPoint(Point world) => ToScreen(world);

        private static double DistanceFromLineStart(LineModel line, Point point)
        {
            if (line.StartNode == null) return 0;
            if (line.TryGetArcMetrics(out var arc) && ArcGeometryHelper.TryProjectOntoArc(in arc, point, double.MaxValue, out double t, out _, out _))
                return t;
            return Distance(new Point(line.StartNode.X, line.StartNode.Y), point);
        }

        // ---- Project lists ----
        /// <summary>A snapshot of the project's lines, safe to iterate while lines change.</summary>
        private static List<LineModel> GetLockedLines(ProjectDocument project) => project?.Lines?.ToList() ?? new List<LineModel>();
        private static List<LineModel> GetProjectLines(ProjectDocument project) => GetLockedLines(project);
        private static List<LineModel> GetVisibleLines(ProjectDocument project) => GetLockedLines(project).Where(l => l.IsVisible).ToList();
        private static IEnumerable<LineModel> FindConnectedWalls(ProjectDocument project) =>
            GetLockedLines(project).Where(l => l.StartNode != null && l.EndNode != null && !l.IsAuxiliary);
        private static List<LineModel> GetLinesForSagittaCheck(ProjectDocument project) =>
            GetLockedLines(project).Where(l => l.IsArc && l.Openings?.Count > 0).ToList();

        /// <summary>Nodes, lines, openings and dimensions of the active plane (or without a plane).</summary>
        private static bool IsItemOnActivePlane(object item, ProjectDocument project)
        {
            if (project == null || item == null) return true;
            Guid active = GetActivePlaneId(project);
            return item switch
            {
                NodeModel n => IsPlaneMatch(n.PlaneId, active, project),
                LineModel l => IsPlaneMatch(l.PlaneId, active, project),
                DimensionModel d => IsPlaneMatch(d.PlaneId, active, project),
                OpeningModel o => GetLockedLines(project).Any(l => l.Openings?.Contains(o) == true && IsPlaneMatch(l.PlaneId, active, project)),
                _ => true,
            };
        }

        private static bool IsSelectableInActivePlane(object item, ProjectDocument project) =>
            item is NodeModel or LineModel or OpeningModel or DimensionModel && IsItemOnActivePlane(item, project);

        /// <summary>A visible straight or arc wall (not a railing or helper line) lends its settings to new walls.</summary>
        private static bool IsWallTemplateCandidate(LineModel line) => line != null && line.IsVisible && !line.IsAuxiliary && line.IsMasonryWall;

        // ---- Nodes ----
        private NodeModel CreateNode(double x, double y, PlaneModel plane)
        {
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null || plane == null) return null;
            var node = new NodeModel { X = Normalize(x), Y = Normalize(y), PlaneId = plane.Id, Plane = plane };
            vm.CurrentProject.Nodes.Add(node);
            vm.MarkAsModified();
            return node;
        }

        /// <summary>Reuses a node within the magnet reach on the active plane, else creates one.</summary>
        private NodeModel GetOrCreateNode(double x, double y, PlaneModel plane) => FindOrCreateNode(x, y, plane);
        private NodeModel GetOrCreateCandidateNode(double x, double y, PlaneModel plane) => FindOrCreateNode(x, y, plane);
        private NodeModel axm(double x, double y, PlaneModel plane) => FindOrCreateNode(x, y, plane);

        /// <summary>
        /// A node of another plane cannot be shared: a node at its place on the given plane is
        /// reused or created (isNew tells which).
        /// </summary>
        private NodeModel GetOrCreateNodeOnPlane(NodeModel node, PlaneModel plane, out bool isNew)
        {
            isNew = false;
            if (node == null || plane == null) return node;
            var vm = DataContext as MainViewModel;
            if (vm?.CurrentProject == null || IsPlaneMatch(node.PlaneId, plane.Id, vm.CurrentProject)) return node;
            var onPlane = vm.CurrentProject.Nodes.FirstOrDefault(n => n.PlaneId == plane.Id && Math.Abs(n.X - node.X) < 0.1 && Math.Abs(n.Y - node.Y) < 0.1);
            if (onPlane != null) return onPlane;
            isNew = true;
            return CreateNode(node.X, node.Y, plane);
        }

        private NodeModel GetOrCreateCandidateNode(NodeModel node, PlaneModel plane, out bool isExisting)
        {
            var result = GetOrCreateNodeOnPlane(node, plane, out bool isNew);
            isExisting = !isNew;
            return result;
        }

        private static void EnsureNodeInProject(NodeModel node, ProjectDocument project)
        {
            if (node != null && project != null && !project.Nodes.Contains(node)) project.Nodes.Add(node);
        }

        /// <summary>Removes the node when no line starts or ends on it.</summary>
        private static bool RemoveNodeIfUnused(NodeModel node, ProjectDocument project)
        {
            if (node == null || project == null) return false;
            if (project.Lines.Any(l => l.StartNodeId == node.Id || l.EndNodeId == node.Id)) return false;
            return project.Nodes.Remove(node);
        }

        private static bool RemoveNodeIfOrphan(NodeModel node, ProjectDocument project) => RemoveNodeIfUnused(node, project);

        /// <summary>Node of the line nearest the point (split the line there), on the given plane.</summary>
        private NodeModel SplitLineAtPoint(LineModel line, Point point, PlaneModel plane) => SplitLineAt(line, point, plane);
        private NodeModel AddNodeToTargetLine(LineModel line, Point point, PlaneModel plane) => SplitLineAt(line, point, plane);
        private NodeModel FindOrCreateNodeOnLine(LineModel line, Point point, PlaneModel plane) => SplitLineAt(line, point, plane);
        private (LineModel, LineModel) axm(LineModel line, NodeModel node, ProjectDocument project) => SplitLine(line, node, project);
        private void SplitWall(LineModel line, NodeModel node, ProjectDocument project)
        {
            SplitLine(line, node, project);
            axn(project);
        }

        /// <summary>Links lines to their nodes and planes again after lines were added or split.</summary>
        private void axn(ProjectDocument project)
        {
            if (project == null) return;
            project.ResolveLinks();
            InvalidateVisual();
        }
        private void UpdateProjectGeometry(ProjectDocument project) => axn(project);
        private void RefreshProjectGeometry(ProjectDocument project) => axn(project);
        private void UpdateFloorAwareRendering(ProjectDocument project) => axn(project);

        private static void RefreshContourAreas(ProjectDocument project)
        {
            if (project != null) ClosedContourAreaService.AnalyzeAndCache(project);
        }
        private static void RecalculateAutoRooms(ProjectDocument project) => RefreshContourAreas(project);

        /// <summary>Refreshes the lines that touch the given nodes (their lengths and arcs).</summary>
        private static void UpdateLinesByNodeIds(ProjectDocument project, HashSet<Guid> nodeIds)
        {
            if (project == null || nodeIds == null) return;
            foreach (var line in project.Lines.Where(l => nodeIds.Contains(l.StartNodeId) || nodeIds.Contains(l.EndNodeId)))
                line.RefreshArcCalculatedProperties();
        }
    }
}
