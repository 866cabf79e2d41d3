using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DaltaZo.Controls;

/// <summary>
/// A link drawn over the 3D view between a block and the block its offcut went to or came from:
/// the two block centres, the unit direction from start to end and the distance between them.
/// </summary>
public sealed record OffcutBounds3DOverlayItem(Point3D Start, Point3D End, Vector3D Normal, double Distance);

/// <summary>
/// A caption of the offcut overlay: a header, its details and the accent colour of its kind.
/// </summary>
public sealed record OffcutVector3DOverlayItem(string Header, string Details, Color AccentColor);
