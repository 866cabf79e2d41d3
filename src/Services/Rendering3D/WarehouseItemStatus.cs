namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// The default value is Available, so an unset item status reads as Available.
/// </summary>
public enum WarehouseItemStatus
{
    Available,
    Used,
    Scrapped,
    // A free item, in stock and not yet used.
    InStock = Available,
    Pending = Available
}
