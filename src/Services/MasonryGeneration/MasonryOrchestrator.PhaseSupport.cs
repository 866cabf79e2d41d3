/*
 * Measures how far another wall's faces lie along a ray from a node, by projecting onto that
 * wall's right-hand normal; ApplyTeeSetbacks uses it to size setbacks at tees.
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
        // Проекция луча на нормаль стены до её дальней (useFarFace) или ближней грани.
        internal static double PerpendicularDistanceToLine(LineModel line, Vector ray, bool useFarFace, CourseLayoutController layoutController)
        {
            double dx = line.EndNode!.X - line.StartNode!.X;
            double dy = line.EndNode.Y - line.StartNode.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0.5) return 0.0;

            double uy = dy / len;

            // Right normal π/2
            double nx = uy;
            double ny = -dx / len;

            double alignmentOffset = layoutController.GetWallAlignmentOffset(line);

            double dotNormal = ray.X * nx + ray.Y * ny;
            double val1 = (alignmentOffset + line.Thickness / 2.0) * dotNormal;
            double val2 = (alignmentOffset - line.Thickness / 2.0) * dotNormal;

            // Example: with offset 0, thickness 300 and a ray equal to the normal, the far face
            // gives 150 and the near face −150. A reversed ray gives the same far value. Lines of
            // length 0.5 or less return 0.
            return useFarFace ? Math.Max(val1, val2) : Math.Min(val1, val2);
        }
    }
}
