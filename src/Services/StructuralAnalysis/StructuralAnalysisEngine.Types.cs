/*
 * Holds data types for the structural analysis engine: a wall line segment with its endpoint
 * coordinates, a 3D hazard marker, and a set of spatial metrics per wall.
 */
using System;
using System.Windows.Media.Media3D;

namespace DaltaZo.Services.StructuralAnalysis;

public static partial class StructuralAnalysisEngine
{
    /// <summary>
    /// A record struct, so two segments with the same line id and coordinates compare equal by
    /// value; it is internal and nested, so only this assembly can use it.
    /// </summary>
    internal readonly record struct BracingSegment(Guid LineId, double X1, double Y1, double X2, double Y2);
}

public class CriticalHazardMarker3D
{
    public HazardMarkerKind Kind { get; set; }
    public StressSeverity Severity { get; set; }
    public Point3D StartPoint { get; set; }
    public Point3D EndPoint { get; set; }
    public double RadiusOrThicknessMm { get; set; } = 28.0;
    public string Description { get; set; } = string.Empty;
}

public class WallSpatialMetrics
{
    /// <summary>
    /// Every property is init-only, so a metrics object cannot be changed after its initializer
    /// runs.
    /// </summary>
    public Guid LineId { get; init; }
    public WallStructuralRole WallRole { get; init; }
    public double MaxUnbracedLengthMeters { get; init; }
    public int FreeEndsCount { get; init; }
    public int TransverseBracingWallsCount { get; init; }
    /// <summary>
    /// Both factors start at 1.0, so a metrics object created without them leaves any value
    /// multiplied by them unchanged.
    /// </summary>
    public double SpatialRestraintMultiplier { get; init; } = 1.0;
    public double DirectionalSeismicShearKn { get; init; }
    public double TorsionAmplificationFactor { get; init; } = 1.0;
    public double PerforationPercent { get; init; }
    public double MinCornerPierWidthMm { get; init; } = 9999.0;
    public double MinLintelHeadroomMm { get; init; } = 9999.0;
    public int UnbondedCornerCoursesCount { get; init; }
}
