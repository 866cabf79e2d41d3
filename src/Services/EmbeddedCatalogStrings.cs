namespace DaltaZo.Services;

/// <summary>
/// Default texts of the embedded structural catalog items (rebar, region climate).
/// </summary>
public static class EmbeddedCatalogStrings
{
    public const string RebarCatalogItem_DefaultName = "Арматура А500С Ø8";
    public const string RebarCatalogItem_DefaultStandardCode = "ГОСТ 34028-2016";
    public const string RebarCatalogItem_DefaultDescription = "Стержневая арматура периодического профиля";
    public const string RegionClimateItem_DefaultRegionName = "Новый регион";
    public const string SnowZone_DefaultCode = "II";
    public const string WindZone_DefaultCode = "III";
    public const string RegionClimateItem_DefaultNotes = "";
}
