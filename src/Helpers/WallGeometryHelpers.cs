using DaltaZo.Models;
using DaltaZo.Services.Geometry;

namespace DaltaZo.Helpers
{
    /// <summary>Размеры стены, по которым режутся и сдвигаются её блоки.</summary>
    internal static class WallGeometryHelpers
    {
        /// <summary>
        /// Длина целого рядового блока стены: длина блока каталога для её системы и толщины или,
        /// без каталога, стандартная длина блока системы.
        /// </summary>
        public static double GetLocalWallLength(LineModel line) => LineSceneHelpers.GetPreferredUnitLength(line);
    }
}
