/*
 * Fixed Russian texts for the 3D ruler, exposed as read-only properties of a single shared
 * instance.
 */
namespace DaltaZo.Services;

/// <summary>
/// Тексты 3D-линейки.
/// </summary>
public sealed class Locale
{
    public static Locale Current { get; } = new();

    public string MeasureTitle => "Измерение";
    public string MeasureMax => "Наибольшее расстояние: ";
    public string MeasureMaxX => "по X";
    public string MeasureMaxY => "по Y";
    public string MeasureMaxZ => "по Z";
    public string Mm => "мм";
}
