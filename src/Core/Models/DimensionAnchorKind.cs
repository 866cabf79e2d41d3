namespace DaltaZo.Core.Models;

/// <summary>
/// The values are assigned explicitly, so reordering the members does not change any member's
/// number.
/// </summary>
public enum DimensionAnchorKind {
	NodeOrOpening = 0,
	PhantomCorner = 1,
	PhantomWallFace = 2,
	// Older names of the node and corner anchors.
	ClassicNode = NodeOrOpening,
	ModelCorner = PhantomCorner,
}
