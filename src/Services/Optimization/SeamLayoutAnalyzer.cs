using System.Collections.Generic;
using DaltaZo.Models;
using DaltaZo.Services.Geometry;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Раскладка рядов прямой стены со швами, перекрытиями и коллизиями швов для глобального
    /// оптимайзера; расчёт ведёт LineSceneHelpers.
    /// </summary>
    internal static class SeamLayoutAnalyzer
    {
        public static List<LineModel> GetProjectLines(ProjectDocument project) => LineSceneHelpers.GetTargetLines(project);

        /// <summary>Наименьший допустимый разнос вертикальных швов соседних рядов.</summary>
        public static double GetRequiredSeamGap(LineModel line) => LineSceneHelpers.GetPreferredMinimumOverlap(line);

        /// <summary>Поперечное смещение тела стены относительно её оси.</summary>
        public static double GetEffectiveBlockLength(LineModel line, List<BlockModel> allBlocks, double dx, double dy)
            => LineSceneHelpers.GetEffectiveAnchorCoordinate(line, allBlocks, dx, dy);

        public static List<OpeningGoldenSeam> GetOpeningGoldenSeams(LineModel line) => LineSceneHelpers.GetOpeningSeams(line);

        public static void BuildCourseLayoutWithSeams(LineModel line, List<BlockModel> allBlocks, int courses, double dx, double dy,
            double lineLen, int intLength, double effectiveLength, List<OpeningGoldenSeam> openings, double gap,
            out Dictionary<int, List<PhysicalSeam>> seamsByCourse, out Dictionary<int, List<CourseBlockSpan>> spansByCourse,
            out List<BlockOverlapInfo> overlaps, out List<SeamCollisionInfo> collisions)
            => LineSceneHelpers.CalculatePhysicalSeams(line, allBlocks, courses, dx, dy, lineLen, intLength, effectiveLength, openings, gap,
                out seamsByCourse, out spansByCourse, out overlaps, out collisions);

        /// <summary>Блоки разнесены по высоте, и их швы не сравниваются.</summary>
        public static bool IsPairExemptFromSeamCheck(BlockModel a, BlockModel b, double courseHeight)
            => LineSceneHelpers.AreVerticallySeparated(a, b, courseHeight);

        public static bool AreSeamsInConflict(PhysicalSeam lower, PhysicalSeam upper, double gap) => LineSceneHelpers.SeamsCollide(lower, upper, gap);

        /// <summary>Длина рядового блока стены.</summary>
        public static double GetBlockLength(LineModel line) => LineSceneHelpers.GetPreferredUnitLength(line);
    }
}
