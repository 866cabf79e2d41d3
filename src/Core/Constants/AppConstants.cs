namespace DaltaZo.Core.Constants;

/// <summary>Fonts and unit marks of the 2D plan labels.</summary>
public static class AppConstants
{
    public const string FontFamilyLight = "Segoe UI Light";
    public const string AxisMmSuffix = " мм";
}
