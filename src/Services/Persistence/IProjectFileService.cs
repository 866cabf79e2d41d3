using DaltaZo.Models;

namespace DaltaZo.Services.Persistence;

/// <summary>
/// Inversion of Control (IoC) контракт услуги сохранения/загрузки проекта.
/// </summary>
public interface IProjectFileService
{
    /// <summary>
    /// Сохраняет текущее состояние проекта в файл.
    /// </summary>
    void Save(string filePath, ProjectDocument project);

    /// <summary>
    /// Загружает проект из файла.
    /// </summary>
    ProjectDocument Load(string filePath);
}
