/*
 * One callout row for the wall scheme: fixed texts and the target blocks are set once at creation,
 * the count and primary block derive from the list, and only IsSelected changes afterwards.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DaltaZo.ViewModels;

/// <summary>
/// Записка, согласованная с метками на схеме: одна запись — один рисунок метки.
/// </summary>
public partial class WallCalloutItem : ObservableObject
{
    public int Number { get; init; }

    public string CoursesRangeText { get; init; } = string.Empty;

    public string MarkText { get; init; } = string.Empty;

    public string WidthMmText { get; init; } = string.Empty;

    public string NoteText { get; init; } = string.Empty;

    public required IReadOnlyList<BlockDisplayItem> TargetBlocks { get; init; }

    public int Count => TargetBlocks.Count;

    /// <summary>
    /// Reads the first target, so TargetBlocks must hold at least one block.
    /// </summary>
    public BlockDisplayItem PrimaryBlock => TargetBlocks[0];

    public bool IsCut { get; init; }

    public bool HasUserComment { get; init; }

    /// <summary>
    /// The toolkit generates IsSelected, which raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
