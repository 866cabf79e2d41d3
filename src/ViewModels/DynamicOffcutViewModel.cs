/*
 * Holds one offcut for display, with its size, edges, source and destination rows and wall marks,
 * status and scrapped flag. Most properties store their value through SetProperty, which raises a
 * change notification only when the value differs. LeftEdgeText and RightEdgeText are computed
 * through UserInventoryItemViewModel.FormatEdge, so the edge setters notify them as well.
 * SourceBlockId, UsedInBlockId and IsUsedInWall are left out of JSON and XML serialization and
 * write their fields directly, so changing them raises no notification.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;

namespace DaltaZo.ViewModels;

public class DynamicOffcutViewModel : ObservableObject
{
    /// <summary>
    /// Plane text and both wall marks start as "-" so an unset value shows a dash, while names,
    /// rows and texts start empty.
    /// </summary>
    private string _planeText = "-";
    private string _sourceBlockName = string.Empty;
    private string _sourceWallMark = "-";
    private double _length;
    private double _width;
    /// <summary>
    /// Both edges start at EdgeTopology's zero value.
    /// </summary>
    private EdgeTopology _leftEdge;
    private EdgeTopology _rightEdge;
    private string _sourceRow = string.Empty;
    private string _destinationRow = string.Empty;
    private string _destinationWallMark = "-";
    private string _sourceText = string.Empty;
    private string _statusText = string.Empty;
    private bool _isScrapped;
    private Guid? _sourceBlockId;
    private Guid? _usedInBlockId;
    private bool _isUsedInWall;

    public string PlaneText { get => _planeText; set => SetProperty(ref _planeText, value); }
    public string SourceBlockName { get => _sourceBlockName; set => SetProperty(ref _sourceBlockName, value); }
    public string SourceWallMark { get => _sourceWallMark; set => SetProperty(ref _sourceWallMark, value); }
    public double Length { get => _length; set => SetProperty(ref _length, value); }
    public double Width { get => _width; set => SetProperty(ref _width, value); }

    public EdgeTopology LeftEdge
    {
        get => _leftEdge;
        // LeftEdgeText has no field of its own, so it is notified here, and only when SetProperty
        // reports a real change; without this a bound edge label would keep showing the old text.
        set { if (SetProperty(ref _leftEdge, value)) OnPropertyChanged(nameof(LeftEdgeText)); }
    }
    public string LeftEdgeText => UserInventoryItemViewModel.FormatEdge(LeftEdge);

    public EdgeTopology RightEdge
    {
        get => _rightEdge;
        set { if (SetProperty(ref _rightEdge, value)) OnPropertyChanged(nameof(RightEdgeText)); }
    }
    public string RightEdgeText => UserInventoryItemViewModel.FormatEdge(RightEdge);

    public string SourceRow { get => _sourceRow; set => SetProperty(ref _sourceRow, value); }
    public string DestinationRow { get => _destinationRow; set => SetProperty(ref _destinationRow, value); }
    public string DestinationWallMark { get => _destinationWallMark; set => SetProperty(ref _destinationWallMark, value); }
    public string SourceText { get => _sourceText; set => SetProperty(ref _sourceText, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool IsScrapped { get => _isScrapped; set => SetProperty(ref _isScrapped, value); }

    [JsonIgnore, XmlIgnore]
    public Guid? SourceBlockId { get => _sourceBlockId; set => _sourceBlockId = value; }

    [JsonIgnore, XmlIgnore]
    public Guid? UsedInBlockId { get => _usedInBlockId; set => _usedInBlockId = value; }

    [JsonIgnore, XmlIgnore]
    public bool IsUsedInWall { get => _isUsedInWall; set => _isUsedInWall = value; }
}
