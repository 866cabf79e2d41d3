using System;
using System.Collections.Generic;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Представляет физический вертикальный шов между блоками в кладке.
    /// </summary>
    public class PhysicalSeam
    {
        /// <summary>
        /// X-координата шва (в мм).
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Индекс ряда, в котором находится шов.
        /// </summary>
        public int CourseIndex { get; set; }

        /// <summary>
        /// Флаг, указывающий, что это "золотой" шов проёма.
        /// </summary>
        public bool IsGolden { get; set; }

        /// <summary>
        /// Описание шва для отладки (например, "Начало блока", "Перевязка блоков 2 и 3", "Золотой шов").
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Список ID блоков, которые находятся по обе стороны этого шва.
        /// </summary>
        public List<Guid> ConnectedBlockIds { get; set; } = [];

        // Score для замены шва
        // Чем выше Score, тем сильнее мы пытаемся убрать этот шов рендомизацией
        public int CollisionScore { get; set; } = 0;
    }
}
