/*
 * Tests two LineSceneHelpers seam rules. GetOpeningSeams puts one seam at each jamb of every
 * opening, along with the range of courses the opening cuts. SeamsCollide flags seams that are too
 * close, unless both belong to openings or corners.
 */
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Geometry;
using DaltaZo.Services.Optimization;

namespace DaltaZo.Tests;

public class SeamRulesTests
{
    [Fact]
    public void OpeningSeamsCoverTheCoursesTheOpeningCuts()
    {
        var line = new LineModel { Thickness = 300, BlockSystem = WallBlockSystem.MegaBlock };
        double unit = line.UnitCourseHeight;
        // A door rising 3.5 course heights from the floor cuts courses 0 to 3.
        line.Openings.Add(new OpeningModel { Type = OpeningType.Door, DistanceFromStart = 1000, Width = 900, Elevation = 0, Height = unit * 3.5 });
        // A window starting 1.5 course heights up and only 1 mm tall lies inside course 2 alone.
        line.Openings.Add(new OpeningModel { Type = OpeningType.Window, DistanceFromStart = 3000, Width = 1200, Elevation = unit * 1.5, Height = 1 });

        var seams = LineSceneHelpers.GetOpeningSeams(line);

        // Jambs sit at DistanceFromStart and at DistanceFromStart plus Width: 1000 and 1900 for
        // the door, 3000 and 4200 for the window.
        Assert.Equal(new[] { 1000.0, 1900.0, 3000.0, 4200.0 }, seams.Select(s => s.Position));
        Assert.Equal((0, 3), (seams[0].StartCourse, seams[0].EndCourse));
        Assert.Equal((2, 2), (seams[2].StartCourse, seams[2].EndCourse));
        Assert.All(seams, s => Assert.Contains(UiText.Get("OpeningFallback"), s.OpeningName));
        Assert.NotEqual(seams[0].OpeningName, seams[2].OpeningName);
    }

    [Fact]
    public void SeamsTooCloseCollideUnlessOpeningOrCornerSeamsStack()
    {
        PhysicalSeam Seam(int position, string description) => new() { Position = position, Description = description };
        var plain = UiText.Get("RangeSeamFallback");
        var opening = $"[{UiText.Get("DoorOpeningFallback")}]";
        var corner = UiText.Get("CornerSystemContact");

        // With a 150 mm minimum, a gap of 150 is allowed and a gap of 140 collides.
        Assert.False(LineSceneHelpers.SeamsCollide(Seam(100, plain), Seam(250, plain), 150));
        Assert.True(LineSceneHelpers.SeamsCollide(Seam(100, plain), Seam(240, plain), 150));
        Assert.True(LineSceneHelpers.SeamsCollide(Seam(100, plain), Seam(101, plain), 150));
        // Opening seams 2 mm apart stack, but at 3 mm they collide. Mixing an opening seam with a
        // plain one collides even at 1 mm.
        Assert.False(LineSceneHelpers.SeamsCollide(Seam(100, opening), Seam(102, opening), 150));
        Assert.False(LineSceneHelpers.SeamsCollide(Seam(100, corner), Seam(101, corner), 150));
        Assert.True(LineSceneHelpers.SeamsCollide(Seam(100, opening), Seam(101, plain), 150));
        Assert.True(LineSceneHelpers.SeamsCollide(Seam(100, opening), Seam(103, opening), 150));
    }
}
