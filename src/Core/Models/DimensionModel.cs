/*
 * Holds one dimension drawn on a plane: two endpoints, an offset, optional links from each end to
 * an element or wall line with an anchor kind and side sign, a value and a lock flag. Each
 * [ObservableProperty] field becomes a generated public property that raises change notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DaltaZo.Core.Models;

public partial class DimensionModel : ObservableObject
{
    /// <summary>
    /// A new instance gets a fresh identifier unless a caller or deserializer sets one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PlaneId { get; set; }
    [ObservableProperty] private double startX;
    [ObservableProperty] private double startY;
    [ObservableProperty] private double endX;
    [ObservableProperty] private double endY;
    [ObservableProperty] private double offset;
    [ObservableProperty] private Guid? startElementId;
    [ObservableProperty] private Guid? endElementId;
    [ObservableProperty] private DimensionAnchorKind startAnchorKind;
    [ObservableProperty] private DimensionAnchorKind endAnchorKind;
    [ObservableProperty] private Guid? startWallLineId;
    [ObservableProperty] private Guid? endWallLineId;
    [ObservableProperty] private int startWallSideSign;
    [ObservableProperty] private int endWallSideSign;
    [ObservableProperty] private double value;
    [ObservableProperty] private bool isLocked;
}
