namespace DaltaZo.Services;

/// <summary>
/// Общие заголовки окон сообщений.
/// </summary>
internal static class UiCatalog
{
    public const string ErrorTitle = "Ошибка";
}
