namespace DaltaZo.Services;

/// <summary>
/// Тексты главного окна, заданные парой «по-русски / по-английски»; программа говорит по-русски,
/// поэтому берётся русский вариант.
/// </summary>
internal static class UiTextHelper
{
    public static string Text(string russian, string english) => russian;

    public static string Format(string russian, string english, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, russian, args);
}
