using DaltaZo.Models;
using System.Collections.Generic;

namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>
    /// A wall segment lying along a continuous chain, with its direction on the chain
    /// and its start and end distances measured along the chain.
    /// </summary>
    public sealed record TransitWallSegmentInfo(
        LineModel SegmentLine,
        bool IsForwardOnChain,
        double StartDistOnChain,
        double EndDistOnChain
    );

    /// <summary>
    /// A branch line joining the chain at one of its interior nodes.
    /// </summary>
    public sealed record TransitInteriorTeeBranch(
        NodeModel TeeNode,
        LineModel BranchLine
    );

    /// <summary>
    /// A chain of wall segments along one direction, flattened to a single distance coordinate.
    /// </summary>
    public sealed record TransitWallChain(
        LineModel VirtualLine,
        NodeModel StartNode,
        NodeModel EndNode,
        double UnitX,
        double UnitY,
        double TotalLength,
        List<TransitWallSegmentInfo> Segments,
        List<NodeModel> InteriorNodes,
        List<TransitInteriorTeeBranch> InteriorBranches,
        bool HasEnclosingLoopContour = false
    );
}
