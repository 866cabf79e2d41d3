using System.Windows;
using System.Windows.Media.Media3D;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Constants;
using DaltaZo.Services;

namespace DaltaZo.Models;

/// <summary>
/// Insets are distances along the length from each end to the cut edge, taken at local width 0 and
/// at local width Width. All four at zero means a rectangle.
/// </summary>
public class BlockModel : ObservableObject {
    private const double BevelTolerance = 0.5;

    private double startInsetY0 = 0;
    private double startInsetYWidth = 0;
    private double endInsetY0 = 0;
    private double endInsetYWidth = 0;

    /// <summary>
    /// Zero insets are left out of JSON, so rectangular blocks serialise without them and read back
    /// as zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double StartInsetY0 {
        get => this.startInsetY0;
        set => this.startInsetY0 = value;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double StartInsetYWidth {
        get => this.startInsetYWidth;
        set => this.startInsetYWidth = value;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double EndInsetY0 {
        get => this.endInsetY0;
        set => this.endInsetY0 = value;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double EndInsetYWidth {
        get => this.endInsetYWidth;
        set => this.endInsetYWidth = value;
    }

    /// <summary>True if start edge has a bevel cut (insets differ).</summary>
    [JsonIgnore]
    public bool HasStartBevel => Math.Abs(StartInsetYWidth - StartInsetY0) > 0.5;

    /// <summary>True if end edge has a bevel cut (insets differ).</summary>
    [JsonIgnore]
    public bool HasEndBevel => Math.Abs(EndInsetYWidth - EndInsetY0) > 0.5;

    /// <summary>True if any edge has a bevel cut.</summary>
    [JsonIgnore]
    public bool HasAngledCut => HasStartBevel || HasEndBevel;

    /// <summary>Angle of start bevel in degrees (0 if no bevel).</summary>
    [JsonIgnore]
    public double StartBevelAngleDeg {
        get {
            // The negated comparison also returns 0 when Width is NaN. The angle is measured from
            // a square end: insets 0 and 30 on a 300-wide block give atan(30/300), about 5.7°.
            if (!(Width > 0.001) || !HasStartBevel) return 0;
            double dy = Math.Abs(StartInsetYWidth - StartInsetY0);
            return Math.Atan2(dy, Width) * 180.0 / Math.PI;
        }
    }

    /// <summary>Angle of end bevel in degrees (0 if no bevel).</summary>
    [JsonIgnore]
    public double EndBevelAngleDeg {
        get {
            // Same rule as the start angle, using the end insets.
            if (!(Width > 0.001) || !HasEndBevel) return 0;
            double dy = Math.Abs(EndInsetYWidth - EndInsetY0);
            return Math.Atan2(dy, Width) * 180.0 / Math.PI;
        }
    }

    /// <summary>
    /// localY runs across the width, and the start x is interpolated between the two start insets.
    /// Insets 0 and 30 on a 300-wide block give 15 at localY 150. A zero width returns the inset at
    /// local width 0.
    /// </summary>
    public double GetStartXAt(double localY) {
        if (Width <= 0.000001) return StartInsetY0;
        double t = localY / Width;
        return StartInsetY0 + (StartInsetYWidth - StartInsetY0) * t;
    }

    /// <summary>
    /// End insets are measured back from Length, so insets 30 and 0 on a 600 block give x 570 at
    /// local width 0 and 600 at Width.
    /// </summary>
    public double GetEndXAt(double localY) {
        if (Width <= 0.000001) return Length - EndInsetY0;
        double t = localY / Width;
        double endW = Length - EndInsetY0;
        double endW2 = Length - EndInsetYWidth;
        return endW + (endW2 - endW) * t;
    }

    /// <summary>
    /// Local 2D outline of the block in pure local coordinates — no rotation
    /// and no translation applied.
    /// </summary>
    public Point[] GetLocalOutlinePoints() {
        double L = Length, W = Width;
        double y0 = StartInsetY0, y1 = StartInsetYWidth;
        double y2 = Length - EndInsetY0, y3 = Length - EndInsetYWidth;
        // Vertices run start-bottom, end-bottom, end-top, start-top, so consecutive points form
        // the edges of a closed outline.
        return [new(y0, 0), new(y2, 0), new(y3, W), new(y1, W)];
    }

    /// <summary>
    /// World-coordinate outline (used for pick hit-testing).
    ///
    /// Applies BOTH rotation AND translation:
    /// - Rotation: RotationZ degrees around the block's local origin
    /// - Translation: adds Position.X/Y so the outline lands at world coords
    /// </summary>
    public Point[] GetWorldOutlinePoints() {
        // Rotation by RotationZ about the local origin, then translation. ApplyWorldBevelCut
        // applies the exact inverse.
        double rad = RotationZ * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        var local = GetLocalOutlinePoints();
        var result = new Point[4];
        for (int i = 0; i < 4; i++) {
            double lx = local[i].X, ly = local[i].Y;
            result[i] = new Point(
                Position.X + lx * cos - ly * sin,
                Position.Y + lx * sin + ly * cos);
        }
        return result;
    }

    /// <summary>
    /// Sets the start or end insets from a cutting line given in world coordinates.
    /// The cut points are transformed into the block's local frame (rotation and position).
    /// Z coordinates are not modified.
    /// </summary>
    public void ApplyWorldBevelCut(Point cutPointA, Point cutPointB, bool isStartEnd) {
        // Degenerate blocks keep their insets unchanged.
        if (Width <= 0.001 || Length <= 0.001) return;

        // Inverse rotation: transform cut points into block's local coordinate system
        double radInverse = RotationZ * Math.PI / 180.0;
        double cosInv = Math.Cos(radInverse);
        double sinInv = Math.Sin(radInverse);

        double xA = cutPointA.X - Position.X;
        double yA = cutPointA.Y - Position.Y;
        // The transposed rotation undoes the rotation of GetWorldOutlinePoints once the position
        // offset is removed.
        double u0 = xA * cosInv + yA * sinInv;
        double v0 = -xA * sinInv + yA * cosInv;

        double xB = cutPointB.X - Position.X;
        double yB = cutPointB.Y - Position.Y;
        double u1 = xB * cosInv + yB * sinInv;
        // v1 holds the change in v from A to B, not B's own v coordinate.
        double v1 = -xB * sinInv + yB * cosInv - v0;

        // A line with no change across the width never crosses both long faces, so the cut is
        // ignored.
        if (Math.Abs(v1) < 0.0001) return;

        // Find u-coordinates where the cutting line crosses v = 0 and v = Width local boundaries
        double t = (u1 - u0) / v1;
        double xLo0 = u0 + (0 - v0) * t;
        double xLoW = u0 + (Width - v0) * t;

        if (isStartEnd) {
            // Only the slope is kept. Insets are measured from the crossing nearer the start, so
            // one start inset is always 0: crossings 10 and 40 give insets 0 and 30.
            double minX = Math.Min(xLo0, xLoW);
            // Limit cut so length is at least 5.0 mm
            double maxStart = Math.Max(0, Length - EndInsetY0 - 5.0);
            double maxEnd = Math.Max(0, Length - EndInsetYWidth - 5.0);

            // Insets are stored to 0.01 mm.
            StartInsetY0 = Math.Round(Math.Clamp(xLo0 - minX, 0, maxStart), 2);
            StartInsetYWidth = Math.Round(Math.Clamp(xLoW - minX, 0, maxEnd), 2);
        } else {
            // Mirror of the start case: the crossing farthest along the length gets inset 0.
            // Crossings 560 and 590 on a 600 block give end insets 30 and 0.
            double maxX = Math.Max(xLo0, xLoW);
            // Limit cut so length is at least 5.0 mm
            double maxStart = Math.Max(0, Length - StartInsetY0 - 5.0);
            double maxEnd = Math.Max(0, Length - StartInsetYWidth - 5.0);

            EndInsetY0 = Math.Round(Math.Clamp(maxX - xLo0, 0, maxStart), 2);
            EndInsetYWidth = Math.Round(Math.Clamp(maxX - xLoW, 0, maxEnd), 2);
        }
    }

    /// <summary>Remove bevel: rectangular block (all four insets are zero).</summary>
    public void ClearBevels() {
        StartInsetY0 = 0;
        StartInsetYWidth = 0;
        EndInsetY0 = 0;
        EndInsetYWidth = 0;
    }

    // ── Note helper ──────────────────────────────────────────────────────────
    public string? FormatBevelNote() {
        // Angles print with at most one decimal. Null means both ends are square.
        if (HasStartBevel && HasEndBevel)
            return $"∠ {StartBevelAngleDeg:0.#}° / {EndBevelAngleDeg:0.#}°";
        if (HasStartBevel)
            return $"∠ {StartBevelAngleDeg:0.#}°";
        if (HasEndBevel)
            return $"∠ {EndBevelAngleDeg:0.#}°";
        return null;
    }

    // ── Core identifiers ──────────────────────────────────────────────────
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PlaneId { get; set; }
    public Guid ParentLineId { get; set; }
    public int CourseIndex { get; set; }

    // ── Catalog recognition ───────────────────────────────────────────────
    public Guid? CatalogItemId { get; set; }
    public string? CustomMarkPrefix { get; set; }

    // ── Geometry ──────────────────────────────────────────────────────────
    public WallBlockSystem BlockSystem { get; set; }

    /// <summary>Block length (mm)</summary>
    public double Length { get; set; }

    /// <summary>Block width (mm)</summary>
    public double Width { get; set; }

    /// <summary>
    /// Block height along Z (mm).
    /// </summary>
    public double Height { get; set; } = ProjectConstants.CourseHeight;

    /// <summary>Factory block length from the supplier catalog (mm).</summary>
    public double FactoryLength { get; set; }

    public BlockRole Role { get; set; } = BlockRole.Wall;
    public BlockShapeType Shape { get; set; }

    /// <summary>Connection type of the block's starting edge (block-local Y=0).</summary>
    public EdgeTopology LeftEdge { get; set; }

    /// <summary>Connection type of the block's end edge (block-local Y=Length).</summary>
    public EdgeTopology RightEdge { get; set; } = EdgeTopology.Groove;

    // ── Offcut / Warehouse ────────────────────────────────────────────────
    public Guid? WarehouseItemId { get; set; }
    public OffcutSourceInfo? SourceInfo { get; set; }

    // ── Interactive plane controls ────────────────────────────────────────
    public bool IsLocked {
        // Only this property raises change notification here.
        get; set => SetProperty(ref field, value);
    }

    // ── Placement ─────────────────────────────────────────────────────────
    /// <summary>
    /// Position of the block's local origin in world coordinates.
    /// </summary>
    public Point3D Position { get; set; }
    /// <summary>Rotation around Z axis in degrees.</summary>
    public double RotationZ { get; set; }

    /// <summary>
    /// Absolute bottom Z coordinate of the block body (<c>Position.Z</c>),
    /// rounded to one decimal.
    /// </summary>
    [JsonIgnore]
    public double AbsoluteBottomZ => Math.Round(Position.Z, 1);

    /// <summary>
    /// Absolute top Z coordinate of the block body (Position.Z + Height),
    /// rounded to one decimal.
    /// </summary>
    [JsonIgnore]
    public double AbsoluteTopZ => Math.Round(Position.Z + Height, 1);

    /// <summary>True if this block has an opening cutout.</summary>
    public bool HasOpeningCutout { get; set; }

    /// <summary>True if this block is an offcut piece.</summary>
    public bool IsOffcut { get; set; }

    /// <summary>True if this block has a custom side groove.</summary>
    public bool HasCustomSideGroove { get; set; }

    /// <summary>Reinforced block.</summary>
    public bool IsReinforced { get; set; }

    /// <summary>True for blocks whose tenon has been cut off.</summary>
    public bool IsTenonCutOff { get; set; }

    // ── Business fields ───────────────────────────────────────────────────

    /// <summary>Single-line remark from the specification table (user-editable).</summary>
    public string? Note {
        get;
        set {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            // After normalisation, blank text and null compare equal, so DisplayName is notified
            // only on a real change.
            if (SetProperty(ref field, normalized))
                OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsRalmebex => BlockSystem == WallBlockSystem.Ralmebex;

    public bool IsRalmebexU => IsRalmebex && Role == BlockRole.UShapeBelt;

    /// <summary>
    /// Specification name of block type without user note.
    /// If the block matches a catalog item, the marking is built from the catalog card.
    /// Otherwise, it is composed from code prefix and geometry.
    /// </summary>
    public string SpecificationBaseName {
        get {
            // The catalogue is matched again on every read, including each DisplayName read.
            var item = BlockCatalogService.Instance.MatchBlockModel(this);
            if (item is not null) {
                // A catalogue match falls back to the card's width and orderable length when the
                // block's own values are zero.
                double baseW = Math.Round(Width > 0 ? Width : item.Width);
                double fl = FactoryLength > 0 ? FactoryLength : item.GetOrderableFactoryLength(Length);
                // A whitespace-only custom prefix counts as absent.
                string prefix = !string.IsNullOrWhiteSpace(CustomMarkPrefix) ? CustomMarkPrefix! : item.MarkPrefix;

                if (IsRalmebex) {
                    // RALMEBEX markings use the card's height and width, not the block's. Length 600
                    // with a 300 by 200 card gives the prefix followed by -600×300×200.
                    double localW = Math.Round(item.Width);
                    double localH = Math.Round(item.Height);
                    return $"{prefix}-{fl:0}×{localH:0}×{localW:0}";
                }
                return $"{prefix}{baseW:0}×{fl:0}";
            }

            if (IsRalmebex) {
                double len = FactoryLength > 0 ? FactoryLength : ProjectConstants.RalmebexBlockLength;
                // A block whose width matches the course height while its height does not is taken
                // as laid on its side. Height and width then swap places in the marking.
                bool rotated300 = Math.Abs(Width - ProjectConstants.RalmebexCourseHeight) < 1.0
                    && Height > 0
                    && Math.Abs(Height - ProjectConstants.RalmebexCourseHeight) > 1.0;
                double th1 = rotated300
                    ? ProjectConstants.RalmebexCourseHeight
                    : (Height > 0 ? Math.Round(Height) : ProjectConstants.RalmebexCourseHeight);
                double th2 = rotated300
                    ? Math.Round(Height)
                    : (Width > 0 ? Math.Round(Width) : 200);
                string prefix = !string.IsNullOrWhiteSpace(CustomMarkPrefix)
                    ? CustomMarkPrefix!
                    : IsReinforced ? "ПСБАс-600" : Role == BlockRole.UShapeBelt ? "ПСББ-600" : "ПСБс-600";
                return $"{prefix}-{len:0}×{th1:0}×{th2:0}";
            }

            // Without a catalogue match or the RALMEBEX system, the code depends on role, reinforcement
            // and corner shape. Reinforcement takes precedence over shape.
            string code;
            if (!string.IsNullOrWhiteSpace(CustomMarkPrefix)) {
                code = CustomMarkPrefix!;
            } else {
                code = (Role == BlockRole.UShapeBelt)
                    ? (IsReinforced ? "ПСББА-400-1490" : Shape == BlockShapeType.CornerLeft ? "ПСББУ-400-1490" : Shape == BlockShapeType.CornerRight ? "ПСББП-400-1490" : "ПСББ-400-1490")
                    : (Role == BlockRole.Cantilever)
                        ? (IsReinforced ? "ПСБА-400-1390" : Shape == BlockShapeType.CornerLeft ? "ПСБКУ-400-1390" : Shape == BlockShapeType.CornerRight ? "ПСБКП-400-1390" : "ПСБК-400-1390")
                        : (IsReinforced ? "ПСБА-400-1390" : Shape == BlockShapeType.CornerLeft ? "ПСБУ-400-1390" : Shape == BlockShapeType.CornerRight ? "ПСБП-400-1390" : "ПСБ-400-1390");
            }

            double rawLength = FactoryLength > 0 ? FactoryLength : Length;
            // Without a factory length the ordered length is derived. Length 400.4 rounds to 400
            // and stays 400, while 400.6 rounds to 401 and goes up to 500. The result is clamped
            // between MinCutLength and RegularBlockLength. Other shapes take the corner length
            // chosen by width.
            if (FactoryLength <= 0) {
                if (IsReinforced) {
                    rawLength = ProjectConstants.RegularBlockLength;
                } else if (Shape == BlockShapeType.StandardRectangular) {
                    // Round the actual parsed length to the nearest integer before taking 100 mm increments.
                    rawLength = Math.Ceiling(Math.Round(Length) / 100.0) * 100.0;
                    if (rawLength > ProjectConstants.RegularBlockLength) {
                        rawLength = ProjectConstants.RegularBlockLength;
                    }

                    if (rawLength < ProjectConstants.MinCutLength) {
                        rawLength = ProjectConstants.MinCutLength;
                    }
                } else {
                    rawLength = Width >= 400
                        ? ProjectConstants.CornerBlockLength400
                        : ProjectConstants.CornerBlockLength300;
                }
            }

            // Width prints with no decimals, so the code is followed by text like 300×600.
            return $"{code}{Width:0}×{rawLength:0}";
        }
    }

    /// <summary>Display name: specification name plus the optional user note.</summary>
    public string DisplayName {
        get {
            string spec = SpecificationBaseName;
            // The setter never stores blank text, so an empty check is enough.
            return !string.IsNullOrEmpty(Note) ? $"{spec} ({Note})" : spec;
        }
    }

    /// <summary>Type name of the block, its role's name (see <c>CatalogConstants.UBlockTypeName</c>).</summary>
    [JsonIgnore]
    public string BlockType => Role.ToString();
}
