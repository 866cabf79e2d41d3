/*
 * Data containers for a built 3D scene: per-course and per-plane block models with wireframe
 * points, blueprint points, railings, and lookups from rendered models back to their block and
 * opening models.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DaltaZo.Models;

namespace DaltaZo.Services.Rendering3D;

public class CourseVisualData
{
    /// <summary>
    /// Starts empty, so callers can add to it without a null check.
    /// </summary>
    public Model3DGroup Blocks { get; set; } = new();
    public Point3DCollection Wireframes { get; set; } = new();
}

public class Scene3DResult
{
    public Dictionary<int, CourseVisualData> CourseVisuals { get; set; } = new();

    /// <summary>
    /// Ключ: (PlaneId, CourseIndex).
    /// </summary>
    public Dictionary<(Guid PlaneId, int CourseIndex), CourseVisualData> PlaneCourseVisuals { get; set; } = new();

    public Dictionary<Guid, Point3DCollection> PlaneBlueprintPoints { get; set; } = new();

    public Dictionary<Guid, Model3DGroup> PlaneRailings { get; set; } = new();

    public Point3DCollection BlueprintPoints { get; set; } = new();
    
    /// <summary>
    /// Keys compare by reference, because DependencyObject seals Equals.
    /// </summary>
    public Dictionary<Model3D, BlockModel> ModelToBlockMap { get; set; } = new();
    public Dictionary<GeometryModel3D, OpeningModel> ModelToOpeningMap { get; set; } = new();
}
