/*
 * Gives the offcut search its own names for wall seam-grid queries. Every method forwards its
 * arguments unchanged to LineSceneHelpers and returns that result, and the class keeps no state.
 * The overlap, offset and opening-seam getters return double, double and List<OpeningGoldenSeam>,
 * which are the types CalculateAlignedSeams takes as minOverlap, anchor and goldenSeams.
 */
using System.Collections.Generic;
using DaltaZo.Models;
using DaltaZo.Services.Geometry;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Сетка швов по рядам стены для поиска остатков обрезков; расчёт ведёт LineSceneHelpers.
    /// </summary>
    internal static class TopologyGridAllocator
    {
        public static List<LineModel> GetAllLines(ProjectDocument project) => LineSceneHelpers.GetTargetLines(project);

        /// <summary>Нормативная перевязка швов соседних рядов, мм.</summary>
        public static double GetNormativeMinOverlapMm(LineModel line) => LineSceneHelpers.GetPreferredMinimumOverlap(line);

        /// <summary>Поперечное смещение тела стены относительно её оси.</summary>
        public static double GetLineEffectiveZSpan(LineModel line, List<BlockModel> blocks, double dx, double dy)
            => LineSceneHelpers.GetEffectiveAnchorCoordinate(line, blocks, dx, dy);

        public static List<OpeningGoldenSeam> GetOpeningGoldenSeams(LineModel line) => LineSceneHelpers.GetOpeningSeams(line);

        /// <summary>
        /// Makes the same call as SeamLayoutAnalyzer.BuildCourseLayoutWithSeams, with the arguments
        /// in the same order, so both give equal results for equal inputs. The four out collections
        /// come straight from LineSceneHelpers.CalculatePhysicalSeams.
        /// </summary>
        public static void CalculateAlignedSeams(LineModel line, List<BlockModel> blocks, int courseCount, double dx, double dy,
            double wallLength, int wallLengthRounded, double anchor, List<OpeningGoldenSeam> goldenSeams, double minOverlap,
            out Dictionary<int, List<PhysicalSeam>> seamsByCourse, out Dictionary<int, List<CourseBlockSpan>> spansByCourse,
            out List<BlockOverlapInfo> overlaps, out List<SeamCollisionInfo> collisions)
            => LineSceneHelpers.CalculatePhysicalSeams(line, blocks, courseCount, dx, dy, wallLength, wallLengthRounded, anchor, goldenSeams, minOverlap,
                out seamsByCourse, out spansByCourse, out overlaps, out collisions);
    }
}
