/*
 * Describes one block type in the user's inventory: its system, mark prefix, role, shape,
 * reinforcement, dimensions, edges, count, note and status. Setters go through SetProperty, and
 * those for system, prefix, length, width and height also notify CatalogDisplayName, because that
 * name is rebuilt from them on each read. The edge setters likewise notify their formatted text.
 * FormatEdge turns an edge into a label and is also used by DynamicOffcutViewModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.ViewModels;

public class UserInventoryItemViewModel : ObservableObject
{
    private Guid? _catalogItemId;
    private string _markPrefix = "6-0";
    private WallBlockSystem _blockSystem;
    private BlockRole _role = BlockRole.Wall;
    /// <summary>
    /// Dimensions default to the project's regular block length, default wall thickness and course
    /// height.
    /// </summary>
    private double _length = ProjectConstants.RegularBlockLength;
    private double _width = ProjectConstants.DefaultWallThickness;
    private double _height = ProjectConstants.CourseHeight;
    private BlockShapeType _shape;
    private bool _isReinforced;
    private EdgeTopology _leftEdge;
    /// <summary>
    /// The right edge starts as Groove while the left edge keeps EdgeTopology's zero value.
    /// </summary>
    private EdgeTopology _rightEdge = EdgeTopology.Groove;
    private string _note = string.Empty;
    private string _status = string.Empty;
    private int _count;
    private int _usedCount;

    /// <summary>
    /// Set without SetProperty, so changes to the catalog link raise no notification.
    /// </summary>
    public Guid? CatalogItemId { get => _catalogItemId; set => _catalogItemId = value; }

    public WallBlockSystem BlockSystem
    {
        get => _blockSystem;
        set { if (SetProperty(ref _blockSystem, value)) OnPropertyChanged(nameof(CatalogDisplayName)); }
    }

    public string MarkPrefix
    {
        get => _markPrefix;
        set { if (SetProperty(ref _markPrefix, value)) OnPropertyChanged(nameof(CatalogDisplayName)); }
    }

    public BlockRole Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    public BlockShapeType Shape
    {
        get => _shape;
        set => SetProperty(ref _shape, value);
    }

    public bool IsReinforced
    {
        get => _isReinforced;
        set => SetProperty(ref _isReinforced, value);
    }

    public double Length
    {
        get => _length;
        set { if (SetProperty(ref _length, value)) OnPropertyChanged(nameof(CatalogDisplayName)); }
    }

    public double Width
    {
        get => _width;
        set { if (SetProperty(ref _width, value)) OnPropertyChanged(nameof(CatalogDisplayName)); }
    }

    public double Height
    {
        get => _height;
        set { if (SetProperty(ref _height, value)) OnPropertyChanged(nameof(CatalogDisplayName)); }
    }

    /// <summary>
    /// Ralmebex marks order Length, Height, Width; other systems order Width, Height, Length. "0.#"
    /// drops a trailing ".0", so 600 shows as "600" and 598.5 as "598.5".
    /// </summary>
    public string CatalogDisplayName => BlockSystem == WallBlockSystem.Ralmebex
        ? $"{MarkPrefix}\u0268{Length:0.#}x{Height:0.#}x{Width:0.#}"
        : $"{MarkPrefix}{Width:0.#}X{Height:0.#}X{Length:0.#}";

    public EdgeTopology LeftEdge
    {
        get => _leftEdge;
        set { if (SetProperty(ref _leftEdge, value)) OnPropertyChanged(nameof(LeftEdgeText)); }
    }
    public string LeftEdgeText => FormatEdge(LeftEdge);

    public EdgeTopology RightEdge
    {
        get => _rightEdge;
        set { if (SetProperty(ref _rightEdge, value)) OnPropertyChanged(nameof(RightEdgeText)); }
    }
    public string RightEdgeText => FormatEdge(RightEdge);

    public int Count
    {
        get => _count;
        // Negative values are clamped to zero before the comparison: setting -3 stores 0, and if
        // Count is already 0 no notification is raised.
        set => SetProperty(ref _count, Math.Max(0, value));
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// Written straight to the field, so bindings are not told when the used count changes.
    /// </summary>
    public int UsedCount { get => _usedCount; set => _usedCount = value; }

    /// <summary>
    /// Returns a Chinese label for Tenon, Groove and FlatCut; any other value, including one cast
    /// from an undefined number, falls back to its enum name via ToString.
    /// </summary>
    internal static string FormatEdge(EdgeTopology value)
    {
        return value switch
        {
            EdgeTopology.Tenon => "榫头",
            EdgeTopology.Groove => "榫槽",
            EdgeTopology.FlatCut => "切块",
            _ => value.ToString()
        };
    }
}
