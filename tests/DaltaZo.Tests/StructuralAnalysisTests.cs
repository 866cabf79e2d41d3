using DaltaZo.Localization;
using DaltaZo.Models;
using DaltaZo.Services.StructuralAnalysis;

namespace DaltaZo.Tests;

/// <summary>
/// Rules of the structural analysis engine that run without WPF types. The lintel and local
/// bearing checks take blocks, whose position is a WPF Point3D, so they cannot run here.
/// </summary>
public class StructuralAnalysisTests
{
    private static LineModel WallWithOpenings(params (double From, double Width, double Elevation, double Height)[] openings)
    {
        var line = new LineModel();
        foreach (var (from, width, elevation, height) in openings)
            line.Openings.Add(new OpeningModel { DistanceFromStart = from, Width = width, Elevation = elevation, Height = height });
        return line;
    }

    [Fact]
    public void BucklingFactorFallsWithSlendernessAndWithASofterMasonry()
    {
        // Up to a reduced slenderness of 4 there is no reduction.
        Assert.Equal(1.0, StructuralAnalysisEngine.ComputeBucklingPhi(4.0, 1000.0));
        // Slenderness 10 with α = 250 is reduced to 20: 1 / (1 + 0.0018 · 16²).
        Assert.Equal(1.0 / (1.0 + 0.0018 * 256.0), StructuralAnalysisEngine.ComputeBucklingPhi(10.0, 250.0), 6);
        Assert.True(StructuralAnalysisEngine.ComputeBucklingPhi(12.0, 750.0) < StructuralAnalysisEngine.ComputeBucklingPhi(12.0, 1000.0));
        // Past its limit the factor stops at 0.42.
        Assert.Equal(0.42, StructuralAnalysisEngine.ComputeBucklingPhi(60.0, 1000.0));
    }

    [Fact]
    public void PierBetweenOpeningsConcentratesTheLoadAndTheBandOverAnOpeningIsABarrier()
    {
        var probe = new LineModel();
        var (bottom, _, height) = StructuralAnalysisEngine.GetCourseBounds(probe, 4, 250.0);
        // Two 1000 mm openings that the course passes through, with an 800 mm pier between them.
        var line = WallWithOpenings((1000, 1000, bottom - 100, 2000), (2800, 1000, bottom - 100, 2000));

        double factor = StructuralAnalysisEngine.ComputePierLoadConcentration(line, 6000, 2000, 2800, 4, 250.0,
            out bool isPier, out bool isOverOpening, out double pierWidthMm, false, false);
        Assert.Equal(2.25, factor, 6);
        Assert.True(isPier);
        Assert.False(isOverOpening);
        Assert.Equal(800.0, pierWidthMm);

        // The course at the head of an opening, inside its span, rests on the lintel band.
        var low = WallWithOpenings((1000, 1000, 0, bottom + 0.1 * height));
        double overFactor = StructuralAnalysisEngine.ComputePierLoadConcentration(low, 6000, 1200, 1800, 4, 250.0,
            out _, out bool over, out _, false, false);
        Assert.True(over);
        Assert.Equal(0.25, overFactor);

        // Without openings the load is not concentrated.
        Assert.Equal(1.0, StructuralAnalysisEngine.ComputePierLoadConcentration(new LineModel(), 6000, 0, 600, 4, 250.0,
            out _, out _, out _, false, false));
    }

    [Fact]
    public void PierRockingGrowsWithTheOpeningToPierRatioAndOverloadsPastEightyFivePercentOfCompression()
    {
        var line = WallWithOpenings((600, 1200, 900, 1500));

        // 0.2 MPa shear × 2.4 × (1200 / 600) = 0.96 MPa; 0.85 × 0.3 MPa = 0.255 MPa of it is carried.
        double rocking = StructuralAnalysisEngine.ComputePierRockingStressMPa(line, 600, 250, 0.3, 0.2, out double excess, 0.3);
        Assert.Equal(0.96, rocking, 6);
        Assert.Equal(0.96 - 0.255, excess, 6);

        // At 83% of a 1.15 MPa compression there is no excess yet; the ratio is capped at 3.5 for
        // very narrow piers.
        StructuralAnalysisEngine.ComputePierRockingStressMPa(line, 600, 250, 0.3, 0.2, out double noExcess, 1.15);
        Assert.Equal(0.0, noExcess);
        Assert.Equal(0.2 * 2.4 * 3.5, StructuralAnalysisEngine.ComputePierRockingStressMPa(line, 100, 250, 0.3, 0.2, out _, 5.0), 6);

        // A wide pier (over 1400 mm) does not rock.
        Assert.Equal(0.0, StructuralAnalysisEngine.ComputePierRockingStressMPa(line, 1500, 250, 0.3, 0.2, out double none, 0.1));
        Assert.Equal(0.0, none);
    }

    [Fact]
    public void OpeningsInACourseShortenItsShearLengthAndGetLocalBedJointReinforcement()
    {
        var probe = new LineModel();
        var (bottom, _, _) = StructuralAnalysisEngine.GetCourseBounds(probe, 4, 250.0);
        var line = WallWithOpenings((500, 1200, bottom - 300, 2000), (2500, 900, bottom - 300, 2000));

        Assert.Equal(900.0, StructuralAnalysisEngine.GetShearResistingLengthMm(line, 3000, 4, 250.0));
        Assert.Equal(400.0, StructuralAnalysisEngine.GetShearResistingLengthMm(line, 1500, 4, 250.0));

        Assert.True(StructuralAnalysisEngine.HasLocalBedJointReinforcement(line, 1400, 2000, 4, 250.0));
        // Beside the openings, or in a course above them, the bed joint is not reinforced.
        Assert.False(StructuralAnalysisEngine.HasLocalBedJointReinforcement(line, 3500, 4000, 4, 250.0));
        var lowOpening = WallWithOpenings((500, 1200, 0, bottom - 400));
        Assert.False(StructuralAnalysisEngine.HasLocalBedJointReinforcement(lowOpening, 400, 1000, 4, 250.0));
    }

    [Fact]
    public void SlabLoadIsSharedByTheNearestBearingWallsAcrossTheSpan()
    {
        // A monolithic slab: a 6 m wall under a 4 m span carries 2 × (1 − 4 / 12) ≈ 1.33 m.
        Assert.Equal(4.0 / 3.0, StructuralAnalysisEngine.GetTributaryWidth(6.0, 4.0, FloorSlabType.MonolithicConcrete), 6);
        // Other slabs: a wall shorter than 0.85 of the span carries 0.22 of it, otherwise half.
        Assert.Equal(1.1, StructuralAnalysisEngine.GetTributaryWidth(4.0, 5.0, FloorSlabType.HollowCoreSlabs), 6);
        Assert.Equal(2.5, StructuralAnalysisEngine.GetTributaryWidth(6.0, 5.0, FloorSlabType.WoodenBeams), 6);

        var own = Guid.NewGuid();
        var segments = new List<StructuralAnalysisEngine.BracingSegment>
        {
            new(own, 1000, -1000, 1000, 1000),
            new(Guid.NewGuid(), 300, -1000, 300, 1000),
            new(Guid.NewGuid(), 4000, -1000, 4000, 1000),
            new(Guid.NewGuid(), 3000, -1000, 3000, 1000),
        };
        // The wall's own segment and hits closer than 450 mm are skipped; the result is in metres.
        Assert.Equal(3.0, StructuralAnalysisEngine.CastRayToNearestSegment(0, 0, 1, 0, own, segments), 6);
        Assert.Equal(0.0, StructuralAnalysisEngine.CastRayToNearestSegment(0, 0, -1, 0, own, segments));
    }
}
