/*
 * Tests the layout-generation rules that need no WPF types: transit wall chains that stand in for
 * their member walls in contour paths and line lists, the seam gap per block system, when an
 * opening cuts a course, and how the warehouse fills a block span from user stock and pooled
 * offcuts. The helpers build straight walls along the X axis, so a chain's offsets are plain X
 * differences. Parallel runs are off for the collection because the last test writes the static
 * RalmebexBlockLength, which the seam-gap test also reads.
 */
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services.MasonryGeneration;
using DaltaZo.Services.Optimization;
using DaltaZo.Services.Rendering3D;
using Xunit;

namespace DaltaZo.Tests;

// One test changes a RALMEBEX block size in the settings for a moment, so these run alone.
[CollectionDefinition(nameof(GenerationRulesTests), DisableParallelization = true)]
public class GenerationRulesCollection;

/// <summary>
/// Rules of the layout generation that run without WPF types: transit wall chains, the seam gap,
/// opening cut-outs, and the warehouse matching that fills block spans from stock.
/// </summary>
[Collection(nameof(GenerationRulesTests))]
public class GenerationRulesTests
{
    private static NodeModel Node(double x, double y) => new() { X = x, Y = y };

    /// <summary>
    /// Walls default to MegaBlock at 300 mm thickness, and the node ids are copied too, so lookups
    /// by StartNodeId or EndNodeId find the same node objects.
    /// </summary>
    private static LineModel Wall(NodeModel a, NodeModel b, WallBlockSystem system = WallBlockSystem.MegaBlock) => new()
    {
        StartNode = a, EndNode = b, StartNodeId = a.Id, EndNodeId = b.Id, Thickness = 300, BlockSystem = system
    };

    /// <summary>
    /// The From and To order records which way the path walks the line, independent of the line's
    /// own start and end.
    /// </summary>
    private static ContourStep Step(LineModel line, NodeModel from, NodeModel to) => new() { Line = line, From = from, To = to };

    /// <summary>
    /// Builds a chain along the X axis with unit direction (1, 0) and a length taken from the X
    /// span. Each member gets its offsets from the chain start: for example, a wall from x = 3000
    /// to 6000 in a chain starting at 0 gets offsets 3000 and 6000.
    /// </summary>
    private static TransitWallChain Chain(NodeModel start, NodeModel end, params LineModel[] segments)
    {
        // The virtual line is a new wall between the chain ends, so it has its own Id, distinct
        // from every member's.
        var virtualLine = Wall(start, end);
        double length = end.X - start.X;
        return new TransitWallChain(virtualLine, start, end, 1, 0, length,
            segments.Select(s => new TransitWallSegmentInfo(s, true, s.StartNode!.X - start.X, s.EndNode!.X - start.X)).ToList(),
            [], []);
    }

    [Fact]
    public void ContourPathJoinsChainSegmentsAcrossARailingAndKeepsTheRest()
    {
        NodeModel n0 = Node(0, 0), n1 = Node(3000, 0), n2 = Node(3600, 0), n3 = Node(6000, 0), n4 = Node(6000, 4000);
        var w1 = Wall(n0, n1);
        // The railing lies between the two chain members but is not listed in the chain, yet the
        // rewrite must still absorb its step.
        var railing = Wall(n1, n2, WallBlockSystem.BalconyRailing);
        var w2 = Wall(n2, n3);
        var x = Wall(n3, n4);
        var chain = Chain(n0, n3, w1, w2);

        var path = TransitWallChainService.RewriteContourPath(
            [Step(w1, n0, n1), Step(railing, n1, n2), Step(w2, n2, n3), Step(x, n3, n4)], [chain]);

        // Four steps collapse to two: one step along the virtual line from n0 to n3, then the
        // untouched side wall x.
        Assert.Equal(2, path.Count);
        Assert.Same(chain.VirtualLine, path[0].Line);
        Assert.Same(n0, path[0].From);
        Assert.Same(n3, path[0].To);
        Assert.Same(x, path[1].Line);
    }

    [Fact]
    public void ChainStepRunsAgainstTheChainWhenThePathDoes_AndAnEnclosedChainIsNotAPath()
    {
        NodeModel n0 = Node(0, 0), n1 = Node(3000, 0);
        var w1 = Wall(n0, n1);
        var chain = Chain(n0, n1, w1);

        // The single step walks the member from n1 back to n0, so the chain step must be reversed
        // as well.
        var reversed = TransitWallChainService.RewriteContourPath([Step(w1, n1, n0)], [chain]);
        Assert.Same(chain.EndNode, reversed.Single().From);
        Assert.Same(chain.StartNode, reversed.Single().To);

        // The record copy differs only in HasEnclosingLoopContour, so the empty result comes from
        // that flag alone.
        var enclosed = chain with { HasEnclosingLoopContour = true };
        Assert.Empty(TransitWallChainService.RewriteContourPath([Step(w1, n0, n1)], [enclosed]));
    }

    [Fact]
    public void ChainMembersAreReplacedByTheVirtualLineAndMarkedTogether()
    {
        NodeModel n0 = Node(0, 0), n1 = Node(3000, 0), n2 = Node(6000, 0), n3 = Node(6000, 4000);
        var w1 = Wall(n0, n1);
        var w2 = Wall(n1, n2);
        var other = Wall(n2, n3);
        var chain = Chain(n0, n2, w1, w2);

        var effective = TransitWallChainService.BuildEffectiveLineList([w1, w2, other], [chain]);
        // The comparison is order-sensitive: lines outside any chain are kept first, and the
        // virtual line comes after them.
        Assert.Equal([other.Id, chain.VirtualLine.Id], effective.Select(l => l.Id));

        var processed = new HashSet<Guid>();
        // Only w2 is marked, yet the whole chain and its virtual line end up processed.
        TransitWallChainService.MarkLineAndChainMembersProcessed(w2.Id, [chain], processed);
        Assert.Equal(new HashSet<Guid> { w1.Id, w2.Id, chain.VirtualLine.Id }, processed);
    }

    [Fact]
    public void RalmebexSeamGapIsCappedAtHalfABlock()
    {
        var line = Wall(Node(0, 0), Node(6000, 0), WallBlockSystem.Ralmebex);
        double unit = SeamLayoutAnalyzer.GetBlockLength(line);
        // The Ralmebex gap is the smaller of its own minimum overlap and half a block, while the
        // default MegaBlock wall falls back to the general minimum overlap.
        Assert.Equal(Math.Min(ProjectConstants.RalmebexMinimumSeamOverlap, unit / 2.0), SeamLayoutAnalyzer.GetRequiredSeamGap(line));
        Assert.Equal(ProjectConstants.MinimumSeamOverlap, SeamLayoutAnalyzer.GetRequiredSeamGap(Wall(Node(0, 0), Node(6000, 0))));
    }

    [Fact]
    public void OpeningCutsACourseOnlyWhereItCoversPartOfItsHeight()
    {
        var line = Wall(Node(0, 0), Node(6000, 0));
        line.CourseCount = 6;
        // The opening's top sits halfway up course 1, so it fills course 0 completely and only the
        // lower half of course 1.
        double top = line.GetCourseLocalBottomZ(1) + line.GetCourseHeight(1) / 2.0;
        line.Openings.Add(new OpeningModel { Type = OpeningType.Window, DistanceFromStart = 1000, Width = 900, Elevation = 0, Height = top });

        Assert.True(WarehouseOffcutService.HasOpeningCutout(line, 1, 800, 1400));
        Assert.False(WarehouseOffcutService.HasOpeningCutout(line, 0, 800, 1400));   // whole course height is open
        // The span overlaps the opening, which runs from 1000 to 1900, by just 0.5 mm, and that
        // overlap is not counted as a cut-out.
        Assert.False(WarehouseOffcutService.HasOpeningCutout(line, 1, 400, 1000.5)); // only touches the jamb
        Assert.False(WarehouseOffcutService.HasOpeningCutout(line, 3, 800, 1400));   // above the opening
    }

    [Fact]
    public void UserStockPrefersTheExactPieceAndCutsALongerOneOnlyWhenAllowed()
    {
        var warehouse = new ProjectWarehouse();
        var line = Guid.NewGuid();
        warehouse.AddUserInventory(700, 300, 1, EdgeTopology.Tenon, EdgeTopology.Groove, "", WallBlockSystem.MegaBlock, 250);
        warehouse.AddUserInventory(451, 300, 1, EdgeTopology.Tenon, EdgeTopology.Groove, "", WallBlockSystem.MegaBlock, 250);

        // The 451 piece is taken for a 450.4 request rather than cutting the 700, so a 0.6 mm
        // difference still counts as an exact fit. The taken item is marked Used.
        var exact = warehouse.TryTakeUserCatalogBlock(450.4, 300, 250, WallBlockSystem.MegaBlock, BlockRole.Wall, BlockShapeType.Regular, false, 1, line);
        Assert.Equal(451, exact!.Length);
        Assert.Equal(WarehouseItemStatus.Used, exact.Status);

        // Only the 700 piece is left, so without on-site cutting nothing fits. A U-shaped belt
        // role also refuses this wall stock.
        Assert.Null(warehouse.TryTakeUserCatalogBlock(450, 300, 250, WallBlockSystem.MegaBlock, BlockRole.Wall, BlockShapeType.Regular, false, 1, line, allowOnSiteCutting: false));
        Assert.Null(warehouse.TryTakeUserCatalogBlock(450, 300, 250, WallBlockSystem.MegaBlock, BlockRole.UShapeBelt, BlockShapeType.Regular, false, 1, line));
        // With cutting allowed by default, the longer piece is finally used.
        Assert.Equal(700, warehouse.TryTakeUserCatalogBlock(450, 300, 250, WallBlockSystem.MegaBlock, BlockRole.Wall, BlockShapeType.Regular, false, 1, line)!.Length);
    }

    [Fact]
    public void PooledOffcutMatchPrefersTheExactLengthThenTheShortestAndSkipsUserStock()
    {
        var warehouse = new ProjectWarehouse();
        var line = Guid.NewGuid();
        foreach (var length in new[] { 450.0, 420.0, 401.0, 700.0 })
            warehouse.AddDynamicOffcut(length, 300, 0, EdgeTopology.Tenon, EdgeTopology.FlatCut, line, "offcut", WallBlockSystem.MegaBlock, 250);
        // The 400 user item would be the exact fit, but the pooled offcut search passes it over.
        warehouse.AddUserInventory(400, 300, 1, EdgeTopology.Tenon, EdgeTopology.FlatCut, "", WallBlockSystem.MegaBlock, 250);

        var first = BlockReuseHelper.TryTakeGenericBulkBlock(warehouse, WallBlockSystem.MegaBlock, 400, 600, 300, 250, 1, BlockRole.Wall, false, line);
        var second = BlockReuseHelper.TryTakeGenericBulkBlock(warehouse, WallBlockSystem.MegaBlock, 400, 600, 300, 250, 1, BlockRole.Wall, false, line);
        var third = BlockReuseHelper.TryTakeGenericBulkBlock(warehouse, WallBlockSystem.MegaBlock, 400, 600, 300, 250, 1, BlockRole.Wall, false, line);

        // Among the pooled offcuts, successive calls take the shortest one that fits: 401, then
        // 420, then 450.
        Assert.Equal([401.0, 420.0, 450.0], new[] { first!.Length, second!.Length, third!.Length });
        // Only the over-long offcut and the user item remain, so the fourth call finds nothing.
        Assert.Null(BlockReuseHelper.TryTakeGenericBulkBlock(warehouse, WallBlockSystem.MegaBlock, 400, 600, 300, 250, 1, BlockRole.Wall, false, line));
    }

    [Fact]
    public void StarterStockServesOnlyTheFirstCourseAndDoubleFlatOffcutsAreScrapped()
    {
        // Starter stock matches a starter placeholder in course 0, and the same pairing is refused
        // in course 2.
        Assert.True(ProjectWarehouse.IsCompatibleWithPlaceholder(BlockRole.Starter, BlockRole.Starter, 0));
        Assert.False(ProjectWarehouse.IsCompatibleWithPlaceholder(BlockRole.Starter, BlockRole.Starter, 2));

        var warehouse = new ProjectWarehouse();
        // An offcut with flat cuts on both ends is scrapped as soon as it is added. One keeping a
        // tenon stays available.
        var flat = warehouse.AddDynamicOffcut(300, 300, 0, EdgeTopology.FlatCut, EdgeTopology.FlatCut, Guid.NewGuid(), "offcut");
        var locked = warehouse.AddDynamicOffcut(300, 300, 0, EdgeTopology.Tenon, EdgeTopology.FlatCut, Guid.NewGuid(), "offcut");
        Assert.Equal(WarehouseItemStatus.Scrapped, flat.Status);
        Assert.Equal(WarehouseItemStatus.Available, locked.Status);
    }

    [Fact]
    public void RalmebexBlockSizesOutsideTheThreeCourseRulesStopTheLayout()
    {
        Assert.True(Ralmebex3RowConstraints.IsSupported());
        double length = ProjectConstants.RalmebexBlockLength;
        try
        {
            // A block length equal to the course height falls outside the three-course rules.
            ProjectConstants.RalmebexBlockLength = ProjectConstants.RalmebexCourseHeight;
            Assert.False(Ralmebex3RowConstraints.IsSupported());
        }
        finally
        {
            // The previous length is restored even if an assertion fails, so later tests see the
            // default size.
            ProjectConstants.RalmebexBlockLength = length;
        }
    }
}
