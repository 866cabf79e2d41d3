using System;

namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Представляет информацию о перекрытии двух блоков в соседних рядах.
    /// </summary>
    public class BlockOverlapInfo
    {
        /// <summary>
        /// Штраф за перекрытие по умолчанию.
        /// </summary>
        public const int DefaultPenaltyScore = 10;

        /// <summary>
        /// ID логической линии, к которой относятся оба блока.
        /// </summary>
        public Guid LineId { get; set; }

        /// <summary>
        /// Индекс нижнего ряда, в котором возникает перекрытие.
        /// </summary>
        public int CourseIndex { get; set; }

        /// <summary>
        /// Пространственный слот блока из нижнего ряда.
        /// </summary>
        public required CourseBlockSpan SpanA { get; set; }

        /// <summary>
        /// Пространственный слот блока из верхнего ряда.
        /// </summary>
        public required CourseBlockSpan SpanB { get; set; }

        /// <summary>
        /// Начало горизонтального перекрытия (в мм).
        /// </summary>
        public int OverlapStart { get; set; }

        /// <summary>
        /// Конец горизонтального перекрытия (в мм).
        /// </summary>
        public int OverlapEnd { get; set; }

        /// <summary>
        /// Длина горизонтального перекрытия (в мм).
        /// </summary>
        public int OverlapLength => OverlapEnd - OverlapStart;

        /// <summary>
        /// Штраф за это перекрытие. По умолчанию равен DefaultPenaltyScore.
        /// </summary>
        public int PenaltyScore { get; set; } = DefaultPenaltyScore;
    }
}
