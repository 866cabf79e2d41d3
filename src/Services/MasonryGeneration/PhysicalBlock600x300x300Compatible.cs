namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>Физический блок RALMEBEX 600×300×300 на стенах толщиной 300 мм.</summary>
    internal static class PhysicalBlock600x300x300Compatible
    {
        /// <summary>Пометка блока стены 300: перемычки режутся из блока 600×300×300.</summary>
        public const string LintelCutNote = "стена 300: рез из блока 600×300×300";
    }
}
