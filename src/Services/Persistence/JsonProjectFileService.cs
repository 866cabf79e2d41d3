/*
 * Saves a project as indented JSON text and loads it back, matching property names without regard
 * to case and rebuilding the project's links after reading.
 */
using System.IO;
using System.Text.Json;

using DaltaZo.Models;

namespace DaltaZo.Services.Persistence;

public class JsonProjectFileService : IProjectFileService
{
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public void Save(string filePath, ProjectDocument project)
    {
        string json = JsonSerializer.Serialize(project, _options);
        File.WriteAllText(filePath, json);
    }

    public ProjectDocument Load(string filePath)
    {
        // A missing file fails before any read; JSON that is the literal null deserializes to null
        // and is reported as InvalidOperationException.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Файл проекта не найден: " + filePath);
        }

        string json = File.ReadAllText(filePath);
        ProjectDocument? project = JsonSerializer.Deserialize<ProjectDocument>(json, _options);

        if (project == null)
        {
            throw new InvalidOperationException("Ошибка десериализации файла проекта.");
        }

        // Links are resolved on every loaded project before it is returned.
        project.ResolveLinks();
        return project;
    }
}
