using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>
    /// Генерация кладки здания: выбор чётности раскладки, построение рядов и постобработка склада.
    /// </summary>
    public partial class MasonryOrchestrator
    {
        /// <summary>Структурированный отчет</summary>
        public string LastOptimizationReport { get; private set; } = WallGenerationRu.SourceIsoNotChecked;
    }
}
