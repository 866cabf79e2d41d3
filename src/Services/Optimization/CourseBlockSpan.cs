using DaltaZo.Models;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Представляет пространственный слот блока в конкретном ряду.
    /// </summary>
    public class CourseBlockSpan
    {
        /// <summary>
        /// Блок, занимающий этот слот.
        /// </summary>
        public required BlockModel Block { get; set; }

        /// <summary>
        /// Индекс ряда, в котором находится этот слот.
        /// </summary>
        public int CourseIndex { get; set; }

        /// <summary>
        /// Начало слота по оси X (в мм).
        /// </summary>
        public int StartPos { get; set; }

        /// <summary>
        /// Конец слота по оси X (в мм).
        /// </summary>
        public int EndPos { get; set; }

        /// <summary>
        /// Флаг, указывающий, что данный слот является "своим" для блока.
        /// </summary>
        public bool IsOwnBlock { get; set; }
    }
}
