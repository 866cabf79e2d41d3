using System;
using DaltaZo.Constants;

namespace DaltaZo.Services.Rendering3D
{
    /// <summary>
    /// Размеры блока RALMEBEX из настроек, при которых его три высоты ряда (плашмя, стандартная,
    /// торцом) раскладываются по стенам.
    /// </summary>
    internal static class Ralmebex3RowConstraints
    {
        public static bool IsSupported()
        {
            double length = ProjectConstants.RalmebexBlockLength;
            if (ProjectConstants.RalmebexFlatCourseHeight <= 0 || ProjectConstants.RalmebexCourseHeight <= 0 || ProjectConstants.RalmebexEdgeCourseHeight <= 0)
                return false;
            // Блок длиннее высоты ряда, а нахлёст швов зажимается между шагом сетки и половиной
            // блока, так что половина блока не может быть меньше шага сетки.
            return length > ProjectConstants.RalmebexCourseHeight && length / 2.0 >= Math.Max(1.0, ProjectConstants.GridStep);
        }
    }
}
