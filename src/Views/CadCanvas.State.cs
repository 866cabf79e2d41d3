using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.Views
{
    /// <summary>
    /// The 2D plan canvas: shared fields, state and helpers of the partial pieces.
    /// </summary>
    public partial class CadCanvas : Canvas
    {
        /// <summary>
        /// Builds the face polygon of every line of the project that has both nodes, keyed by
        /// line id. The faces lie OffsetPlus and OffsetMinus along the right normal of the axis
        /// (Exterior/Interior alignment moves the body half a thickness to one side); where walls
        /// meet at a node, the neighbouring faces are cut at their crossing.
        /// </summary>
        public static Dictionary<Guid, Wall2DPolygonInfo> BuildProjectWallPolygons(ProjectDocument project)
        {
            var result = new Dictionary<Guid, Wall2DPolygonInfo>();
            if (project?.Lines == null) return result;

            var nodes = new Dictionary<Guid, NodeModel>();
            if (project.Nodes != null)
                foreach (var n in project.Nodes) nodes[n.Id] = n;

            foreach (var line in project.Lines)
            {
                var sn = line.StartNode ?? nodes.GetValueOrDefault(line.StartNodeId);
                var en = line.EndNode ?? nodes.GetValueOrDefault(line.EndNodeId);
                if (sn == null || en == null) continue;
                var info = CreateWallPolygon(line, new Point(sn.X, sn.Y), new Point(en.X, en.Y));
                if (info != null) result[line.Id] = info;
            }

            ResolveWallJunctions(result);
            return result;
        }

        private static Wall2DPolygonInfo CreateWallPolygon(LineModel line, Point start, Point end)
        {
            double dx = end.X - start.X, dy = end.Y - start.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord < 0.1) return null;

            double t = Math.Max(0.0, line.Thickness);
            int inward = line.CachedInwardSign >= 0 ? 1 : -1;
            // Same shift of the body as LineModel.GetWallRadialOffsets and TryProjectOntoWall.
            double shift = line.Alignment switch
            {
                BlockAlignment.Exterior => inward * (t / 2.0),
                BlockAlignment.Interior => -inward * (t / 2.0),
                _ => 0,
            };
            double offPlus = shift + t / 2.0, offMinus = shift - t / 2.0;
            double ux = dx / chord, uy = dy / chord;

            if (ArcGeometryHelper.TryCreateMetrics(start, end, line.ArcSagitta, out var arc))
            {
                return new Wall2DPolygonInfo
                {
                    Line = line, StartAxis = start, EndAxis = end, Length = arc.ArcLength, ChordLength = chord,
                    IsArc = true, Arc = arc, InwardSign = inward, Ux = ux, Uy = uy, Px = uy, Py = -ux,
                    OffsetPlus = offPlus, OffsetMinus = offMinus,
                    StartPlus = arc.GetPointAtAngle(arc.StartAngleRad, offPlus),
                    StartMinus = arc.GetPointAtAngle(arc.StartAngleRad, offMinus),
                    EndPlus = arc.GetPointAtAngle(arc.EndAngleRad, offPlus),
                    EndMinus = arc.GetPointAtAngle(arc.EndAngleRad, offMinus),
                };
            }

            double px = uy, py = -ux;
            return new Wall2DPolygonInfo
            {
                Line = line, StartAxis = start, EndAxis = end, Length = chord, ChordLength = chord,
                IsArc = false, InwardSign = inward, Ux = ux, Uy = uy, Px = px, Py = py,
                OffsetPlus = offPlus, OffsetMinus = offMinus,
                StartPlus = new Point(start.X + px * offPlus, start.Y + py * offPlus),
                StartMinus = new Point(start.X + px * offMinus, start.Y + py * offMinus),
                EndPlus = new Point(end.X + px * offPlus, end.Y + py * offPlus),
                EndMinus = new Point(end.X + px * offMinus, end.Y + py * offMinus),
            };
        }

        /// <summary>Cuts the faces of walls meeting at a node (CadCanvas.Junctions.cs).</summary>
        static partial void ResolveWallJunctions(Dictionary<Guid, Wall2DPolygonInfo> polygons);
    }
}
