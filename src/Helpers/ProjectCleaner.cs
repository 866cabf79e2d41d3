using DaltaZo.Models;
using DaltaZo.Services.Cad2D;

namespace DaltaZo.Helpers;

/// <summary>Brings a project up to date after its geometry was edited on the plan.</summary>
public static class ProjectCleaner
{
    /// <summary>Links, elevations and room areas are computed again.</summary>
    public static void RefreshProject(ProjectDocument project)
    {
        if (project == null) return;
        project.ResolveLinks();
        project.RecalculatePlaneElevationsAndLeveling();
        ClosedContourAreaService.AnalyzeAndCache(project);
    }
}
