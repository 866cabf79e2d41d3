/*
 * Holds the decisions for one angled node: its wall cut, joint strategy, turn angle and three
 * boolean flags, all set once at initialization.
 */
using DaltaZo.Models;

namespace DaltaZo.Services.MasonryGeneration;

public sealed class AngledNodeCutInfo
{
    public required AngledWallCut Cut { get; init; }
    public required AngledJointStrategy Strategy { get; init; }
    public double TurnAngleDeg { get; init; }
    public bool RequiresCornerReinforcement { get; init; }
    public bool IsUShapeBelt { get; init; }
    public bool NeedsRowBlockBevel { get; init; }
}
