namespace DaltaZo.Models;

/// <summary>
/// Miter is 1 here but 0 in MegaBlockAngledJointMode. Converting between the two enums must
/// therefore go by name, not by number.
/// </summary>
public enum AngledJointStrategy {
	Standard90,
	Miter,
	Overlap,
	// A right-angle or straight joint: no angled strategy, the corner blocks take it.
	None = Standard90
}

public enum AngularConstraint { None, Horizontal, Vertical, Oblique = None }

public enum BalconyRailingStyle {
	MetalBalusters,
	TemperedGlass,
	HorizontalSlats,
	// Balusters under the name the railing mesh uses.
	Spindles = MetalBalusters
}

/// <summary>
/// Auto has the value 0, so an unset field of this type reads as Auto.
/// </summary>
public enum BalconyRoofMode {
	Auto,
	WithRoof,
	NoRoof
}

public enum BedJointRebarRule {
	None,
	StandardEvery3rd,
	Every2ndCourse,
	EveryCourseSeismic,
	SillsAndFirstOnly
}

public enum BlockAlignment { Center, Exterior, Interior }

public enum BlockLengthSupplyMode {
	FixedLength,
	SteppedRange
}

public enum BlockPricingMode {
	PerCubicMeter,
	PerPiece
}

public enum BlockRole {
	Starter,
	Wall,
	UShapeBelt,
	// The starter course under the name the block marks use (its marks are the ПСБК ones).
	Cantilever = Starter,
	// The names the layout generators use for the same three course roles: the bottom course,
	// the body of the wall (lintels included) and the top course.
	Socle = Starter,
	BaseCourse = Starter,
	Default = Starter,
	StructuralSee = Wall,
	SolidBody = Wall,
	Regular = Wall,
	Standard = Wall,
	Filling = Wall,
	Lintel = Wall,
	Corner = UShapeBelt,
	// The starter course's T-shaped block under the name the wall sheets use.
	TShapeMain = Starter
}

public enum BlockShapeType {
	Regular,
	CornerLeft,
	CornerRight,
	LShapeSmall,
	// The plain rectangular block under the name the ordered-length rule uses.
	StandardRectangular = Regular,
	// The plain block under the names the generators use, and the U belt corner hands.
	Closer = Regular,
	Rectangle = Regular,
	RalmebexStandardFlat = Regular,
	UShapeLeft = CornerLeft,
	UShapeRight = CornerRight,
	// The straight block under the name the drawing sheets use.
	StraightUnit = Regular,
	// The standard block shape of the second wall system under the name the 3D rotate gizmo uses.
	S4 = Regular,
	// The straight (not corner) block under the name the insert panel and the floor plan use.
	Straight = Regular
}

// ПРОЕМЫ И ОКНА
public enum DoorKind {
	Entrance,
	Interior,
	Balcony
}

public enum EdgeTopology { Tenon, Groove, FlatCut, Unknown }

public enum FloorSlabType {
	WoodenBeams,
	MonolithicConcrete,
	HollowCoreSlabs,
	LightSteelOrTruss
}

public enum MegaBlockAngledJointMode {
	Miter,
	Overlap
}
