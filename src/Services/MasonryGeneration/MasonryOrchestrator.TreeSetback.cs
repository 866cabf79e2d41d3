/*
 * Sets per-course end setbacks through layoutController.SetNodeOffset at a three-line tee of
 * straight classic walls, so the joining arm stops at a face of the main wall.
 * ProcessLockedBlocksPhase calls it for non-RALMEBEX tees without a locked block, and
 * PerpendicularDistanceToLine supplies the offsets.
 */
using System.Windows;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services.MasonryGeneration
{
    public partial class MasonryOrchestrator
    {
        // Отступы торцов в Т-узле из прямых стен одной (не RALMEBEX) системы.
        private static void ApplyTeeSetbacks(NodeModel node, List<LineModel> connected, int courseIndex, ProjectDocument project, CourseLayoutController layoutController)
        {
            // Any arc or non-classic line at the tee leaves all offsets unset.
            if (connected.Any(l => l.IsArc || l.BlockSystem != WallBlockSystem.Classic))
            {
                return;
            }

            // With a straight main pair, the arm stops at master1's far face. On interlocked tees,
            // odd non-belt courses differ: the arm is set only to master1's near face, unclamped,
            // and both main walls are set back to the arm's far face.
            if (TopRowUBlockMiterResolver.TrySelectStraightMainPairAtTee(node, connected, project, out var master1, out var master2, out var verticalArm))
            {
                // Courses above the arm's count need no setback.
                if (courseIndex >= verticalArm.CourseCount)
                {
                    return;
                }

                Vector armRay = ArcCornerResolver.GetRayFromNodeIntoWall(verticalArm, node);
                double armOffset = Math.Max(0, PerpendicularDistanceToLine(master1, armRay, true, layoutController));
                double armInterlockOffset = PerpendicularDistanceToLine(master1, armRay, false, layoutController);
                bool isBeltCourse = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(master1, courseIndex, project) == BlockRole.UShapeBelt;
                // Example: on an interlocked tee, course 2 takes the plain arm setback and course
                // 3 the interlocked one; belt courses always take the plain one.
                if (!node.IsTeeInterlocked || isBeltCourse || courseIndex % 2 == 0)
                {
                    layoutController.SetNodeOffset(verticalArm.Id, courseIndex, verticalArm.StartNodeId == node.Id, armOffset, true, false);
                    return;
                }

                Vector master1Ray = ArcCornerResolver.GetRayFromNodeIntoWall(master1, node);
                Vector master2Ray = ArcCornerResolver.GetRayFromNodeIntoWall(master2, node);
                double master1Offset = Math.Max(0, PerpendicularDistanceToLine(verticalArm, master1Ray, true, layoutController));
                double master2Offset = Math.Max(0, PerpendicularDistanceToLine(verticalArm, master2Ray, true, layoutController));
                layoutController.SetNodeOffset(verticalArm.Id, courseIndex, verticalArm.StartNodeId == node.Id, armInterlockOffset, false, false);
                layoutController.SetNodeOffset(master1.Id, courseIndex, master1.StartNodeId == node.Id, master1Offset, true, false);
                layoutController.SetNodeOffset(master2.Id, courseIndex, master2.StartNodeId == node.Id, master2Offset, true, false);
                return;
            }

            // Without a straight main pair, SelectTurningPairAtTee picks two lines and an arm,
            // starting from these provisional steps.
            ContourStep prevStep = new ContourStep { Line = connected[0], From = connected[0].StartNode, To = node };
            ContourStep nextStep = new ContourStep { Line = connected[1], From = node, To = connected[1].EndNode };
            TopRowUBlockMiterResolver.SelectTurningPairAtTee(node, connected, prevStep, nextStep, project, out var first, out var second, out var arm);
            if (courseIndex >= arm.CourseCount)
            {
                return;
            }

            Vector armDir = ArcCornerResolver.GetRayFromNodeIntoWall(arm, node);
            Vector firstDir = ArcCornerResolver.GetRayFromNodeIntoWall(first, node);
            Vector secondDir = ArcCornerResolver.GetRayFromNodeIntoWall(second, node);
            // The crossing line is the one more perpendicular to the arm, with the smaller |dot|.
            // Example: an arm ray (0,1) against rays (1,0) and (0.7,0.7) picks the first.
            LineModel crossing = Math.Abs(armDir.X * firstDir.X + armDir.Y * firstDir.Y) <= Math.Abs(armDir.X * secondDir.X + armDir.Y * secondDir.Y)
                ? first
                : second;
            double offset = Math.Max(0, PerpendicularDistanceToLine(crossing, armDir, true, layoutController));
            layoutController.SetNodeOffset(arm.Id, courseIndex, arm.StartNodeId == node.Id, offset, true, false);
        }
    }
}
