namespace DaltaZo.Infrastructure;

/// <summary>
/// Short interface texts looked up by key; an unknown key is returned as it is.
/// </summary>
public static class Loc
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["NoPrice"] = "Цена не задана",
        ["PriceUnitPiece"] = " за шт.",
        ["PriceUnitVolume"] = " за м³",
    };

    public static string Tr(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
