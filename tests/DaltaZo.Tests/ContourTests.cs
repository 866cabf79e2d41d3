/*
 * Builds contours from straight walls and checks ContourModel.IsIntersectsWith. Walls on the same
 * plane that cross count as an intersection, checked in both directions. These cases do not: walls
 * that only meet at an end node, the very same wall object, parallel walls, a contour against
 * itself, and contours on different planes.
 */
using DaltaZo.Models;
using Xunit;

namespace DaltaZo.Tests;

/// <summary>
/// Adding a wall to a contour warns when the contour then crosses another one (the main view
/// model's TryAddLineToContour asks ContourModel.IsIntersectsWith).
/// </summary>
public class ContourTests
{
    /// <summary>
    /// The lines here always keep the default Guid.Empty plane, even when their contours' planes
    /// differ, so the last test shows that the contour's own PlaneId decides.
    /// </summary>
    private static LineModel Wall(double x1, double y1, double x2, double y2, Guid plane = default) =>
        new() { StartNode = new NodeModel { X = x1, Y = y1 }, EndNode = new NodeModel { X = x2, Y = y2 }, PlaneId = plane };

    private static ContourModel Contour(Guid plane, params LineModel[] lines)
    {
        var contour = new ContourModel { PlaneId = plane };
        foreach (var line in lines) contour.Lines.Add(line);
        return contour;
    }

    [Fact]
    public void CrossingWallsOnOnePlaneIntersect()
    {
        var plane = Guid.NewGuid();
        var a = Contour(plane, Wall(0, 0, 4000, 0));
        var b = Contour(plane, Wall(2000, -1000, 2000, 1000));

        // The wall along y = 0 and the wall at x = 2000 cross at (2000, 0), which lies inside both
        // segments.
        Assert.True(a.IsIntersectsWith(b));
        Assert.True(b.IsIntersectsWith(a));
    }

    [Fact]
    public void WallsMeetingAtANodeOrTheSameWallDoNotIntersect()
    {
        var plane = Guid.NewGuid();
        var shared = Wall(0, 0, 4000, 0);
        var a = Contour(plane, shared);

        Assert.False(a.IsIntersectsWith(Contour(plane, Wall(4000, 0, 4000, 3000))));
        Assert.False(a.IsIntersectsWith(Contour(plane, shared)));
        // These walls are parallel and 500 mm apart, so they never cross.
        Assert.False(a.IsIntersectsWith(Contour(plane, Wall(0, 500, 4000, 500))));
        Assert.False(a.IsIntersectsWith(a));
    }

    [Fact]
    public void ContoursOnDifferentPlanesDoNotIntersect()
    {
        var a = Contour(Guid.NewGuid(), Wall(0, 0, 4000, 0));
        var b = Contour(Guid.NewGuid(), Wall(2000, -1000, 2000, 1000));

        Assert.False(a.IsIntersectsWith(b));
    }
}
