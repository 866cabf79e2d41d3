using System;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Представляет информацию о коллизии между двумя физическими швами.
    /// </summary>
    public class SeamCollisionInfo
    {
        /// <summary>
        /// ID логической линии, к которой относятся оба шва.
        /// </summary>
        public Guid LineId { get; set; }

        /// <summary>
        /// Индекс нижнего ряда.
        /// </summary>
        public int LowerCourseIndex { get; set; }

        /// <summary>
        /// Индекс верхнего ряда.
        /// </summary>
        public int UpperCourseIndex { get; set; }

        /// <summary>
        /// Физический шов в нижнем ряду.
        /// </summary>
        public required PhysicalSeam LowerSeam { get; set; }

        /// <summary>
        /// Физический шов в верхнем ряду.
        /// </summary>
        public required PhysicalSeam UpperSeam { get; set; }

        /// <summary>
        /// Вычисленное расстояние между швами по оси X (в мм).
        /// </summary>
        public int DistanceMm => Math.Abs(UpperSeam.Position - LowerSeam.Position);
    }
}
