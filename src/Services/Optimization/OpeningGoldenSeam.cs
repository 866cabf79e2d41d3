namespace DaltaZo.Services.Optimization
{
    /// <summary>
    /// Представляет «золотой» шов для проёма.
    /// Для каждого проёма в каждом ряду проходит АБСОЛЮТНО ВЕРТИКАЛЬНАЯ линия шва.
    /// Эта линия служит общим "скелетом" для создания перегородок в проёмах.
    /// </summary>
    public class OpeningGoldenSeam
    {
        // Абсолютная позиция по горизонтали в мм от левого края стены
        public double Position { get; set; }

        // Ряд, в котором начинается шов (обычно первый ряд проёма)
        public int StartCourse { get; set; }

        // Ряд, в котором заканчивается шов (обычно последний ряд проёма)
        public int EndCourse { get; set; }

        // Имя проёма для идентификации
        public string OpeningName { get; set; } = "Проём";
    }
}
