using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;

namespace DaltaZo.ViewModels;

/// <summary>
/// Modello di valore per un blocco visualizzato nel canvas.
/// Eredita da ObservableObject per supportare binding a singola proprietà.
/// </summary>
public class BlockDisplayItem : ObservableObject
{
    // === IDENTITÀ E CLASSIFICAZIONE ===
    
    private bool isRalmebexBlock;
    /// <summary>
    /// These fields raise no change notification, so bound views do not see later changes to them.
    /// </summary>
    private int courseNumber;
    private string baseMarkText = string.Empty;
    private string cleanNoteText = string.Empty;
    private bool hasUserComment;
    private int calloutNumber;
    private double badgeSize = 210;
    private double badgeFontSize = 90;
    private double badgeLeft;
    private double badgeTop;
    private bool isHighlighted;
    
    /// <summary>True se il blocco è RALMEBEX, False se BIO</summary>
    public bool IsRalmebexBlock
    {
        get => isRalmebexBlock;
        set => isRalmebexBlock = value;
    }

    public int CourseNumber
    {
        get => courseNumber;
        set => courseNumber = value;
    }

    /// <summary>Testo riferimento visivo/riga origine, es.: "PAG. 1 RIGA 1".</summary>
    public string BaseMarkText
    {
        get => baseMarkText;
        set => baseMarkText = value;
    }

    /// <summary>Testo della nota.</summary>
    public string CleanNoteText
    {
        get => cleanNoteText;
        set => cleanNoteText = value;
    }

    /// <summary>True se il blocco ha un commento utente.</summary>
    public bool HasUserComment
    {
        get => hasUserComment;
        set => hasUserComment = value;
    }

    /// <summary>
    /// Case-insensitive grouping key built from the trimmed mark text, the width rounded to a whole
    /// number, and the trimmed note text. Example: " pag. 1 riga 1 ", 120.4 and "nota" give "PAG. 1
    /// RIGA 1|120|NOTA". Math.Round rounds halves to even, so 120.5 gives 120 and 121.5 gives 122.
    /// </summary>
    public string CalloutGroupKey
        => $"{BaseMarkText.Trim().ToUpperInvariant()}|{(int)Math.Round(Width)}|{CleanNoteText.Trim().ToUpperInvariant()}";

    public int CalloutNumber
    {
        get => calloutNumber;
        set
        {
            // The dependent notifications fire only when the number actually changes.
            if (SetProperty(ref calloutNumber, value))
            {
                OnPropertyChanged(nameof(CalloutNumberText));
                OnPropertyChanged(nameof(HasCalloutBadge));
            }
        }
    }

    /// <summary>
    /// Zero or a negative number yields empty text, which means no badge number.
    /// </summary>
    public string CalloutNumberText => calloutNumber > 0 ? calloutNumber.ToString() : string.Empty;

    /// <summary>
    /// Change notification for this is raised only from the CalloutNumber setter. IsSmall raises
    /// none, so a later change to IsSmall alone does not refresh the badge.
    /// </summary>
    public bool HasCalloutBadge => IsSmall && CalloutNumber > 0;

    public double BadgeSize
    {
        get => badgeSize;
        set
        {
            if (SetProperty(ref badgeSize, value))
            {
                OnPropertyChanged(nameof(BadgeCornerRadius));
            }
        }
    }

    /// <summary>
    /// A radius of half the size makes the badge round. For example, the default 210 gives 105.
    /// </summary>
    public System.Windows.CornerRadius BadgeCornerRadius => new(badgeSize * 0.5);

    public double BadgeFontSize
    {
        get => badgeFontSize;
        set => SetProperty(ref badgeFontSize, value);
    }

    public double BadgeLeft
    {
        get => badgeLeft;
        set => SetProperty(ref badgeLeft, value);
    }

    public double BadgeTop
    {
        get => badgeTop;
        set => SetProperty(ref badgeTop, value);
    }

    public bool IsHighlighted
    {
        get => isHighlighted;
        set => SetProperty(ref isHighlighted, value);
    }

    // === GEOMETRIA (per rendering canvas 2D) ===

    /// <summary>Coordinata X sinistra</summary>
    public double X { get; set; }

    /// <summary>Coordinata Y alto</summary>
    public double Y { get; set; }

    /// <summary>Coordinata Top nel canvas</summary>
    public double Top { get; set; }

    /// <summary>Larghezza</summary>
    public double Width { get; set; }

    /// <summary>Altezza</summary>
    public double Height { get; set; }

    // === TESTO E DATI ===

    private double blockFontSize = 96;

    /// <summary>Etichetta descrittiva del blocco (es. titolo, numero)</summary>
    public string Label { get; set; } = string.Empty;

    private string toolTip = string.Empty;

    /// <summary>Tooltip text for the block</summary>
    public string ToolTip
    {
        get => toolTip;
        set => SetProperty(ref toolTip, value);
    }

    /// <summary>True if this block's text overflows the block boundaries</summary>
    public bool IsCut { get; set; }

    /// <summary>Role of the block</summary>
    public BlockRole Role { get; set; }

    /// <summary>Dimensione font per rendering etichetta nel canvas</summary>
    public double BlockFontSize
    {
        get => blockFontSize;
        set => blockFontSize = value;
    }

    /// <summary>True if the block is small and shown with a callout badge</summary>
    public bool IsSmall { get; set; }
}
